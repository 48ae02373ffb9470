/*
 * Keeps the crew's records paired with their pawns and runs their upkeep every frame and every
 * day. On the first Update it spawns a generated crew around the middle of the standable floor,
 * unless a save load is pending, in which case RestoreCrew brings back the saved members. Each
 * frame every living member aboard gets Breath from their room's oxygen, their suit drains in poor
 * air and refills in good air, an empty suit kills them, and low morale starts a break. Other
 * systems call in for missions, morale changes, injuries, new recruits and deaths.
 */
using System.Collections.Generic;
using System.Linq;
using Brarinix.Build;
using Brarinix.Core.Resources;
using Brarinix.Jobs;
using Brarinix.Save;
using Brarinix.Sim;
using Brarinix.UI.Alerts;
using Brarinix.Zones;
using UnityEngine;

namespace Brarinix.Agents
{
    /// <summary>The crew: their pawns, breath and suits, breaks, daily needs, injuries, deaths and missions.</summary>
    public class CrewManager : MonoBehaviour
    {
        [Header("Pawns")]
        [SerializeField] private PawnAgent pawnPrefab;

        [Header("Refs")]
        [SerializeField] private BuildController build;
        [SerializeField] private JobManager jobs;
        [SerializeField] private OxygenSim oxygenSim;
        [SerializeField] private AlertStackUI alerts;
        [SerializeField] private ZoneManager zones;
        [SerializeField] private ResourceWorld resourceWorld;
        [SerializeField] private MissionManager missions;
        [SerializeField] private CropDatabase cropDb;

        [Header("Suit")]
        [SerializeField] private float secondsPerDay = 18f;
        /// <summary>
        /// Below this oxygen level in the room, the suit supplies the air.
        /// </summary>
        [SerializeField] private float breathNeededForAir = 0.2f;
        /// <summary>
        /// With the defaults, a full suit empties after 3 × 18 = 54 seconds in poor air, and an
        /// empty one refills after 0.5 × 18 = 9 seconds in good air.
        /// </summary>
        [SerializeField] private float suitLastsDays = 3f;
        [SerializeField] private float suitRefillDays = 0.5f;

        [Header("Needs")]
        [SerializeField] private float sleepLossPerDayWithoutBed = 0.15f;
        /// <summary>
        /// Extra wait after a break ends before another break may start.
        /// </summary>
        [SerializeField] private float breakCooldownSeconds = 90f;

        /// <summary>
        /// Spawn appends to _runtime and _crew together, so the two lists stay in the same order.
        /// Dead members stay in both lists.
        /// </summary>
        private readonly List<CrewRuntime> _runtime = new List<CrewRuntime>();
        private readonly List<CrewMember> _crew = new List<CrewMember>();
        /// <summary>
        /// Makes the start-up choice only once. RestoreCrew also sets it, so a restored crew is
        /// never joined by a fresh one.
        /// </summary>
        private bool _started;

        public IReadOnlyList<CrewRuntime> CrewRuntime => _runtime;
        public IReadOnlyList<CrewMember> Crew => _crew;
        public int AliveCount => _crew.Count(c => c.IsAlive);
        public int TotalDeaths { get; private set; }

        private void Update()
        {
            if (!_started)
            {
                _started = true;
                // When a load is pending, no fresh crew is spawned here.
                if (!SaveGameService.HasPendingLoad) SpawnStartCrew();
            }

            var tuning = RunDifficulty.Current;
            foreach (var r in _runtime)
            {
                var c = r.Data;
                // Members who are dead or away on a mission are skipped, so their breath, suit and
                // break state stay as they were.
                if (!c.IsAlive || c.IsOnMission) continue;

                int room = r.Pawn.CurrentRoomId();
                // CurrentRoomId returns -1 for an inactive pawn, and a negative room counts as
                // vacuum, so Breath becomes 0.
                c.Breath = room >= 0 ? Mathf.Clamp01(oxygenSim.OxygenPerTileForRoom(room)) : 0f;
                // Each frame in poor air takes deltaTime divided by 54 with the defaults, so a
                // full suit reaches zero after 54 seconds. In good air it gains deltaTime divided
                // by 9.
                c.SuitOxygen = c.Breath < breathNeededForAir
                    ? Mathf.Max(0f, c.SuitOxygen - Time.deltaTime / (suitLastsDays * secondsPerDay))
                    : Mathf.Min(1f, c.SuitOxygen + Time.deltaTime / (suitRefillDays * secondsPerDay));
                if (c.SuitOxygen <= 0f)
                {
                    KillCrewMember(c, "Suffocated");
                    // A member who has just died is not checked for a break.
                    continue;
                }

                if (c.Morale < tuning.MoraleBreakThreshold01 && Time.time >= c.BreakCooldownUntil) StartBreak(c, tuning);
            }
        }

        private void SpawnStartCrew()
        {
            var config = GameRunContext.Instance.Config;
            var floor = build.Grid.AllCellsInBounds().Where(build.IsStandable).ToList();
            // The rounded average of all standable cells. If the standable cells span x 2 to 6,
            // the centre x is 4. With no standable floor, the centre is the origin.
            var centre = floor.Count == 0 ? Vector3Int.zero
                : new Vector3Int(Mathf.RoundToInt((float)floor.Average(c => c.x)), Mathf.RoundToInt((float)floor.Average(c => c.y)), 0);

            // The pool comes from the run config's seed and crew reroll index.
            foreach (var data in CrewGenerator.GenerateStartPool(config.seed, config.crewRerollIndex))
                Spawn(new CrewMember(data), centre);
        }

        private CrewMember Spawn(CrewMember member, Vector3Int near)
        {
            // The pawn is parented under this manager and named after the member. It is placed on
            // free floor near the given cell before its worker is set up.
            var pawn = Instantiate(pawnPrefab, transform);
            pawn.name = $"Pawn {member.Name}";
            pawn.Init(build, zones);
            pawn.PlaceAt(FreeFloorNear(near));
            pawn.GetComponent<PawnWorker>().Init(member, build, jobs, resourceWorld, missions, cropDb);
            _runtime.Add(new CrewRuntime(member, pawn));
            _crew.Add(member);
            return member;
        }

        /// <summary>The nearest standable cell, preferring one without a pawn or a stack.</summary>
        private Vector3Int FreeFloorNear(Vector3Int near)
        {
            var best = near;
            int bestScore = int.MaxValue;
            foreach (var cell in build.Grid.AllCellsInBounds())
            {
                if (!build.IsStandable(cell)) continue;
                // The score is the Manhattan distance plus 1000 if a stack or an active pawn
                // already occupies the cell. Near (5,5), a (5,5) holding a stack scores 1000 while
                // a free (6,5) scores 1 and wins. On a tie, the first cell enumerated wins. With
                // no standable cell at all, near itself is returned.
                int score = Mathf.Abs(cell.x - near.x) + Mathf.Abs(cell.y - near.y);
                // Inactive pawns, those dead or away, do not occupy cells.
                if (resourceWorld.HasStack(cell) || _runtime.Exists(r => r.Pawn.gameObject.activeSelf && r.Pawn.Cell == cell)) score += 1000;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = cell;
                }
            }
            return best;
        }

        private void StartBreak(CrewMember c, DifficultyTuning tuning)
        {
            // A break lasts a random time between the difficulty's minimum and maximum, and the
            // cooldown runs from the end of the break. A 20-second break starting at time 100 ends
            // at 120 and allows the next break from 210 with the default cooldown.
            c.BreakUntil = Time.time + Random.Range(tuning.BreakDurationMinSeconds, tuning.BreakDurationMaxSeconds);
            c.BreakCooldownUntil = c.BreakUntil + breakCooldownSeconds;
        }

        public void TickDay()
        {
            foreach (var c in _crew)
            {
                if (!c.IsAlive) continue;
                if (c.InjuryDaysRemaining > 0) c.InjuryDaysRemaining--;
                // An assigned bed counts only while its cell is still a bed on the grid. A bed
                // resets sleep to 1, otherwise sleep falls 0.15 per day and stops at 0: 1, then
                // 0.85, then 0.7.
                c.Sleep = c.HasBed && build.Grid.GetCell(c.AssignedBedCell).IsBed
                    ? 1f
                    : Mathf.Max(0f, c.Sleep - sleepLossPerDayWithoutBed);
            }
        }

        /// <summary>
        /// The first member in crew order who is alive, aboard and not called to a launch, or null.
        /// </summary>
        public CrewMember GetFirstAvailableCrew() => _crew.Find(c => c.IsAlive && !c.IsOnMission && !missions.IsCalledToLaunch(c));

        /// <summary>
        /// Null if no pawn was spawned for this member.
        /// </summary>
        public PawnAgent GetPawnFor(CrewMember crew) => _runtime.Find(r => r.Data == crew)?.Pawn;

        public void SetCrewOnMission(CrewMember crew, bool onMission, Vector3Int returnCell = default)
        {
            crew.IsOnMission = onMission;
            var pawn = GetPawnFor(crew);
            // Leaving interrupts the pawn's work, which drops anything it carries, before hiding
            // it. On return only a living member is shown again, at free floor near returnCell,
            // which defaults to (0,0,0). A member who died away stays hidden.
            if (onMission)
            {
                pawn.GetComponent<PawnWorker>().Interrupt();
                pawn.gameObject.SetActive(false);
            }
            else if (crew.IsAlive)
            {
                pawn.PlaceAt(FreeFloorNear(returnCell));
                pawn.gameObject.SetActive(true);
            }
        }

        public void ApplyShipMorale(float delta, bool allowRedCrisis)
        {
            var tuning = RunDifficulty.Current;
            foreach (var c in _crew)
            {
                if (!c.IsAlive) continue;
                // Morale changes, clamped to 0..1, for every living member including those away.
                // Only members aboard and not already on a break can be sent into one.
                c.Morale = Mathf.Clamp01(c.Morale + delta);
                if (allowRedCrisis && !c.IsOnMission && c.Morale < tuning.MoraleBreakThreshold01 && Time.time >= c.BreakUntil)
                    StartBreak(c, tuning);
            }
        }

        public void ApplyInjury(CrewMember crew, int days, float moraleFactor)
        {
            // Injury days replace the current count rather than adding to it. Morale is scaled, so
            // 0.8 with a factor of 0.5 becomes 0.4.
            crew.InjuryDaysRemaining = days;
            crew.Morale = Mathf.Clamp01(crew.Morale * moraleFactor);
        }

        public CrewMember CreateAndSpawnRandomCrew(Vector3Int cell)
        {
            // A random seed is used and only the first member of the generated pool is kept.
            var data = CrewGenerator.GenerateStartPool(Random.Range(int.MinValue, int.MaxValue), 0)[0];
            return Spawn(new CrewMember(data), cell);
        }

        /// <summary>After a load: the saved members instead of a fresh crew, each with a pawn at its cell (hidden for the dead and those away).</summary>
        public void RestoreCrew(IEnumerable<(CrewMember member, Vector3Int cell)> crew, int totalDeaths)
        {
            // Marks start-up as done, so Update never spawns a start crew on top of the restored
            // one. The death count is taken from the save rather than counted again.
            _started = true;
            TotalDeaths = totalDeaths;
            foreach (var (member, cell) in crew)
            {
                var pawn = GetPawnFor(Spawn(member, cell));
                // Spawn put the pawn on the nearest free floor. This puts it back on the exact
                // saved cell.
                pawn.PlaceAt(cell);
                pawn.gameObject.SetActive(member.IsAlive && !member.IsOnMission);
            }
        }

        public void KillCrewMember(CrewMember crew, string reason)
        {
            // A member who is already dead is ignored, so each death is counted once.
            if (!crew.IsAlive) return;
            crew.IsAlive = false;
            TotalDeaths++;

            var pawn = GetPawnFor(crew);
            // Read before the pawn is hidden. Only a death aboard gives the alert a cell, because
            // members away already have inactive pawns.
            bool aboard = pawn.gameObject.activeSelf;
            if (aboard)
            {
                pawn.GetComponent<PawnWorker>().Interrupt();
                pawn.gameObject.SetActive(false);
            }

            alerts?.Push(new AlertData
            {
                Type = AlertType.CrewDeath,
                Message = $"{crew.Name} died: {reason}",
                Key = $"CrewDeath:{crew.Id}",
                HasCell = aboard,
                Cell = pawn.Cell
            });
        }
    }
}
