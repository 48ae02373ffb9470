/*
 * Drives a top status strip showing the day, resource totals, room and suit oxygen, living crew,
 * collapse level and hull seal state. Awake fills empty data sources by searching the scene and
 * writes the resource totals once. After that, Update calls Redraw every refreshSeconds, and
 * Redraw re-reads each source and rewrites its label. Each readout is skipped when its label or
 * its source is unassigned.
 */
using Brarinix.Agents;
using Brarinix.Build;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brarinix.UI
{
    public class TopStripUI : MonoBehaviour
    {
        [Header("Data Sources")]
        [SerializeField] BuildController build;
        [SerializeField] ResourceBank resourceBank;
        [SerializeField] OxygenSim oxygenSim;
        [SerializeField] CrewManager crewManager;
        [SerializeField] Phase1Manager phase1;

        /// <summary>
        /// This is the source of every resource total shown on the strip.
        /// </summary>
        [SerializeField] ResourceWorld resourceWorld;

        [Header("UI Text")]
        [SerializeField] TMP_Text txtDay;
        [SerializeField] TMP_Text txtAlloys;
        [SerializeField] TMP_Text txtElectronics;
        [SerializeField] TMP_Text txtSubstrate;
        [SerializeField] TMP_Text txtFuel;
        [SerializeField] TMP_Text txtOxygen;
        [SerializeField] TMP_Text txtOxygenSuit;
        [SerializeField] TMP_Text txtFood;
        [SerializeField] TMP_Text txtCrew;
        [SerializeField] TMP_Text txtCollapse;

        [SerializeField] Image iconAlloys;
        [SerializeField] Image iconElectronics;
        [SerializeField] Image iconSubstrate;
        [SerializeField] Image iconFuel;

        [SerializeField] Sprite alloysSprite;
        [SerializeField] Sprite electronicsSprite;
        [SerializeField] Sprite substrateSprite;
        [SerializeField] Sprite fuelSprite;


        [Header("Update Rate")]
        [SerializeField] float refreshSeconds = 0.25f;
        /// <summary>
        /// Seconds accumulated since the last Redraw.
        /// </summary>
        float _t;

        [Header("Oxygen Colours")]
        [SerializeField] Color o2Good = Color.white;
        [SerializeField] Color o2Warn = new Color(1f, 0.75f, 0.2f, 1f);
        [SerializeField] Color o2Bad = new Color(1f, 0.25f, 0.25f, 1f);
        /// <summary>
        /// These are fractions of full oxygen. The bad threshold is tested first, so a value below
        /// 0.10 shows the bad colour even though it is also below 0.40.
        /// </summary>
        [SerializeField, Range(0, 1)] float o2WarnThreshold = 0.40f;
        [SerializeField, Range(0, 1)] float o2BadThreshold = 0.10f;

        [Header("Hull UI")]
        [SerializeField] TMP_Text txtHull;
        [SerializeField] Color hullSealedCol = new Color(0.7f, 1f, 0.7f, 1f);
        [SerializeField] Color hullLeakingCol = new Color(1f, 0.75f, 0.2f, 1f);
        [SerializeField] Color hullBreachCol = new Color(1f, 0.25f, 0.25f, 1f);

        void Awake()
        {
            // Only these four sources fall back to a scene search. build and phase1 have no
            // fallback here, so they must be assigned in the inspector.
            if (resourceBank == null) resourceBank = FindFirstObjectByType<ResourceBank>();
            if (oxygenSim == null) oxygenSim = FindFirstObjectByType<OxygenSim>();
            if (crewManager == null) crewManager = FindFirstObjectByType<CrewManager>();

            if (resourceWorld == null) resourceWorld = FindFirstObjectByType<ResourceWorld>();
            if (resourceWorld != null)
            {
                // Writing the totals now keeps the labels current before the first Redraw, which
                // only runs once refreshSeconds have elapsed.
                if (txtAlloys != null) txtAlloys.text = resourceWorld.GetTotal(ResourceType.Alloys).ToString();
                if (txtElectronics != null) txtElectronics.text = resourceWorld.GetTotal(ResourceType.Electronics).ToString();
                if (txtSubstrate != null) txtSubstrate.text = resourceWorld.GetTotal(ResourceType.Substrate).ToString();
                if (txtFuel != null) txtFuel.text = resourceWorld.GetTotal(ResourceType.Fuel).ToString();
                if (txtFood != null) txtFood.text = resourceWorld.GetTotal(ResourceType.RawFood).ToString();
            }

        }

        void Update()
        {
            _t += Time.deltaTime;
            if (_t < refreshSeconds) return;
            // The timer resets to zero instead of subtracting, so leftover time is dropped. For
            // example, with 0.25 s and a frame landing at 0.27 s, the next redraw waits another
            // full 0.25 s.
            _t = 0f;
            Redraw();
        }

        /// <summary>
        /// This is public so other code can force an immediate refresh. It leaves the timer alone,
        /// so Update keeps its own schedule.
        /// </summary>
        public void Redraw()
        {
            // Shows the current day against the forced launch day, for example "Day 12/30".
            if (txtDay != null)
                txtDay.text = $"Day {phase1.Day}/{phase1.ForcedLaunchDay}";

            if (resourceWorld != null)
            {
                // These re-read the same totals as Awake on every redraw. Unity's implicit bool
                // test here also treats destroyed labels as missing.
                if (txtAlloys) txtAlloys.text = resourceWorld.GetTotal(ResourceType.Alloys).ToString();
                if (txtElectronics) txtElectronics.text = resourceWorld.GetTotal(ResourceType.Electronics).ToString();
                if (txtSubstrate) txtSubstrate.text = resourceWorld.GetTotal(ResourceType.Substrate).ToString();
                if (txtFuel) txtFuel.text = resourceWorld.GetTotal(ResourceType.Fuel).ToString();
                if (txtFood) txtFood.text = resourceWorld.GetTotal(ResourceType.RawFood).ToString();

            }

            // OXYGEN
            if (oxygenSim != null && txtOxygen != null)
            {
                // Clamping keeps the shown percentage within 0 to 100. The colour tests use this
                // fraction, not the rounded percent, so 0.399 displays "40%" but still gets the
                // warning colour.
                float avg = Mathf.Clamp01(oxygenSim.AverageOxygenPerTile);

                int pct = Mathf.RoundToInt(avg * 100f);
                txtOxygen.text = $"{pct}%";

                if (avg < o2BadThreshold) txtOxygen.color = o2Bad;
                else if (avg < o2WarnThreshold) txtOxygen.color = o2Warn;
                else txtOxygen.color = o2Good;

                // WORST suit oxygen (all crew)
                if (crewManager != null && txtOxygenSuit != null)
                {
                    // Starting at full means an empty or all-dead crew shows 100%. This block sits
                    // inside the room-oxygen check, so it also needs oxygenSim and txtOxygen to be
                    // set.
                    float worst = 1f;
                    foreach (var r in crewManager.CrewRuntime)
                    {
                        // Dead crew are skipped so only living members set the minimum.
                        if (!r.Data.IsAlive) continue;
                        worst = Mathf.Min(worst, r.Data.SuitOxygen);
                    }

                    float worstClamped = Mathf.Clamp01(worst);
                    int worstPct = Mathf.RoundToInt(worstClamped * 100f);
                    txtOxygenSuit.text = $"{worstPct}%";

                    if (worstClamped < o2BadThreshold) txtOxygenSuit.color = o2Bad;
                    else if (worstClamped < o2WarnThreshold) txtOxygenSuit.color = o2Warn;
                    else txtOxygenSuit.color = o2Good;
                }
            }

            // Shows only the number of living crew, not the total roster.
            if (crewManager != null && txtCrew != null)
                txtCrew.text = $"{crewManager.AliveCount}";

            // Collapse
            if (txtCollapse != null)
                txtCollapse.text = $"Collapse {Mathf.RoundToInt(phase1.CollapseLevel * 100f)}%";


            // Hull enclosure
            if (txtHull != null && build != null && build.Grid != null)
            {
                // Enclosure is recomputed from the build grid on every redraw rather than cached.
                // The result sets the text and its colour together.
                bool hullSealed = ShipEnclosureChecker.IsFullyEnclosed(build.Grid);
                txtHull.text = hullSealed ? "SEALED" : "LEAKING";
                txtHull.color = hullSealed ? hullSealedCol : hullLeakingCol;
            }
        }


    }
}
