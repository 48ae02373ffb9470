using Brarinix.Agents;
using Brarinix.Core;
using Brarinix.Core.Resources;
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>Once a day each crew member aboard eats raw food from the stacks; the unfed grow hungry and glum.</summary>
    public class FoodSim : MonoBehaviour
    {
        [SerializeField] private CrewManager crewManager;
        [SerializeField] private ResourceWorld resourceWorld;

        [SerializeField] private float hungerLossPerDayUnfed = 0.34f;
        [SerializeField] private float moraleLossPerDayUnfed = 0.05f;

        private float _owed; // fractional meals carried between crew and days

        public void TickDay()
        {
            float use = RunDifficulty.Current.CrewFoodUseMultiplier;
            foreach (var c in crewManager.Crew)
            {
                if (!c.IsAlive || c.IsOnMission) continue;

                _owed += use;
                int units = Mathf.FloorToInt(_owed);
                _owed -= units;

                if (resourceWorld.TakeFromWorld(ResourceType.RawFood, units) == units)
                {
                    c.Hunger = 1f;
                    continue;
                }

                c.Hunger = Mathf.Max(0f, c.Hunger - hungerLossPerDayUnfed);
                c.Morale = Mathf.Max(0f, c.Morale - moraleLossPerDayUnfed);
            }
        }
    }
}
