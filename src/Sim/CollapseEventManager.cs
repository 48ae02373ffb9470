/*
 * Runs a daily roll in OnNewDay that may lower morale for the whole crew and push a collapse
 * alert.
 */
using Brarinix.Agents;
using Brarinix.UI.Alerts;
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>Once the difficulty's risk day has passed, mission collapse pressure may shake the whole crew's morale.</summary>
    public class CollapseEventManager : MonoBehaviour
    {
        [SerializeField] private Phase1Manager phase1;
        [SerializeField] private MissionManager missionManager;
        [SerializeField] private CrewManager crewManager;
        [SerializeField] private AlertStackUI alerts;

        [SerializeField] private float chancePerPressure = 0.02f;
        [SerializeField] private float moraleHit = 0.06f;

        public void OnNewDay()
        {
            // Rolls only after the risk day: with a start day of 10, day 10 is skipped and day 11
            // rolls.
            if (phase1.Day <= RunDifficulty.Current.CollapseRiskStartDay) return;

            // The chance grows linearly: pressure 5 with escalation 0.5 gives 5 * 1.5 * 0.02 =
            // 0.15.
            float chance = missionManager.CollapsePressure * (1f + missionManager.CollapseEscalationModifier) * chancePerPressure;
            if (Random.value >= chance) return;

            crewManager.ApplyShipMorale(-moraleHit, allowRedCrisis: true);
            alerts?.Push(new AlertData
            {
                Type = AlertType.Collapse,
                Message = "Collapse tremor: the crew is shaken",
                HasCell = false
            });
        }
    }
}
