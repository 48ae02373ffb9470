/*
 * Drives the Phase 1 calendar. Each secondsPerDay of real time it advances the day, adds the base
 * or escalated collapse gain, and ticks the linked systems in a fixed order: resources, then food
 * and crew, then events and missions, then the launch check. Base tuning is captured in Awake so
 * that the difficulty applied in Start scales from those values, and ApplySaveState restores the
 * day and collapse from a save.
 */
using Brarinix.Agents;
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>
    /// Phase 1 time + escalation driver.
    /// - Advances in-game day based on real-time seconds
    /// - Collapse level rises slowly, then accelerates after escalation
    /// - Raises the forced launch once the launch day is reached
    /// </summary>
    public class Phase1Manager : MonoBehaviour
    {
        [Header("Run Context")]
        [SerializeField] private bool applyDifficultyFromRunContext = true;

        [Header("Timing")]
        [SerializeField] private int forcedLaunchDay = 300;
        [SerializeField] private int escalationDay = 200;

        [Tooltip("Real seconds per in-game day in Phase 1.")]
        [SerializeField] private float secondsPerDay = 18f;

        [Header("Collapse")]
        [Tooltip("Collapse level increases slowly, then faster after escalation day.")]
        [SerializeField] private float baseCollapsePerDay = 0.002f;
        [SerializeField] private float escalatedCollapsePerDay = 0.010f;

        private float _timer;
        private int _day;
        private float _collapse;

        [SerializeField] private CrewManager crewManager;
        [SerializeField] private CollapseEventManager collapseEvents;
        [SerializeField] private FoodSim foodSim;
        [SerializeField] private FireSim fireSim;
        [SerializeField] private HullBreachEvent hullBreachEvent;
        [SerializeField] private MissionManager missionManager;
        [SerializeField] private HydroponicsSim hydroponicsManager;

        [SerializeField] private PowerSystem powerSystem;
        [SerializeField] private WaterSystem waterSystem;
        [SerializeField] private WasteSystem wasteSystem;

        /// <summary>
        /// These copies let ApplyRunContextDifficulty be rerun without multipliers compounding.
        /// </summary>
        private int _baseForcedLaunchDay;
        private int _baseEscalationDay;
        private float _baseCollapsePerDay;
        private float _baseEscalatedCollapsePerDay;
        private DifficultyPreset _activeDifficulty;

        /// <summary>
        /// Invoked on every day advance at or past forcedLaunchDay, so subscribers can receive it
        /// more than once.
        /// </summary>
        public System.Action OnForcedLaunch;
        
        public int Day => _day;
        public int ForcedLaunchDay => forcedLaunchDay;
        public float CollapseLevel => _collapse;
        public DifficultyPreset ActiveDifficulty => _activeDifficulty;

        private void Awake()
        {
            _baseForcedLaunchDay = forcedLaunchDay;
            _baseEscalationDay = escalationDay;
            _baseCollapsePerDay = baseCollapsePerDay;
            _baseEscalatedCollapsePerDay = escalatedCollapsePerDay;
        }

        private void Start()
        {
            if (applyDifficultyFromRunContext)
                ApplyRunContextDifficulty();
        }

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_timer < secondsPerDay) return;
            // Leftover time is discarded, so at most one day passes per frame.
            _timer = 0f;

            AdvanceDay();
        }

        private void AdvanceDay()
        {
            _day++;

            float collapseGain = (_day >= escalationDay)
                ? escalatedCollapsePerDay
                : baseCollapsePerDay;

            // With the default rates, days 1 to 199 add 0.002 each, reaching 0.398. From day 200
            // each day adds 0.010, so collapse reaches the Clamp01 ceiling of 1 on day 260.
            _collapse = Mathf.Clamp01(_collapse + collapseGain);
            
            powerSystem?.TickDay();
            waterSystem?.TickDay();
            wasteSystem?.TickDay();
            
            if (hydroponicsManager != null)
                hydroponicsManager.TickDay();
            
            foodSim?.TickDay();
            crewManager?.TickDay();
            collapseEvents?.OnNewDay();
            // The breach and fire events receive the collapse value already raised for this day.
            hullBreachEvent?.OnNewDay(_collapse);
            fireSim?.OnNewDay(_collapse);
            
            missionManager?.OnNewDay(_day);
            if (_day >= forcedLaunchDay)
                OnForcedLaunch?.Invoke();
        }
        
        private void ApplyRunContextDifficulty()
        {
        // Resetting to the base values first means repeated calls start from the inspector tuning.
        // Only the two collapse rates are scaled afterwards; the launch and escalation days stay
        // at base.
        forcedLaunchDay = _baseForcedLaunchDay;
        escalationDay = _baseEscalationDay;
        baseCollapsePerDay = _baseCollapsePerDay;
        escalatedCollapsePerDay = _baseEscalatedCollapsePerDay;

        // Falls back to UnstableEarth when there is no run context, config or difficulty.
        _activeDifficulty = GameRunContext.Instance?.Config?.difficulty ?? DifficultyPreset.UnstableEarth;
        DifficultyTuning tuning = RunDifficulty.For(_activeDifficulty);

        baseCollapsePerDay = _baseCollapsePerDay * tuning.CollapseRateMultiplier;
        escalatedCollapsePerDay = _baseEscalatedCollapsePerDay * tuning.CollapseRateMultiplier;

        Debug.Log($"Phase1 difficulty applied: {_activeDifficulty} | ForcedLaunchDay={forcedLaunchDay} | EscalationDay={escalationDay} | Collapse/day={baseCollapsePerDay:0.####}/{escalatedCollapsePerDay:0.####}");
    }

        public void ApplySaveState(int day, float collapse)
        {
            // Negative days become 0 and collapse is held to 0–1. Resetting the timer makes the
            // next day arrive a full secondsPerDay after loading.
            _day = Mathf.Max(0, day);
            _collapse = Mathf.Clamp01(collapse);
            _timer = 0f;
        }
    }
}
