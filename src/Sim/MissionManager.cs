/*
 * Runs crew missions from request to return. A request checks the launch deadline and the command
 * room, stores a pending plan, and gives each chosen crew member a personal launch task at a
 * standable cell beside a Command object. As each member finishes that task, LaunchFromTask marks
 * them ready. Once every living member is ready, the plan becomes an active mission and the crew
 * are flagged away. OnNewDay counts active missions down and, at zero, returns the crew to a
 * command cell and resolves rewards and risks by mission focus. Collapse pressure, escalation and
 * completion counts build up across missions and are saved with active missions, but pending plans
 * are not saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarinix.Core;
using Brarinix.Agents;
using Brarinix.Core.Resources;
using Brarinix.Jobs;
using Brarinix.Grid;
using Brarinix.Save;
using Brarinix.UI.Alerts;
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>
    /// Scene component with no clock of its own: CurrentDay changes only through OnNewDay and
    /// ApplySaveState, so the day owner must call OnNewDay once per day.
    /// </summary>
    public class MissionManager : MonoBehaviour
    {
        [Header("Mission Catalog")]
        [SerializeField] private List<MissionSiteDefinition> missionSites = new();

        [Header("Tuning")]
        [SerializeField] private int launchTaskPriority = 8;

        /// <summary>
        /// Missions under way; OnNewDay removes each one when its countdown reaches zero.
        /// </summary>
        private readonly List<ActiveMission> _active = new();
        /// <summary>
        /// Plans waiting for their crew to check in; a plan leaves this list when it starts or is
        /// dropped, and loading clears the list.
        /// </summary>
        private readonly List<PendingLaunch> _pending = new();
        /// <summary>
        /// Plan ids start at 1 and only grow, so a task whose plan id is 0 or more is routed to a
        /// plan, while a negative id sends LaunchFromTask down the single-crew path.
        /// </summary>
        private int _nextPlanId = 1;

        /// <summary>
        /// Runtime record of a launched mission; it is copied field by field into the save data.
        /// </summary>
        [Serializable]
        public class ActiveMission
        {
            /// <summary>
            /// Decremented once per day; the mission completes on the day this reaches zero or
            /// below.
            /// </summary>
            public int DaysRemaining;
            /// <summary>
            /// Kept unchanged so reward tables can look up the chosen length (10, 30 or 90 days)
            /// after the countdown is spent.
            /// </summary>
            public int OriginalDurationDays;
            public MissionFocus Focus;
            public string SiteTitle;
            public List<CrewMember> AssignedCrew = new();
        }

        /// <summary>
        /// A requested mission whose crew have not all reached the launch cell yet.
        /// </summary>
        private class PendingLaunch
        {
            public int PlanId;
            public int SiteId;
            public MissionFocus Focus;
            public string Title;
            public int DurationDays;
            public Vector3Int LaunchCell;
            public List<CrewMember> AssignedCrew = new();
            /// <summary>
            /// Members who have finished their launch task; a set, so a repeated report counts
            /// once.
            /// </summary>
            public HashSet<CrewMember> ReadyCrew = new();
        }

        /// <summary>
        /// Launch deadline: a mission may start only if it returns before this day. With 300, a
        /// 30-day mission can start on day 269 (269 + 30 = 299) but not on day 270.
        /// </summary>
        [SerializeField] private int forcedLaunchDay = 300;

        [SerializeField] private CrewManager crewManager;
        [SerializeField] private ResourceBank resourceBank;
        [SerializeField] private Build.BuildController build;
        [SerializeField] private Jobs.JobManager jobs;
        [SerializeField] private AlertStackUI alerts;
        [SerializeField] private ResourceWorld resourceWorld;

        private DifficultyTuning _difficulty;
        /// <summary>
        /// Raised by severe personnel extractions and by every fuel raid; nothing here lowers it,
        /// and loading only clamps it at zero.
        /// </summary>
        private float _collapsePressure;
        /// <summary>
        /// Grows by 0.01 for each personnel extraction that produced a recruit.
        /// </summary>
        private float _collapseEscalationModifier;
        private int _completedMissions;
        private int _completedFuelRaids;
        private int _completedPersonnelExtractions;

        public System.Action OnMissionsChanged;

        public IReadOnlyList<ActiveMission> ActiveMissions => _active;
        public IReadOnlyList<MissionSiteDefinition> MissionSites => missionSites;
        public int CurrentDay { get; private set; }
        public float CollapsePressure => _collapsePressure;
        public float CollapseEscalationModifier => _collapseEscalationModifier;
        public int CompletedMissionCount => _completedMissions;
        public int CompletedFuelRaidCount => _completedFuelRaids;
        public int CompletedPersonnelExtractionCount => _completedPersonnelExtractions;

        private void Awake()
        {
            // Difficulty is read once here; its collapse start day and severe chances drive every
            // later risk roll.
            _difficulty = RunDifficulty.Current;
            EnsureDefaultSites();
        }

        /// <summary>
        /// Advances the mission clock; all later risk checks use the day passed in here.
        /// </summary>
        public void OnNewDay(int day)
        {
            CurrentDay = day;
            // Walks backwards so RemoveAt does not shift an unchecked mission into the slot just
            // handled.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var m = _active[i];
                m.DaysRemaining--;
                if (m.DaysRemaining <= 0)
                {
                    CompleteMission(m);
                    _active.RemoveAt(i);
                    // Fires once for each completed mission, after that mission has been removed.
                    OnMissionsChanged?.Invoke();
                }
            }
            // FindAll returns a new list, so StartPendingMission can remove plans from _pending
            // while this loop runs.
            foreach (var plan in _pending.FindAll(AllAliveReady)) StartPendingMission(plan); // a plan whose missing crew died leaves with the rest
        }

        /// <summary>
        /// Shared gate for requesting and for actually starting a mission.
        /// </summary>
        public bool CanLaunchMission(int durationDays)
        {
            if (CurrentDay + durationDays >= forcedLaunchDay) return false;
            // Also refuses when the crew manager is missing or nobody is alive.
            if (crewManager == null || crewManager.AliveCount <= 0) return false;
            return true;
        }

        /// <summary>
        /// True while the member belongs to any pending plan, including after they have finished
        /// their own launch task.
        /// </summary>
        public bool IsCalledToLaunch(CrewMember crew) => _pending.Exists(p => p.AssignedCrew.Contains(crew));

        public bool CanRequestMission(int durationDays, int assignedCrewCount)
        {
            if (!CanLaunchMission(durationDays)) return false;
            if (assignedCrewCount <= 0) return false;
            if (build == null || jobs == null || crewManager == null) return false;
            // Launch tasks are placed beside a Command object, so a request needs at least one
            // standable cell there.
            if (!TryGetAnyCommandWorkCells(out var workCells) || workCells.Count == 0) return false;
            return true;
        }

        /// <summary>
        /// Backwards-compatible helper: picks one crew and launches from a site type.
        /// </summary>
        public bool RequestMission(int durationDays, MissionFocus focus)
        {
            // Takes the first available crew member and the first site with this focus, then runs
            // the full site-based request.
            var crew = crewManager != null ? crewManager.GetFirstAvailableCrew() : null;
            if (crew == null) return false;
            if (!TryFindSiteByFocus(focus, out var site)) return false;
            return RequestMissionFromSite(site.siteId, durationDays, new List<CrewMember> { crew });
        }

        public void LaunchMission(int durationDays, MissionFocus focus)
        {
            // The result is discarded; callers that need to know whether a launch was queued
            // should use RequestMission.
            RequestMission(durationDays, focus);
        }

        public bool RequestMissionFromSite(int siteId, int durationDays, List<CrewMember> selectedCrew)
        {
            if (!TryGetSite(siteId, out var site)) return false;
            if (!IsDurationAllowed(siteId, durationDays)) return false;
            if (selectedCrew == null || selectedCrew.Count == 0) return false;
            if (!CanRequestMission(durationDays, selectedCrew.Count)) return false;
            // Scanned again because CanRequestMission does not return its cells; the first cell
            // becomes the plan's launch cell.
            if (!TryGetAnyCommandWorkCells(out var workCells)) return false;

            var launchCell = workCells[0];
            var assigned = new List<CrewMember>();
            var used = new HashSet<CrewMember>();
            for (int i = 0; i < selectedCrew.Count; i++)
            {
                var c = selectedCrew[i];
                // Skips nulls, dead members, members already away and repeats, so a member listed
                // twice still gets one task.
                if (c == null || !c.IsAlive || c.IsOnMission || used.Contains(c)) continue;
                used.Add(c);
                assigned.Add(c);
            }

            // If filtering leaves nobody, the request fails before a plan id is used.
            if (assigned.Count == 0) return false;

            // The id is taken before any task is made, so a request that fails below still uses up
            // an id.
            var plan = new PendingLaunch
            {
                PlanId = _nextPlanId++,
                SiteId = site.siteId,
                Focus = site.focus,
                DurationDays = durationDays,
                LaunchCell = launchCell,
                Title = site.title,
                AssignedCrew = assigned
            };

            for (int i = 0; i < assigned.Count; i++)
            {
                // Every member needs an active pawn. If any one fails, the tasks already made for
                // this plan are cancelled and the plan is not stored, so a request either fully
                // succeeds or fails.
                if (!CreatePersonalLaunchTask(plan, assigned[i], workCells))
                {
                    foreach (var t in jobs.Tasks) if (t.MissionPlanId == plan.PlanId) t.Cancel();
                    return false;
                }
            }

            _pending.Add(plan);
            OnMissionsChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Linear search that skips null entries and returns the first site with a matching id.
        /// </summary>
        public bool TryGetSite(int siteId, out MissionSiteDefinition site)
        {
            for (int i = 0; i < missionSites.Count; i++)
            {
                if (missionSites[i] == null) continue;
                if (missionSites[i].siteId != siteId) continue;
                site = missionSites[i];
                return true;
            }
            site = null;
            return false;
        }

        /// <summary>
        /// A site with no listed durations allows none, so every request for it fails.
        /// </summary>
        public bool IsDurationAllowed(int siteId, int durationDays)
        {
            if (!TryGetSite(siteId, out var site)) return false;
            if (site.allowedDurations == null || site.allowedDurations.Count == 0) return false;
            for (int i = 0; i < site.allowedDurations.Count; i++)
            {
                if (site.allowedDurations[i] == durationDays) return true;
            }
            return false;
        }

        public List<int> GetAllowedDurations(int siteId)
        {
            // Returns a copy, so callers cannot change the site's list; an unknown site gives an
            // empty list.
            return TryGetSite(siteId, out var site)
                ? new List<int>(site.allowedDurations)
                : new List<int>();
        }

        /// <summary>
        /// Called when a crew member completes a launch task. The task's plan id selects between
        /// the pending-plan path and a direct one-person launch.
        /// </summary>
        public void LaunchFromTask(Jobs.JobTask t, CrewMember crew)
        {
            if (crew == null) return;

            // A plan task only marks the member ready. The mission starts when the last living
            // member checks in, or later from OnNewDay if someone dies before then.
            if (t != null && t.MissionPlanId >= 0)
            {
                var plan = FindPendingById(t.MissionPlanId);
                if (plan == null) return;
                // Reports from crew outside the plan, or for plans already started or dropped, are
                // ignored.
                if (!plan.AssignedCrew.Contains(crew)) return;
                if (!plan.ReadyCrew.Contains(crew)) plan.ReadyCrew.Add(crew);

                if (AllAliveReady(plan))
                    StartPendingMission(plan);
                return;
            }

            // Backward-compatible path for old task shape.
            if (t == null || !CanLaunchMission(t.MissionDurationDays)) return;
            // This path starts a one-person mission at once, titled with its focus name, with no
            // pending step.
            crewManager.SetCrewOnMission(crew, true);
            _active.Add(new ActiveMission
            {
                DaysRemaining = t.MissionDurationDays,
                OriginalDurationDays = t.MissionDurationDays,
                Focus = t.MissionFocus,
                SiteTitle = $"{t.MissionFocus}",
                AssignedCrew = new List<CrewMember> { crew }
            });
            OnMissionsChanged?.Invoke();
        }

        /// <summary>
        /// Dead members count as ready, so a plan never waits on someone who died. A plan whose
        /// whole crew died also counts as ready, and StartPendingMission then discards it.
        /// </summary>
        private static bool AllAliveReady(PendingLaunch plan) => plan.AssignedCrew.TrueForAll(c => !c.IsAlive || plan.ReadyCrew.Contains(c));

        /// <summary>
        /// Turns a ready plan into an active mission, or drops it when it can no longer launch.
        /// </summary>
        private void StartPendingMission(PendingLaunch plan)
        {
            if (plan == null) return;
            // Checked again at start time: if the return day now falls on or after the deadline,
            // or nobody is alive, the plan is dropped without flagging anyone away.
            if (!CanLaunchMission(plan.DurationDays))
            {
                _pending.Remove(plan);
                return;
            }

            var activeCrew = new List<CrewMember>();
            // Only living members are flagged away and carried into the mission; anyone who died
            // while waiting is left out.
            for (int i = 0; i < plan.AssignedCrew.Count; i++)
            {
                var c = plan.AssignedCrew[i];
                if (c == null || !c.IsAlive) continue;
                crewManager.SetCrewOnMission(c, true);
                activeCrew.Add(c);
            }

            if (activeCrew.Count == 0)
            {
                _pending.Remove(plan);
                return;
            }

            _active.Add(new ActiveMission
            {
                DaysRemaining = plan.DurationDays,
                OriginalDurationDays = plan.DurationDays,
                Focus = plan.Focus,
                SiteTitle = plan.Title,
                AssignedCrew = activeCrew
            });
            _pending.Remove(plan);

            alerts?.Push(new AlertData
            {
                Type = AlertType.MissionComplete,
                Message = $"Mission launched: {plan.Title} ({plan.DurationDays}d)",
                HasCell = false
            });
            OnMissionsChanged?.Invoke();
        }

        /// <summary>
        /// Counts the completion, brings the crew back, then applies the outcome for the mission's
        /// focus.
        /// </summary>
        private void CompleteMission(ActiveMission m)
        {
            // Counters rise before resolution, whatever the outcome.
            _completedMissions++;
            if (m.Focus == MissionFocus.FuelRaid) _completedFuelRaids++;
            if (m.Focus == MissionFocus.PersonnelExtraction) _completedPersonnelExtractions++;
            // Crew and rewards are placed relative to the first Command cell found, or the grid
            // origin if there is none.
            var dropCell = FindAnyCommandCellOrFallback();
            for (int i = 0; i < m.AssignedCrew.Count; i++)
            {
                var c = m.AssignedCrew[i];
                if (c == null) continue;
                // Crew listed on the mission are returned whether or not they died during it.
                crewManager.SetCrewOnMission(c, false, dropCell);
            }

            // Industrial, Electronics, Bio and any other focus use the crate-reward outcome.
            switch (m.Focus)
            {
                case MissionFocus.PersonnelExtraction:
                    ResolvePersonnelExtraction(m, dropCell);
                    break;
                case MissionFocus.FuelRaid:
                    ResolveFuelRaid(m, dropCell);
                    break;
                default:
                    ResolveLegacyMission(m, dropCell);
                    break;
            }
        }

        /// <summary>
        /// Resource rewards, a small morale gain, and a chance that the gain is cancelled and
        /// someone is injured.
        /// </summary>
        private void ResolveLegacyMission(ActiveMission m, Vector3Int dropCell)
        {
            GenerateLegacyRewards(m, dropCell);
            crewManager?.ApplyShipMorale(+0.03f, allowRedCrisis: true);
            // Risk rises over time: 5% before the difficulty's collapse start day, 12% from that
            // day, and 20% from day 200.
            float riskChance = CurrentDay >= 200 ? 0.20f : (CurrentDay >= _difficulty.CollapseRiskStartDay ? 0.12f : 0.05f);
            if (UnityEngine.Random.value < riskChance)
            {
                crewManager?.ApplyShipMorale(-0.03f, allowRedCrisis: true);
                var crew = PickRandomAliveCrew(m.AssignedCrew);
                if (crew != null)
                    crewManager?.ApplyInjury(crew, 8, 0.85f);
            }
        }

        /// <summary>
        /// Always tries to add one recruit, then rolls for a casualty, a complication severity and
        /// its effects.
        /// </summary>
        private void ResolvePersonnelExtraction(ActiveMission m, Vector3Int dropCell)
        {
            // Without a spawned recruit, the whole outcome is skipped, including the escalation
            // increase at the end.
            var recruit = crewManager != null ? crewManager.CreateAndSpawnRandomCrew(dropCell) : null;
            if (recruit == null) return;
            recruit.Morale = Mathf.Clamp01(recruit.Morale - 0.05f);

            // Optional immediate casualty event.
            float deathChance = 0f;
            // 5% from the collapse start day through day 199, a random 10 to 15% from day 200, and
            // no roll before that.
            if (CurrentDay >= _difficulty.CollapseRiskStartDay && CurrentDay < 200)
                deathChance = 0.05f;
            else if (CurrentDay >= 200)
                deathChance = UnityEngine.Random.Range(0.10f, 0.15f);

            if (deathChance > 0f && UnityEngine.Random.value < deathChance)
            {
                var dead = PickRandomAliveCrew(m.AssignedCrew);
                if (dead != null) KillCrew(dead);
            }

            // Severe comes from difficulty and minor takes what remains. If severe plus moderate
            // exceed 1, moderate is cut to fit and minor becomes 0: for example, severe 0.7 and
            // moderate 0.35 become moderate 0.3 and minor 0.
            float severe = _difficulty.PersonnelSevereChance;
            float moderate = CurrentDay >= 200 ? 0.30f : 0.35f;
            float minor = 1f - severe - moderate;
            if (minor < 0f)
            {
                moderate = Mathf.Max(0f, 1f - severe);
                minor = 1f - severe - moderate;
            }

            int sev = RollSeverity(minor, moderate, severe);

            // High-social crew can partially dampen one escalation step.
            float socialAvg = AverageSocial(m.AssignedCrew);
            // The average covers only living members; at 6 or more, a 20% roll lowers a moderate
            // or severe outcome by one step.
            if (socialAvg >= 6f && sev > 0 && UnityEngine.Random.value < 0.2f)
                sev = Mathf.Max(0, sev - 1);

            if (sev == 0)
            {
                crewManager?.ApplyShipMorale(+0.03f, allowRedCrisis: true);
                alerts?.Push(new AlertData
                {
                    Type = AlertType.MissionComplete,
                    Message = "Personnel Extraction: minor complications. New crew joined.",
                    HasCell = false
                });
            }
            else if (sev == 1)
            {
                crewManager?.ApplyShipMorale(-0.03f, allowRedCrisis: true);
                // At this step only the new recruit is injured, not the mission crew.
                crewManager?.ApplyInjury(recruit, 20, 0.60f);
                alerts?.Push(new AlertData
                {
                    Type = AlertType.MissionComplete,
                    Message = "Personnel Extraction: moderate complications. New crew is injured.",
                    HasCell = false
                });
            }
            else
            {
                crewManager?.ApplyShipMorale(-0.06f, allowRedCrisis: true);
                _collapsePressure += 1f;
                // Removes one random wall and queues its rebuild.
                TriggerMinorSystemDamage();

                // Immediate strain: weaker new recruit.
                var strained = crewManager != null ? crewManager.CreateAndSpawnRandomCrew(dropCell) : null;
                if (strained != null)
                {
                    strained.Construction = Mathf.Max(0, strained.Construction - 2);
                    strained.Engineering = Mathf.Max(0, strained.Engineering - 2);
                    strained.Agriculture = Mathf.Max(0, strained.Agriculture - 2);
                    strained.Medical = Mathf.Max(0, strained.Medical - 2);
                    strained.Social = Mathf.Max(0, strained.Social - 2);
                }

                alerts?.Push(new AlertData
                {
                    Type = AlertType.MissionComplete,
                    Message = "Personnel Extraction: severe complications. Refugee pressure increased.",
                    HasCell = false
                });
            }

            _collapseEscalationModifier += 0.01f;
        }

        /// <summary>
        /// Fuel reward scaled by crew size, then a severity roll that always adds collapse
        /// pressure.
        /// </summary>
        private void ResolveFuelRaid(ActiveMission m, Vector3Int dropCell)
        {
            int baseReward;
            // Integer Random.Range excludes the upper bound: 10 days gives 20 to 40, 30 days 80 to
            // 120, 90 days 200 to 300, and any other length 30 to 60.
            switch (m.OriginalDurationDays)
            {
                case 10: baseReward = UnityEngine.Random.Range(20, 41); break;
                case 30: baseReward = UnityEngine.Random.Range(80, 121); break;
                case 90: baseReward = UnityEngine.Random.Range(200, 301); break;
                default: baseReward = UnityEngine.Random.Range(30, 61); break;
            }

            int reward = ApplyCrewScaledReward(baseReward, m.AssignedCrew);
            SpawnReward(ResourceType.Fuel, reward, dropCell);

            // Uses the same fitting rule as personnel extraction, with moderate at 0.40, or 0.35
            // from day 200.
            float severe = _difficulty.FuelRaidSevereChance;
            float moderate = CurrentDay >= 200 ? 0.35f : 0.40f;
            float minor = 1f - severe - moderate;
            if (minor < 0f)
            {
                moderate = Mathf.Max(0f, 1f - severe);
                minor = 1f - severe - moderate;
            }
            int sev = RollSeverity(minor, moderate, severe);

            // Keep reward clarity; collapse pressure scales with consequence.
            crewManager?.ApplyShipMorale(m.OriginalDurationDays >= 90 ? +0.05f : +0.03f, allowRedCrisis: true);
            // The morale gain above is always applied first. Severity then adds collapse pressure
            // of 2, 4 or 6 times the difficulty multiplier, and moderate or severe outcomes take
            // morale back.
            if (sev == 0)
            {
                _collapsePressure += 2f * _difficulty.FuelRaidCollapsePressureMultiplier;
            }
            else if (sev == 1)
            {
                _collapsePressure += 4f * _difficulty.FuelRaidCollapsePressureMultiplier;
                crewManager?.ApplyShipMorale(-0.03f, allowRedCrisis: true);
                var injured = PickRandomAliveCrew(m.AssignedCrew);
                if (injured != null)
                    crewManager?.ApplyInjury(injured, 15, 0.70f);
            }
            else
            {
                _collapsePressure += 6f * _difficulty.FuelRaidCollapsePressureMultiplier;
                crewManager?.ApplyShipMorale(-0.06f, allowRedCrisis: true);
                TriggerMajorSystemStrain();
            }
        }

        /// <summary>
        /// Returns 0, 1 or 2 for minor, moderate or severe.
        /// </summary>
        private int RollSeverity(float minorChance, float moderateChance, float severeChance)
        {
            // Scales by the sum, so the weights need not add to 1; the floor avoids a zero range
            // when all weights are 0. With 0.5, 0.35 and 0.15, a roll below 0.5 is minor, below
            // 0.85 is moderate, and anything higher is severe.
            float total = Mathf.Max(0.0001f, minorChance + moderateChance + severeChance);
            float roll = UnityEngine.Random.value * total;
            if (roll < minorChance) return 0;
            if (roll < minorChance + moderateChance) return 1;
            return 2;
        }

        private float AverageSocial(List<CrewMember> crew)
        {
            // An empty or missing list gives 0, which never reaches the social threshold.
            if (crew == null || crew.Count == 0) return 0f;
            int total = 0;
            int count = 0;
            for (int i = 0; i < crew.Count; i++)
            {
                var c = crew[i];
                if (c == null || !c.IsAlive) continue;
                total += c.Social;
                count++;
            }
            return count > 0 ? (float)total / count : 0f;
        }

        /// <summary>
        /// Does nothing for dead or null crew.
        /// </summary>
        private void KillCrew(CrewMember crew)
        {
            if (crew == null || !crew.IsAlive) return;
            if (crewManager != null)
            {
                // When the crew manager is present, it handles the death; otherwise only the alive
                // flag is cleared.
                crewManager.KillCrewMember(crew, "Mission casualty");
                return;
            }
            crew.IsAlive = false;
        }

        /// <summary>
        /// Picks uniformly among living, non-null members; returns null if none qualify.
        /// </summary>
        private CrewMember PickRandomAliveCrew(List<CrewMember> crew)
        {
            if (crew == null) return null;
            var alive = new List<CrewMember>();
            for (int i = 0; i < crew.Count; i++)
                if (crew[i] != null && crew[i].IsAlive) alive.Add(crew[i]);
            if (alive.Count == 0) return null;
            return alive[UnityEngine.Random.Range(0, alive.Count)];
        }

        /// <summary>
        /// Scans the whole grid for wall cells and picks one uniformly; with no walls, nothing
        /// happens.
        /// </summary>
        private void TriggerMinorSystemDamage()
        {
            if (build == null) return;
            var walls = new List<Vector3Int>();
            foreach (var p in build.Grid.AllCellsInBounds())
            {
                if (build.Grid.GetCell(p).Type == CellType.Wall) walls.Add(p);
            }
            if (walls.Count == 0) return;

            var target = walls[UnityEngine.Random.Range(0, walls.Count)];
            build.RemoveWallAt(target);
            var repairCost = 8;
            // The removed wall is replaced by a wall blueprint at the same cell with a repair cost
            // of 8, turning the damage into work for the crew.
            build.CreateBlueprintForTask(target, TaskType.BuildWall, repairCost, "");
        }

        private void TriggerMajorSystemStrain()
        {
            // The second call scans the grid again after the first removal.
            TriggerMinorSystemDamage();
            TriggerMinorSystemDamage();
        }

        private void GenerateLegacyRewards(ActiveMission m, Vector3Int dropCell)
        {
            int total;
            // Total value per mission length: 100, 300, 800, or 200 for any other length.
            switch (m.OriginalDurationDays)
            {
                case 10: total = 100; break;
                case 30: total = 300; break;
                case 90: total = 800; break;
                default: total = 200; break;
            }

            int a=0, e=0, s=0, f=0;
            // Shares of the total: a 30-day Industrial mission gives 180 alloys, 45 electronics
            // and 75 substrate before crew scaling. Bio also adds food at half the total on top of
            // its shares, and a focus outside these three gets nothing.
            switch (m.Focus)
            {
                case MissionFocus.Industrial:
                    a = Mathf.RoundToInt(total * 0.60f);
                    e = Mathf.RoundToInt(total * 0.15f);
                    s = Mathf.RoundToInt(total * 0.25f);
                    break;
                case MissionFocus.Electronics:
                    e = Mathf.RoundToInt(total * 0.60f);
                    a = Mathf.RoundToInt(total * 0.25f);
                    s = Mathf.RoundToInt(total * 0.15f);
                    break;
                case MissionFocus.Bio:
                    s = Mathf.RoundToInt(total * 0.60f);
                    a = Mathf.RoundToInt(total * 0.25f);
                    e = Mathf.RoundToInt(total * 0.15f);
                    f = Mathf.RoundToInt(total * 0.50f);
                    break;
            }

            // Each resource is scaled on its own, and SpawnReward skips any amount that ends up at
            // zero.
            a = ApplyCrewScaledReward(a, m.AssignedCrew);
            e = ApplyCrewScaledReward(e, m.AssignedCrew);
            s = ApplyCrewScaledReward(s, m.AssignedCrew);
            f = ApplyCrewScaledReward(f, m.AssignedCrew);

            SpawnReward(ResourceType.Alloys, a, dropCell);
            SpawnReward(ResourceType.Electronics, e, dropCell);
            SpawnReward(ResourceType.Substrate, s, dropCell);
            SpawnReward(ResourceType.RawFood, f, dropCell);
        }

        /// <summary>
        /// Applies the crew-size multiplier and rounds; non-positive bases give 0.
        /// </summary>
        private int ApplyCrewScaledReward(int baseAmount, List<CrewMember> crew)
        {
            if (baseAmount <= 0) return 0;
            // Uses the list's count, which includes members who have since died.
            float mult = CrewRewardMultiplier(crew != null ? crew.Count : 0);
            return Mathf.Max(0, Mathf.RoundToInt(baseAmount * mult));
        }

        /// <summary>
        /// Diminishing returns: 1 -> 1.0, 5 -> ~1.53, 10 -> ~1.6.
        /// </summary>
        private float CrewRewardMultiplier(int crewCount)
        {
            if (crewCount <= 1) return 1f;
            float extra = crewCount - 1f;
            // Two crew give 1 + 0.6 × (1 - e^-0.55) ≈ 1.25; the value approaches but never reaches
            // 1.6.
            return 1f + 0.6f * (1f - Mathf.Exp(-0.55f * extra));
        }

        /// <summary>
        /// Places up to the given amount of a resource in storage cells, nearest to the drop point
        /// first.
        /// </summary>
        private void SpawnReward(ResourceType type, int amount, Vector3Int near)
        {
            if (resourceWorld == null || build == null || amount <= 0) return;
            var def = resourceWorld.GetDef(type);
            if (def == null) return;

            int remaining = amount;
            var candidates = new List<Vector3Int>();
            // Every in-bounds cell that can accept at least one unit is a candidate.
            foreach (var p in build.Grid.AllCellsInBounds())
            {
                if (!resourceWorld.CanAccept(def, 1, p)) continue;
                candidates.Add(p);
            }

            // Prefer the command room itself (near), otherwise allow other storage.
            candidates.Sort((a, b) =>
            {
                // Distance is Manhattan over x and y only; the z coordinate does not count.
                int da = Mathf.Abs(a.x - near.x) + Mathf.Abs(a.y - near.y);
                int db = Mathf.Abs(b.x - near.x) + Mathf.Abs(b.y - near.y);
                return da.CompareTo(db);
            });

            // Fills the nearest cells first, each taking as much as it will; any amount left once
            // candidates run out is not placed.
            for (int i = 0; i < candidates.Count && remaining > 0; i++)
            {
                var p = candidates[i];
                if (resourceWorld.TrySpawn(def, remaining, p, out int spawned) && spawned > 0)
                    remaining -= spawned;
            }
        }

        /// <summary>
        /// Creates one crew member's launch task; returns false if the member has no active pawn.
        /// </summary>
        private bool CreatePersonalLaunchTask(PendingLaunch plan, CrewMember crew, List<Vector3Int> workCells)
        {
            if (plan == null || crew == null || jobs == null || crewManager == null) return false;
            // The pawn must exist and be active, because the task is bound to its instance id.
            var pawn = crewManager.GetPawnFor(crew);
            if (pawn == null || !pawn.gameObject.activeInHierarchy) return false;

            var workCell = workCells[0];
            // A personal task for that pawn at the first work cell, given the full cell list; its
            // plan id is what LaunchFromTask uses to find the plan.
            var t = new JobTask(TaskType.LaunchMission, workCell, workCells, launchTaskPriority, 2f)
            {
                OwnerPawnId = pawn.gameObject.GetInstanceID(),
                IsPersonal = true,
                MissionDurationDays = plan.DurationDays,
                MissionFocus = plan.Focus,
                MissionPlanId = plan.PlanId
            };
            jobs.AddTask(t);
            return true;
        }

        /// <summary>
        /// Linear lookup by plan id; returns null once the plan has started or been dropped.
        /// </summary>
        private PendingLaunch FindPendingById(int id)
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i] != null && _pending[i].PlanId == id)
                    return _pending[i];
            }
            return null;
        }

        /// <summary>
        /// Collects every distinct standable work cell around all Command objects; the list order
        /// decides the launch cell.
        /// </summary>
        private bool TryGetAnyCommandWorkCells(out List<Vector3Int> workCells)
        {
            workCells = new List<Vector3Int>();
            if (build == null) return false;
            var grid = build.Grid;
            var seen = new HashSet<Vector3Int>();
            foreach (var p in grid.AllCellsInBounds())
            {
                var c = grid.GetCell(p);
                if (c.Object != ObjectType.Command) continue;
                var wc = build.GetPotentialWorkCells(p);
                for (int i = 0; i < wc.Count; i++)
                {
                    var w = wc[i];
                    if (seen.Contains(w)) continue;
                    if (!IsStandableWorkCell(grid, w)) continue;
                    seen.Add(w);
                    workCells.Add(w);
                }
            }
            return workCells.Count > 0;
        }

        private static bool IsStandableWorkCell(GridData grid, Vector3Int cell)
        {
            if (!grid.IsInsideBounds(cell)) return false;
            var cd = grid.GetCell(cell);
            // Accepts floor or scaffold cells that are not blocked by an object and are not a
            // sealed door.
            if (cd.Type != CellType.Floor && cd.Type != CellType.Scaffold) return false;
            if (cd.ObjectBlocksWalk) return false;
            if (cd.Object == ObjectType.Door && cd.DoorSealed) return false;
            return true;
        }

        /// <summary>
        /// Returns the first non-null site with this focus, in catalog order.
        /// </summary>
        private bool TryFindSiteByFocus(MissionFocus focus, out MissionSiteDefinition site)
        {
            for (int i = 0; i < missionSites.Count; i++)
            {
                var s = missionSites[i];
                if (s == null || s.focus != focus) continue;
                site = s;
                return true;
            }
            site = null;
            return false;
        }

        /// <summary>
        /// Returns the first Command cell in grid scan order, or the origin.
        /// </summary>
        private Vector3Int FindAnyCommandCellOrFallback()
        {
            if (build != null)
            {
                var grid = build.Grid;
                foreach (var p in grid.AllCellsInBounds())
                {
                    if (grid.GetCell(p).Object == ObjectType.Command)
                        return p;
                }
            }
            return new Vector3Int(0, 0, 0);
        }

        private void EnsureDefaultSites()
        {
            // Adds the five built-in sites only when the inspector list is null or empty; a
            // configured list is kept unchanged.
            if (missionSites != null && missionSites.Count > 0) return;
            missionSites = new List<MissionSiteDefinition>
            {
                new MissionSiteDefinition
                {
                    // Personnel extraction allows only 30 and 90 days; the other four sites also
                    // allow 10.
                    siteId = 1, title = "Industrial Salvage",
                    description = "Recover alloys and substrate from collapsing industrial zones.",
                    focus = MissionFocus.Industrial,
                    mapPosNormalized = new Vector2(0.24f, 0.58f),
                    allowedDurations = new List<int> { 10, 30, 90 },
                    rewardPreview = "Alloys/Substrate heavy."
                },
                new MissionSiteDefinition
                {
                    siteId = 2, title = "Electronics Sweep",
                    description = "Target high-value tech districts before systems fail.",
                    focus = MissionFocus.Electronics,
                    mapPosNormalized = new Vector2(0.46f, 0.45f),
                    allowedDurations = new List<int> { 10, 30, 90 },
                    rewardPreview = "Electronics heavy."
                },
                new MissionSiteDefinition
                {
                    siteId = 3, title = "Bio Supply Run",
                    description = "Retrieve food substrates and biological samples.",
                    focus = MissionFocus.Bio,
                    mapPosNormalized = new Vector2(0.66f, 0.62f),
                    allowedDurations = new List<int> { 10, 30, 90 },
                    rewardPreview = "Substrate/Food heavy."
                },
                new MissionSiteDefinition
                {
                    siteId = 4, title = "Personnel Extraction",
                    description = "Extract survivors from failing infrastructure. High impact, rising risk.",
                    focus = MissionFocus.PersonnelExtraction,
                    mapPosNormalized = new Vector2(0.35f, 0.28f),
                    allowedDurations = new List<int> { 30, 90 },
                    rewardPreview = "Guaranteed +1 crew, with escalating complications."
                },
                new MissionSiteDefinition
                {
                    siteId = 5, title = "Fuel Raid",
                    description = "Strike unstable depots for fuel. High reward with collapse pressure.",
                    focus = MissionFocus.FuelRaid,
                    mapPosNormalized = new Vector2(0.77f, 0.35f),
                    allowedDurations = new List<int> { 10, 30, 90 },
                    rewardPreview = "Fuel gain with escalating instability."
                }
            };
        }

        /// <summary>
        /// Writes counters, the day and active missions into the save data.
        /// </summary>
        public void CaptureSaveState(SaveGameData data)
        {
            if (data == null) return;
            data.missionCollapsePressure = _collapsePressure;
            data.missionCollapseEscalationModifier = _collapseEscalationModifier;
            data.missionCompleted = _completedMissions;
            data.missionFuelRaids = _completedFuelRaids;
            data.missionPersonnelExtractions = _completedPersonnelExtractions;
            data.missionCurrentDay = CurrentDay;
            // Only active missions are saved, with crew stored as ids; pending plans and their
            // launch tasks are not.
            data.missionsActive = _active.ConvertAll(m => new SavedMission
            {
                daysRemaining = m.DaysRemaining, originalDurationDays = m.OriginalDurationDays, focus = m.Focus, siteTitle = m.SiteTitle,
                crewIds = m.AssignedCrew.ConvertAll(c => c.Id)
            });
        }

        /// <summary>
        /// Restores counters and active missions and clears pending plans.
        /// </summary>
        public void ApplySaveState(SaveGameData data)
        {
            if (data == null) return;
            // Loaded values are clamped to zero or above.
            _collapsePressure = Mathf.Max(0f, data.missionCollapsePressure);
            _collapseEscalationModifier = Mathf.Max(0f, data.missionCollapseEscalationModifier);
            _completedMissions = Mathf.Max(0, data.missionCompleted);
            _completedFuelRaids = Mathf.Max(0, data.missionFuelRaids);
            _completedPersonnelExtractions = Mathf.Max(0, data.missionPersonnelExtractions);
            CurrentDay = Mathf.Max(0, data.missionCurrentDay);
            // Crew are matched by id against the crew manager's current list, so the crew must be
            // restored first; ids with no match are dropped from the mission.
            _active.Clear();
            foreach (var m in data.missionsActive)
                _active.Add(new ActiveMission
                {
                    DaysRemaining = m.daysRemaining, OriginalDurationDays = m.originalDurationDays, Focus = m.focus, SiteTitle = m.siteTitle,
                    AssignedCrew = crewManager.Crew.Where(c => m.crewIds.Contains(c.Id)).ToList()
                });
            // Pending plans are discarded on load, since none were saved.
            _pending.Clear();
            OnMissionsChanged?.Invoke();
        }
    }
}
