/*
 * Ends the run. A manual launch through TryLaunch, once LaunchChecklist passes, and a forced
 * launch raised by Phase1Manager's OnForcedLaunch event both go through LaunchNow. LaunchNow
 * pauses time, scores the ship once and starts a coroutine that fades the screen and fills the
 * summary texts. The score combines five sub-scores, each clamped to 0–100, built from a grid
 * scan, oxygen rooms, crew state, stored resources and mission counts, into a weighted total
 * scaled by the run difficulty. The _launched flag lets only the first launch through, and the two
 * public button handlers leave the summary by loading the menu scene or quitting.
 */
using System.Collections;
using Brarinix.Agents;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brarinix.Sim
{
    public class LaunchController : MonoBehaviour
    {
        [SerializeField] private Brarinix.Build.BuildController build;
        [SerializeField] private Phase1Manager phase1;
        [SerializeField] private CrewManager crewManager;
        [SerializeField] private MissionManager missionManager;
        [SerializeField] private ResourceBank resourceBank;
        [SerializeField] private ResourceWorld resourceWorld;
        [SerializeField] private OxygenSim oxygenSim;
        [SerializeField] private PowerSystem powerSystem;
        [SerializeField] private WaterSystem waterSystem;

        [Header("Launch Summary UI")]
        [SerializeField] private GameObject summaryRoot;
        [SerializeField] private CanvasGroup fadeOverlay;
        [SerializeField] private float fadeSeconds = 0.6f;
        [SerializeField] private TMP_Text txtLaunchType;
        [SerializeField] private TMP_Text txtOverallScore;
        [SerializeField] private TMP_Text txtRatingBand;
        [SerializeField] private TMP_Text txtBreakdown;
        [SerializeField] private TMP_Text txtInfo;
        [SerializeField] private TMP_Text txtFlavor;

        [Header("Score Tuning")]
        [SerializeField] private int launchFuelCostBaseline = 100;

        [Header("Summary Buttons")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        /// <summary>
        /// Set at the start of LaunchNow and not cleared in this class, so later TryLaunch or
        /// forced-launch calls return immediately.
        /// </summary>
        private bool _launched;

        /// <summary>
        /// Subscribes to the forced-launch event; OnDestroy removes the same handler.
        /// </summary>
        private void Start()
        {
            if (phase1 != null)
                phase1.OnForcedLaunch += ForceLaunch;
        }

        public void TryLaunch()
        {
            if (_launched) return;

            var (ok, reason) = LaunchChecklist.CanLaunch(build.Grid);
            // The reason is logged on success too, where it is the ready message.
            Debug.Log(reason);
            if (!ok) return;

            LaunchNow(forced: false);
        }

        private void ForceLaunch()
        {
            if (_launched) return;
            Debug.Log("FORCED LAUNCH! Earth collapse has reached critical.");
            LaunchNow(forced: true);
        }

        private void LaunchNow(bool forced)
        {
            _launched = true;

            // Prefer GameTimeController so speed UI stays in sync.
            if (GameTimeController.Instance != null)
                GameTimeController.Instance.Pause();
            else
                Time.timeScale = 0f;

            // Time is paused before the summary is computed; the fade coroutine below uses
            // unscaled time so it still runs.
            var summary = CalculateSummary(forced);
            StartCoroutine(ShowSummaryRoutine(summary));
        }

        /// <summary>
        /// Fades fadeOverlay from its current alpha to 1 over fadeSeconds of real time, then shows
        /// summaryRoot and writes each assigned text, skipping unassigned ones. Without summaryRoot
        /// the summary is logged instead, but any assigned texts are still written.
        /// </summary>
        private IEnumerator ShowSummaryRoutine(LaunchSummary s)
        {
            // Fade to black
            if (fadeOverlay != null)
            {
                fadeOverlay.gameObject.SetActive(true);
                float from = fadeOverlay.alpha;
                float t = 0f;
                // The 0.01 floor keeps t / dur defined when fadeSeconds is zero or negative,
                // making the fade last a single frame.
                float dur = Mathf.Max(0.01f, fadeSeconds);

                while (t < dur)
                {
                    // The fallback pause sets timeScale to 0, which would hold a scaled delta at
                    // zero and keep this loop from finishing.
                    t += Time.unscaledDeltaTime;
                    fadeOverlay.alpha = Mathf.Lerp(from, 1f, Mathf.Clamp01(t / dur));
                    yield return null;
                }

                fadeOverlay.alpha = 1f;
            }

            // Populate UI
            if (summaryRoot != null)
            {
                summaryRoot.SetActive(true);
            }
            else
            {
                Debug.Log(BuildSummaryDebugText(s));
            }

            if (txtLaunchType != null) txtLaunchType.text = s.Forced ? "FORCED LAUNCH" : "MANUAL LAUNCH";
            if (txtOverallScore != null) txtOverallScore.text = $"Overall Score: {s.OverallScore:0} / 100";
            if (txtRatingBand != null) txtRatingBand.text = s.RatingBand;

            if (txtBreakdown != null)
            {
                txtBreakdown.text =
                    $"Structural Integrity: {s.StructuralScore:0}\n" +
                    $"Life Support Stability: {s.LifeSupportScore:0}\n" +
                    $"Crew Stability: {s.CrewStabilityScore:0}\n" +
                    $"Resource Readiness: {s.ResourceReadinessScore:0}\n" +
                    $"Collapse Pressure: {s.CollapseScore:0}\n";
            }

            if (txtInfo != null)
            {
                txtInfo.text =
                    $"Final Crew Count: {s.FinalCrewCount}\n" +
                    $"Total Crew Deaths: {s.TotalDeaths}\n" +
                    $"Total Missions Completed: {s.MissionsCompleted}\n" +
                    $"Fuel Raids Conducted: {s.FuelRaids}\n" +
                    $"Total Hydro Tiles: {s.HydroTiles}\n" +
                    $"Largest O2 Surplus Achieved: {s.LargestO2Surplus:0.0}\n" +
                    $"Total Days to Launch: {s.TotalDays}\n";
            }

            if (txtFlavor != null) txtFlavor.text = s.FlavorText;
        }

        private static string BuildSummaryDebugText(LaunchSummary s)
        {
            return
                "[Launch Summary] " + (s.Forced ? "FORCED" : "MANUAL") + "\n" +
                $"Overall: {s.OverallScore:0} ({s.RatingBand})\n" +
                $"Structure {s.StructuralScore:0} | Life {s.LifeSupportScore:0} | Crew {s.CrewStabilityScore:0} | " +
                $"Resources {s.ResourceReadinessScore:0} | Collapse {s.CollapseScore:0}\n" +
                $"Crew {s.FinalCrewCount} alive, Deaths {s.TotalDeaths}, Missions {s.MissionsCompleted}, Fuel Raids {s.FuelRaids}, " +
                $"Hydro {s.HydroTiles}, Max O2 Surplus {s.LargestO2Surplus:0.0}, Days {s.TotalDays}\n" +
                s.FlavorText;
        }

        /// <summary>
        /// Plain value holder for one launch result; fields left unset stay at 0, false or null, as
        /// in the early return of CalculateSummary.
        /// </summary>
        private struct LaunchSummary
        {
            public bool Forced;
            public float StructuralScore;
            public float LifeSupportScore;
            public float CrewStabilityScore;
            public float ResourceReadinessScore;
            public float CollapseScore;
            public float OverallScore;
            public string RatingBand;
            public string FlavorText;

            public int FinalCrewCount;
            public int TotalDeaths;
            public int MissionsCompleted;
            public int FuelRaids;
            public int HydroTiles;
            public float LargestO2Surplus;
            public int TotalDays;
        }

        /// <summary>
        /// Scans the grid once for floor, roomed floor, wall, reinforced wall and hydroponics
        /// counts. It then gathers leak rooms, crew, resource, power and mission figures, each of
        /// which defaults to zero when its source is unassigned.
        /// </summary>
        private LaunchSummary CalculateSummary(bool forced)
        {
            var s = new LaunchSummary();
            s.Forced = forced;
            s.TotalDays = phase1 != null ? phase1.Day : 0;

            var grid = build != null ? build.Grid : null;
            // With no grid only Forced and TotalDays are filled; RatingBand and FlavorText stay
            // null and the numeric texts show zeros.
            if (grid == null)
            {
                // Failsafe: return a plain summary that won't break UI.
                return s;
            }

            // -----------------------------
            // Gather raw stats
            // -----------------------------
            int floorTiles = 0;
            int roomedFloorTiles = 0;

            int wallTiles = 0;
            int reinforcedWallTiles = 0;

            int hydroTiles = 0;
            int unresolvedLeakRooms = 0;

            foreach (var cell in grid.AllCellsInBounds())
            {
                var data = grid.GetCell(cell);

                if (data.Type == CellType.Floor)
                {
                    floorTiles++;
                    // A negative RoomId marks floor outside any room; only floor with a room
                    // counts toward roomedRatio.
                    if (data.RoomId >= 0) roomedFloorTiles++;
                }

                if (data.Type == CellType.Wall)
                {
                    wallTiles++;

                    // Naive reinforcement detection: anything with "Reinforced" in the item id.
                    if (!string.IsNullOrEmpty(data.ObjectItemId) &&
                        data.ObjectItemId.ToLowerInvariant().Contains("reinforced"))
                    {
                        reinforcedWallTiles++;
                    }
                }

                if (data.Object == ObjectType.Hydroponics)
                {
                    hydroTiles++;
                }
            }

            // OxygenSim leak edges (current snapshot)
            if (oxygenSim != null && oxygenSim.Rooms != null)
            {
                foreach (var room in oxygenSim.Rooms.Values)
                {
                    if (room == null) continue;
                    // Rooms are counted, not edges: a room with several leak edges costs the same
                    // 5 structural points as a room with one.
                    if (room.LeakEdges > 0) unresolvedLeakRooms++;
                }
            }

            int aliveCrew = 0;
            float moraleSum = 0f;
            int injuredCrew = 0;
            int brokenCrew = 0;

            if (crewManager != null)
            {
                for (int i = 0; i < crewManager.Crew.Count; i++)
                {
                    var m = crewManager.Crew[i];
                    if (m == null || !m.IsAlive) continue;

                    aliveCrew++;
                    // Morale is multiplied by 100 so the average enters the crew score directly as
                    // points.
                    moraleSum += (m.Morale * 100f);

                    if (m.InjuryDaysRemaining > 0) injuredCrew++;
                    // A member on a break or in the cooldown after one counts once as broken.
                    // Time.time is scaled game time.
                    if (m.BreakUntil > Time.time || m.BreakCooldownUntil > Time.time) brokenCrew++;
                }
            }

            // With no living crew the average morale is 0, which pins the crew score at 0.
            float avgMorale = (aliveCrew > 0) ? (moraleSum / aliveCrew) : 0f;

            float reinforcedRatio = (wallTiles > 0) ? (reinforcedWallTiles / (float)wallTiles) : 0f;
            float roomedRatio = (floorTiles > 0) ? (roomedFloorTiles / (float)floorTiles) : 0f;

            // -----------------------------
            // Resource readiness raw values
            // -----------------------------
            float fuel = GetTotalResource(ResourceType.Fuel) + (resourceBank != null ? resourceBank.Get(ResourceType.Fuel) : 0);
            // Fuel, alloys and electronics add loose world stacks to the bank amount, while
            // RawFood below counts world stacks only.
            float alloys = GetTotalResource(ResourceType.Alloys) + (resourceBank != null ? resourceBank.Get(ResourceType.Alloys) : 0);
            float electronics = GetTotalResource(ResourceType.Electronics) + (resourceBank != null ? resourceBank.Get(ResourceType.Electronics) : 0);

            // --------------------------------------------------
            // STRUCTURAL INTEGRITY (25%)
            // --------------------------------------------------
            float structuralRaw =
                (roomedRatio * 40f) +
                ((wallTiles > 0 ? 1f : 0f) * 30f) +
                (reinforcedRatio * 20f) -
                (unresolvedLeakRooms * 5f);

            // The raw value peaks at 90 with all floor roomed, walls present, all walls reinforced
            // and no leaks. Example: 60 of 80 floor tiles roomed gives 30, any wall adds 30, 10 of
            // 40 walls reinforced adds 5, and one leaking room subtracts 5, for 60.
            s.StructuralScore = Mathf.Clamp(structuralRaw, 0f, 100f);

            // --------------------------------------------------
            // LIFE SUPPORT STABILITY (30%)
            // --------------------------------------------------
            float avgO2 = (oxygenSim != null) ? oxygenSim.AverageOxygenPerTile : 0f;

            // Use how far over 0.6 we are, scaled by roomed floor tiles.
            float oxygenSurplus = Mathf.Max(0f, avgO2 - 0.6f) * Mathf.Max(1, roomedFloorTiles);

            float foodStored = GetTotalResource(ResourceType.RawFood);
            float waterStored = (waterSystem != null) ? waterSystem.GetGlobalSummary().stored : 0f;

            // Mathf.Max(1, ...) keeps the division defined with no crew, in which case the totals
            // are used as per-crew values.
            float foodPerCrew = foodStored / Mathf.Max(1, aliveCrew);
            float waterPerCrew = waterStored / Mathf.Max(1, aliveCrew);

            // Each factor is capped at 2. Example with 4 crew: average oxygen 0.8 over 50 roomed
            // tiles gives a surplus of 0.2 × 50 = 10, or 2.5 per crew, capped to 2 for 44 points;
            // 30 raw food gives 7.5 per crew, factor 0.75, for 15 points.
            float oxygenFactor = Mathf.Clamp(oxygenSurplus / Mathf.Max(1, aliveCrew), 0f, 2f);
            float foodFactor = Mathf.Clamp(foodPerCrew / 10f, 0f, 2f);
            float waterFactor = Mathf.Clamp(waterPerCrew / 10f, 0f, 2f);

            PowerSystem.GlobalPowerSummary pwr = (powerSystem != null) ? powerSystem.GetGlobalSummary() : default;

            // Power counts as stable when any produced or discharge capacity remains, so it adds
            // either all 24 points or none.
            bool hasPowerAuthority = (pwr.producedRemaining + pwr.dischargeRemaining) > 0.0001f;
            float powerStabilityFactor = hasPowerAuthority ? 1f : 0f;

            float hydroFactor = Mathf.Clamp(hydroTiles / Mathf.Max(1f, aliveCrew), 0f, 2f);

            float lifeRaw =
                (oxygenFactor * 22f) +
                (foodFactor * 20f) +
                (waterFactor * 24f) +
                (powerStabilityFactor * 24f) +
                (hydroFactor * 5f);

            // The raw maximum is 166 (44 + 40 + 48 + 24 + 10), so after the clamp to 100 strong
            // areas can make up for weak ones.
            s.LifeSupportScore = Mathf.Clamp(lifeRaw, 0f, 100f);

            // --------------------------------------------------
            // CREW STABILITY (20%)
            // --------------------------------------------------
            int totalDeaths = (crewManager != null) ? crewManager.TotalDeaths : 0;

            float crewRaw =
                (avgMorale) -
                (brokenCrew * 5f) -
                (injuredCrew * 10f) -
                (totalDeaths * 15f);

            // Example: average morale 80 with one injured member and one death gives 80 − 10 − 15
            // = 55.
            s.CrewStabilityScore = Mathf.Clamp(crewRaw, 0f, 100f);

            // --------------------------------------------------
            // RESOURCE READINESS (15%)
            // --------------------------------------------------
            // Fuel above the launch baseline earns up to 50 points.
            float fuelScore = Mathf.Clamp((fuel - launchFuelCostBaseline) / 2f, 0f, 50f);
            // Fuel scores only above launchFuelCostBaseline: at the default of 100, 200 fuel
            // reaches the 50-point cap. Alloys plus electronics reach their cap at 1000.
            float materialsScore = Mathf.Clamp((alloys + electronics) / 20f, 0f, 50f);

            s.ResourceReadinessScore = Mathf.Clamp(fuelScore + materialsScore, 0f, 100f);

            // --------------------------------------------------
            // COLLAPSE PRESSURE (10%)
            // --------------------------------------------------
            int fuelRaids = (missionManager != null) ? missionManager.CompletedFuelRaidCount : 0;
            int extractions = (missionManager != null) ? missionManager.CompletedPersonnelExtractionCount : 0;

            // Day 250 is the nominal Earth collapse mark.
            int delayedDays = Mathf.Max(0, s.TotalDays - 250);

            // Example: 2 fuel raids, 1 extraction and day 260 give 100 − 16 − 3 − 10 = 71.
            float collapseRaw =
                100f -
                (fuelRaids * 8f) -
                (extractions * 3f) -
                (delayedDays * 1f);

            s.CollapseScore = Mathf.Clamp(collapseRaw, 0f, 100f);

            // Overall score
            s.OverallScore =
                (s.StructuralScore * 0.25f) +
                (s.LifeSupportScore * 0.30f) +
                (s.CrewStabilityScore * 0.20f) +
                (s.ResourceReadinessScore * 0.15f) +
                (s.CollapseScore * 0.10f);

            // Difficulty pass-through
            s.OverallScore *= RunDifficulty.Current.LaunchScoreMultiplier;
            // The weights sum to 1, so the weighted total already lies in 0–100; the clamp matters
            // once the difficulty multiplier is applied.
            s.OverallScore = Mathf.Clamp(s.OverallScore, 0f, 100f);

            // Rating bands
            s.RatingBand = GetRatingBand(s.OverallScore);

            // --------------------------------------------------
            // FINAL DISPLAY STATS
            // --------------------------------------------------
            s.FinalCrewCount = aliveCrew;
            s.TotalDeaths = totalDeaths;
            s.MissionsCompleted = (missionManager != null) ? missionManager.CompletedMissionCount : 0;
            s.FuelRaids = fuelRaids;
            s.HydroTiles = hydroTiles;
            // Uses the peak average oxygen but the current roomed floor count, with the same 0.6
            // threshold as the life support surplus.
            s.LargestO2Surplus = Mathf.Max(0f, ((oxygenSim != null) ? oxygenSim.MaxAverageOxygenPerTile : 0f) - 0.6f) * Mathf.Max(1, roomedFloorTiles);

            s.FlavorText = BuildFlavor(s);

            return s;
        }

        /// <summary>
        /// Sums the non-negative amounts of matching world stacks, skipping stacks without a
        /// definition; returns 0 when no ResourceWorld is assigned.
        /// </summary>
        private float GetTotalResource(ResourceType t)
        {
            if (resourceWorld == null) return 0f;

            float total = 0f;
            foreach (var stack in resourceWorld.AllStacks())
            {
                if (stack == null || stack.Def == null) continue;
                if (stack.Def.resourceType != t) continue;
                total += Mathf.Max(0, stack.Amount);
            }
            return total;
        }

        /// <summary>
        /// Each threshold is an inclusive lower bound checked from the highest down: 85 gives
        /// Stellar Departure and 84.9 gives Viable Exodus.
        /// </summary>
        private static string GetRatingBand(float score)
        {
            if (score >= 95f) return "Ark Prime";
            if (score >= 85f) return "Stellar Departure";
            if (score >= 70f) return "Viable Exodus";
            if (score >= 50f) return "Fragile Escape";
            if (score >= 30f) return "Desperate Launch";
            return "Doomed Trajectory";
        }

        /// <summary>
        /// The first matching rule wins, so strong life support and crew scores get the steady text
        /// whatever the other scores are.
        /// </summary>
        private static string BuildFlavor(LaunchSummary s)
        {
            if (s.LifeSupportScore >= 75f && s.CrewStabilityScore >= 70f)
            {
                return "The Arcship leaves orbit steady and prepared. Within its hull, a disciplined crew carries forward the quiet hope of continuity.";
            }

            if (s.CollapseScore >= 70f && s.StructuralScore < 60f)
            {
                return "The Arcship escapes the dying timeline, though its frame still bears the marks of haste.";
            }

            if (s.OverallScore < 40f)
            {
                return "The launch succeeds by will more than design. Every subsystem hums with strain, and survival remains uncertain.";
            }

            return "The Arcship climbs free of a collapsing world, carrying a fragile but real chance at continuity.";
        }

        private void OnDestroy()
        {
            if (phase1 != null)
                phase1.OnForcedLaunch -= ForceLaunch;
        }

        // Summary UI buttons
        public void OnMainMenu()
        {
            // The fallback pause in LaunchNow leaves timeScale at 0, so it is restored before the
            // menu scene loads.
            Time.timeScale = 1f;
            SceneManager.LoadScene(mainMenuSceneName);
        }

        public void OnQuit()
        {
            // Application.Quit has no effect when running inside the Unity editor.
            Application.Quit();
        }
    }
}
