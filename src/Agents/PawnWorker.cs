/*
 * Drives one pawn through one task at a time in three steps. Haul reserves part of the nearest
 * reachable stack for each missing material and walks to pick it up, Walk goes to a work cell, and
 * Work adds up time and then applies the result. Update drops the task when it closes or when the
 * member cannot work. A failure releases the reservation and carried items, makes this pawn skip
 * the task for a few seconds and shows a red label. Init must run before the first Update.
 */
using System.Collections.Generic;
using System.Linq;
using Brarinix.Build;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Jobs;
using Brarinix.Sim;
using UnityEngine;

namespace Brarinix.Agents
{
    /// <summary>A pawn's work loop: takes a task, hauls its materials, walks to it, works and finishes it.</summary>
    public class PawnWorker : MonoBehaviour
    {
        /// <summary>
        /// How long a failed task stays skipped for this pawn, through task.SleepUntil.
        /// </summary>
        [SerializeField] private float unreachableSleepSeconds = 5f;
        /// <summary>
        /// How far from a cell dropped or harvested items may be placed.
        /// </summary>
        [SerializeField] private int dropRadius = 3;

        [Header("Labels")]
        [SerializeField] private Color failColor = new Color(1f, 0.35f, 0.3f);
        [SerializeField] private Color doneColor = new Color(0.4f, 1f, 0.5f);

        private enum Step { Haul, Walk, Work }

        private PawnAgent _agent;
        private PawnInventory _inventory;
        private PawnFloatLabel _label;
        private BuildController _build;
        private JobManager _jobs;
        private ResourceWorld _world;
        private MissionManager _missions;
        private CropDatabase _crops;

        private JobTask _task;
        private Step _step;
        /// <summary>
        /// One pickup at a time: the stack, its resource type and the units reserved on it. All
        /// three are cleared after pickup or on interrupt.
        /// </summary>
        private ResourceStack _stack;
        private ResourceType _stackType;
        private int _reserved;

        public CrewMember CrewData { get; private set; }

        /// <summary>
        /// The same instance ID that PawnAgent passes to the zone check.
        /// </summary>
        private int PawnId => gameObject.GetInstanceID();
        private bool CanWork => CrewData.IsAlive && !CrewData.IsOnMission && Time.time >= CrewData.BreakUntil;

        public void Init(CrewMember crew, BuildController build, JobManager jobs, ResourceWorld world, MissionManager missions, CropDatabase crops)
        {
            CrewData = crew;
            _build = build;
            _jobs = jobs;
            _world = world;
            _missions = missions;
            _crops = crops;
            _agent = GetComponent<PawnAgent>();
            _inventory = GetComponent<PawnInventory>();
            _label = GetComponent<PawnFloatLabel>();
        }

        private void Update()
        {
            // A task that was closed elsewhere is released.
            if (_task != null && !_task.IsOpen) Interrupt();
            if (!CanWork)
            {
                if (_task != null) Interrupt();
                return;
            }

            if (_task == null)
            {
                // Each new task starts at Haul. With no task, an idle pawn standing on a blocked
                // cell moves off it.
                _task = _jobs.RequestTask(PawnId, CrewData, _agent.Cell);
                _step = Step.Haul;
                if (_task == null)
                {
                    if (!_agent.IsMoving && !_agent.IsWalkable(_agent.Cell)) _agent.LeaveBlockedCell();
                    return;
                }
                // Reachability is checked once up front. If the pawn cannot reach any work cell,
                // it fails at once.
                if (_agent.FindPath(_agent.Cell, WorkCells().Contains) == null)
                {
                    Fail("Can't reach");
                    return;
                }
            }

            switch (_step)
            {
                case Step.Haul: Haul(); break;
                case Step.Walk: WalkToWork(); break;
                case Step.Work: Work(); break;
            }
        }

        /// <summary>Lets go of the held task and drops what was carried for it (death, mission, break, task gone).</summary>
        public void Interrupt()
        {
            // Unreserving frees the units for other pawns. The holder is cleared only if it is
            // this pawn. Carried items are dropped around the pawn's cell.
            if (_stack != null) _stack.Unreserve(_reserved);
            _stack = null;
            _reserved = 0;
            if (_task != null && _task.HolderPawnId == PawnId) _task.HolderPawnId = 0;
            _task = null;
            _agent.Stop();
            DropCarried();
        }

        private void Fail(string message)
        {
            // Kept because Interrupt clears _task.
            var task = _task;
            Interrupt();
            task.SleepUntil[PawnId] = Time.time + unreachableSleepSeconds;
            _label.Show(message, failColor);
        }

        private void Haul()
        {
            if (_stack != null)
            {
                // Waits until the walk ends before checking where it stands.
                if (_agent.IsMoving) return;
                var goals = PickupCells(_stack.Cell);
                if (!goals.Contains(_agent.Cell))
                {
                    if (!_agent.SetDestination(goals)) Fail("Can't reach");
                    return;
                }
                _inventory.Add(_stackType, _stack.TakeReserved(_reserved));
                _stack = null;
                _reserved = 0;
                return;
            }

            foreach (var m in _task.Materials)
            {
                // Materials are checked in order, and the first one still short decides the next
                // trip. Needing 5 of a material while carrying 2 gives a shortfall of 3, and the
                // reservation is the smaller of 3 and the free units. Once nothing is short, the
                // step moves on to Walk.
                int need = m.Value - _inventory.Get(m.Key);
                if (need <= 0) continue;
                // Only stacks whose pickup cells the pawn can reach are considered.
                if (!_world.TryFindNearestStack(_agent.Cell, m.Key, 1, out var stack, s => _agent.FindPath(_agent.Cell, PickupCells(s.Cell).Contains) != null))
                {
                    Fail($"No {m.Key}");
                    return;
                }
                _reserved = stack.ReserveUpTo(Mathf.Min(need, _inventory.FreeUnits));
                // If nothing could be reserved, the haul fails.
                if (_reserved <= 0)
                {
                    Fail("Hands full");
                    return;
                }
                _stack = stack;
                _stackType = m.Key;
                return;
            }
            _step = Step.Walk;
        }

        /// <summary>The stack's own cell, or where it can be reached from when it lies under something.</summary>
        private ICollection<Vector3Int> PickupCells(Vector3Int cell) =>
            _agent.IsWalkable(cell) ? new[] { cell } : _build.GetPotentialWorkCells(cell);

        private List<Vector3Int> WorkCells()
        {
            // Launch tasks carry their own work cells. Build tasks remove the target from the
            // candidates, so the builder never stands on the cell it is building.
            if (_task.Type == TaskType.LaunchMission) return _task.WorkCells;
            var cells = _build.GetPotentialWorkCells(_task.Cell);
            if (JobManager.IsBuildKind(_task.Type)) cells.Remove(_task.Cell);
            return cells;
        }

        private void WalkToWork()
        {
            if (_agent.IsMoving) return;
            var cells = WorkCells();
            // On arrival the next Update starts working.
            if (cells.Contains(_agent.Cell)) _step = Step.Work;
            else if (!_agent.SetDestination(cells)) Fail("Can't reach");
        }

        private void Work()
        {
            // Progress lives on the task, and Interrupt does not reset it.
            _task.Progress += Time.deltaTime;
            if (_task.Progress < _task.WorkSeconds) return;

            var task = _task;
            if (JobManager.IsBuildKind(task.Type))
            {
                // A failed roll restarts the work but keeps the task.
                if (!SkillCheck.Roll(CrewData.Construction))
                {
                    task.Progress = 0f;
                    _label.Show("Failed!", failColor);
                    return;
                }
                // If completion fails, the materials are still held and Interrupt drops them.
                if (!_build.CompleteBlueprint(task.Cell))
                {
                    Fail("No room for the stack");
                    return;
                }
                // Materials are removed only after a successful build.
                foreach (var m in task.Materials) _inventory.Remove(m.Key, m.Value);
                _label.Show("Built", doneColor);
            }
            else if (task.Type == TaskType.Deconstruct)
            {
                _build.CompleteDeconstruct(task.Cell);
            }
            else if (task.Type == TaskType.LaunchMission)
            {
                _missions.LaunchFromTask(task, CrewData);
                task.Complete();
            }
            else
            {
                TendHydroponics(task);
                task.Complete();
            }
            // The next Update asks for a new task.
            _task = null;
        }

        private void TendHydroponics(JobTask task)
        {
            var grid = _build.Grid;
            // The cell data is edited here and written back once at the end.
            var cd = grid.GetCell(task.Cell);
            switch (task.Type)
            {
                case TaskType.PlantCrop:
                    // With no crop data, nothing is planted but the task still completes.
                    if (_crops.Get(cd.HydroCropId) == null) break;
                    cd.HydroPlanted = true;
                    ResetGrowth(ref cd, GrowthStage.Seed);
                    cd.HydroNeedsPlanting = false;
                    _label.Show("Planted", doneColor);
                    break;
                case TaskType.MaintainHydro:
                    cd.HydroNeedsMaintenance = false;
                    cd.HydroMaintenanceT = 0f;
                    break;
                case TaskType.HarvestCrop:
                    var crop = _crops.Get(cd.HydroCropId);
                    if (crop == null) break;
                    SpawnNear(crop.yieldType, crop.baseYieldAmount, task.Cell);
                    _label.Show($"+{crop.baseYieldAmount} {crop.yieldType}", doneColor);
                    // Crops whose harvest ends the plant need replanting. Others regrow from
                    // Young.
                    if (crop.harvestEndsPlant)
                    {
                        cd.HydroPlanted = false;
                        cd.HydroNeedsPlanting = true;
                        ResetGrowth(ref cd, GrowthStage.Seed);
                    }
                    else ResetGrowth(ref cd, GrowthStage.Young);
                    break;
            }
            grid.OverwriteCellData(task.Cell, cd);
        }

        private static void ResetGrowth(ref CellData cd, GrowthStage stage)
        {
            cd.HydroStage = stage;
            cd.HydroStageT = 0f;
            cd.HydroMaintenanceT = 0f;
            cd.HydroNeedsMaintenance = false;
            cd.HydroReadyToHarvest = false;
        }

        private void DropCarried()
        {
            // Copied first because removing changes Carried. Only what was placed is removed:
            // carrying 10 with 7 placed leaves 3 in the inventory.
            foreach (var kv in _inventory.Carried.ToList())
                _inventory.Remove(kv.Key, kv.Value - SpawnNear(kv.Key, kv.Value, _agent.Cell));
        }

        /// <summary>Spawns the amount in stacks around the cell; returns what found no room.</summary>
        private int SpawnNear(ResourceType type, int amount, Vector3Int cell)
        {
            // Keeps spawning until everything is placed or a spawn fails, so 12 units may go down
            // as 8 and then 4.
            while (amount > 0 && _world.TrySpawnNear(_world.GetDef(type), amount, cell, dropRadius, out int placed))
                amount -= placed;
            return amount;
        }
    }
}
