/*
 * Keeps an integer balance for each resource type, seeded once in Awake from the inspector
 * starting amounts scaled by the current run difficulty. Get reports zero for any type that has no
 * entry. Spend subtracts only after CanAfford passes, while Add writes the new total directly.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.Core
{
    public class ResourceBank : MonoBehaviour
    {
        [SerializeField] private int startingAlloys = 600;
        [SerializeField] private int startingElectronics = 250;
        [SerializeField] private int startingSubstrate = 200;
        [SerializeField] private int startingFuel = 150;

        private readonly Dictionary<ResourceType, int> _res = new Dictionary<ResourceType, int>();

        void Awake()
        {
            var tune = RunDifficulty.Current;
            // RoundToInt is applied before the zero clamp, so a multiplier of 0.5 turns 600 alloys
            // into 300, and a negative product becomes 0.
            _res[ResourceType.Alloys] = Mathf.Max(0, Mathf.RoundToInt(startingAlloys * tune.StartingResourceMultiplier));
            _res[ResourceType.Electronics] = Mathf.Max(0, Mathf.RoundToInt(startingElectronics * tune.StartingResourceMultiplier));
            _res[ResourceType.Substrate] = Mathf.Max(0, Mathf.RoundToInt(startingSubstrate * tune.StartingResourceMultiplier));
            // The flat fuel delta is added after rounding, and the clamp covers the sum. For
            // example, 150 × 0.5 = 75 with a delta of −100 gives −25, which is stored as 0.
            _res[ResourceType.Fuel] = Mathf.Max(0, Mathf.RoundToInt(startingFuel * tune.StartingResourceMultiplier) + tune.StartingFuelFlatDelta);
        }

        public int Get(ResourceType t) => _res.TryGetValue(t, out var v) ? v : 0;

        /// <summary>
        /// Any amount of zero or less passes, because balances seeded in Awake start at zero or
        /// more.
        /// </summary>
        public bool CanAfford(ResourceType t, int amount) => Get(t) >= amount;

        public bool Spend(ResourceType t, int amount)
        {
            if (!CanAfford(t, amount)) return false;
            _res[t] = Get(t) - amount;
            return true;
        }

        public void Add(ResourceType t, int amount)
        {
            _res[t] = Get(t) + amount;
        }

        public override string ToString()
        {
            return $"Alloys:{Get(ResourceType.Alloys)} Elec:{Get(ResourceType.Electronics)} Sub:{Get(ResourceType.Substrate)} Fuel:{Get(ResourceType.Fuel)}";
        }
    }
}
