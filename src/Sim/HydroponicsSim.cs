/*
 * Runs the daily upkeep of hydroponics cells on the build grid. Each TickDay call walks every
 * in-bounds cell, and for each hydroponics cell with a crop id it draws power and water from
 * nearby supply and adds waste. It then advances the crop's growth timers and stage and raises
 * flags and queued jobs for planting, maintenance and harvest. Cell data is edited and then
 * written back with OverwriteCellData on every hydroponics path, so a change made without that
 * write would be lost. EnsureJob adds a task only when no live task of the same type already
 * exists for the cell.
 */
using UnityEngine;
using Brarinix.Grid;
using Brarinix.Build;
using Brarinix.Jobs;

namespace Brarinix.Sim
{
    public class HydroponicsSim : MonoBehaviour
    {
        [SerializeField] private BuildController build;
        [SerializeField] private JobManager jobManager;
        [SerializeField] private CropDatabase cropDb;

        [SerializeField] private PowerSystem powerSystem;

        [SerializeField] private WaterSystem waterSystem;

        [SerializeField] private WasteSystem wasteSystem;

        /// <summary>
        /// Amount added to the stage and maintenance timers on each TickDay call; stage durations
        /// and maintenance intervals from the crop database are compared against these accumulated
        /// sums.
        /// </summary>
        [SerializeField] private float tickSeconds = 0.5f;
        private float _t = 0f;
        /// <summary>
        /// Scales each hydroponics item's daily water draw; it is read once in Awake from the
        /// current run difficulty, so later difficulty changes do not reach it.
        /// </summary>
        private float _waterUseMultiplier = 1f;

        /// <summary>
        /// Null when no BuildController is assigned; TickDay dereferences it without a check, so
        /// build must be set before the first call.
        /// </summary>
        private GridData Grid => build != null ? build.Grid : null;

        private void Awake()
        {
            _waterUseMultiplier = RunDifficulty.Current.HydroWaterUseMultiplier;
        }

        private void Update()
        {
            if (Grid == null || cropDb == null || jobManager == null) return;
        }

        /// <summary>
        /// Expects build, cropDb and jobManager to be assigned, and the power, water and waste
        /// systems whenever the matching per-day figure is positive.
        /// </summary>
        public void TickDay()
        {
            foreach (var cell in Grid.AllCellsInBounds())
            {
                var d = Grid.GetCell(cell);
                if (d.Object != ObjectType.Hydroponics) continue;

                // A cell with no crop id consumes nothing and has every request flag cleared, so
                // stale planting or harvest flags from an earlier crop do not linger.
                if (string.IsNullOrEmpty(d.HydroCropId))
                {
                    d.HydroBlocked = false;
                    d.HydroNeedsPlanting = false;
                    d.HydroNeedsMaintenance = false;
                    d.HydroReadyToHarvest = false;
                    Grid.OverwriteCellData(cell, d);
                    continue;
                }

                // The per-day power, water and waste figures come from the placed object's build
                // item; with no item id or an unknown item all three are zero and the cell runs
                // for free.
                var item = !string.IsNullOrEmpty(d.ObjectItemId) ? build.FindBuildItemById(d.ObjectItemId) : null;
                float powerDraw = item != null ? item.powerUsePerDay : 0f;
                float waterDraw = item != null ? item.waterUsePerDay * _waterUseMultiplier : 0f;
                float wasteIn = item != null ? item.wasteGenPerDay : 0f;

                // A zero or negative draw skips the supply call; otherwise the draw must be met
                // within one cell of this tile. Both lines run before they are combined, so water
                // is requested even when power failed.
                bool powerOk = powerDraw <= 0f || powerSystem.TryConsumePowerNear(cell, powerDraw, radius: 1);
                bool waterOk = waterDraw <= 0f || waterSystem.TryConsumeWaterNear(cell, waterDraw, radius: 1);

                bool online = powerOk && waterOk;
                d.HydroBlocked = !online;

                // An offline cell keeps its growth timers frozen and adds no waste that day; only
                // the blocked flag is written.
                if (!online)
                {
                    Grid.OverwriteCellData(cell, d);
                    continue;
                }

                if (wasteIn > 0f)
                {
                    wasteSystem.AddWasteNear(cell, wasteIn, radius: 1);
                }

                // An unknown crop id ends processing after power, water and waste were already
                // handled, leaving growth untouched.
                var crop = cropDb.Get(d.HydroCropId);
                if (crop == null)
                {
                    Grid.OverwriteCellData(cell, d);
                    continue;
                }

                // An unplanted cell waits for a PlantCrop job; growth resumes only once
                // HydroPlanted is set.
                if (!d.HydroPlanted)
                {
                    d.HydroNeedsPlanting = true;
                    EnsureJob(TaskType.PlantCrop, cell, priority: 3);
                    Grid.OverwriteCellData(cell, d);
                    continue;
                }

                d.HydroNeedsPlanting = false;

                // A Dead crop is unplanted here and a replant job is queued, so the cell returns
                // to the planting step on later ticks.
                if (d.HydroStage == GrowthStage.Dead)
                {
                    d.HydroPlanted = false;
                    d.HydroNeedsPlanting = true;
                    EnsureJob(TaskType.PlantCrop, cell, priority: 3);
                    Grid.OverwriteCellData(cell, d);
                    continue;
                }

                d.HydroStageT += tickSeconds;

                var sdef = cropDb.GetStage(crop, d.HydroStage);

                // The maintenance flag is true only on the tick the interval elapses; the queued
                // job carries the request after that. Example: with tickSeconds 0.5 and an
                // interval of 2, the flag and job come on the fourth tick and the timer restarts
                // at 0.
                d.HydroNeedsMaintenance = false;
                if (sdef.maintenanceInterval > 0f)
                {
                    d.HydroMaintenanceT += tickSeconds;
                    if (d.HydroMaintenanceT >= sdef.maintenanceInterval)
                    {
                        d.HydroMaintenanceT = 0f;
                        d.HydroNeedsMaintenance = true;
                        EnsureJob(TaskType.MaintainHydro, cell, priority: 2);
                    }
                }

                // harvest readiness/jobs
                d.HydroReadyToHarvest = false;

                // Readiness is tested on the current stage before any advance, then again after a
                // stage change below, so a crop that reaches bestHarvestStage on this tick is
                // flagged at once. Only AutoAtBestStage queues a HarvestCrop job; other modes just
                // set the flag.
                if (crop.harvestMode != HarvestMode.None)
                {
                    // Treat bestHarvestStage as the harvest window.
                    if (d.HydroStage == crop.bestHarvestStage)
                    {
                        d.HydroReadyToHarvest = true;

                        if (crop.harvestMode == HarvestMode.AutoAtBestStage)
                        {
                            EnsureJob(TaskType.HarvestCrop, cell, priority: 2);
                        }
                    }
                }


                // A duration of zero or less holds the crop in its stage indefinitely. The timer
                // resets to 0 rather than keeping the remainder: with tickSeconds 0.5 and a
                // duration of 1.2, the stage advances on the third tick at 1.5 and the extra 0.3
                // is dropped.
                if (sdef.durationSeconds > 0f && d.HydroStageT >= sdef.durationSeconds)
                {
                    d.HydroStageT = 0f;
                    d.HydroStage = NextStage(d.HydroStage);
                    d.HydroReadyToHarvest = false;

                    // Re-evaluate harvest readiness/jobs on new stage.
                    if (crop.harvestMode != HarvestMode.None)
                    {
                        if (d.HydroStage == crop.bestHarvestStage)
                        {
                            d.HydroReadyToHarvest = true;

                            if (crop.harvestMode == HarvestMode.AutoAtBestStage)
                            {
                                EnsureJob(TaskType.HarvestCrop, cell, priority: 2);
                            }
                        }
                    }


                    // Aging into Dead queues a replant immediately instead of waiting for the next
                    // tick's Dead branch.
                    if (d.HydroStage == GrowthStage.Dead)
                    {
                        d.HydroPlanted = false;
                        d.HydroNeedsPlanting = true;
                        EnsureJob(TaskType.PlantCrop, cell, priority: 3);
                    }
                }

                Grid.OverwriteCellData(cell, d);
            }
        }

        /// <summary>
        /// Steps one growth stage forward; Dead and any unlisted value map to Dead, so repeated
        /// calls settle there.
        /// </summary>
        private static GrowthStage NextStage(GrowthStage s)
        {
            return s switch
            {
                GrowthStage.Seed => GrowthStage.Young,
                GrowthStage.Young => GrowthStage.Mature,
                GrowthStage.Mature => GrowthStage.Old,
                GrowthStage.Old => GrowthStage.Dead,
                _ => GrowthStage.Dead
            };
        }


        /// <summary>
        /// Returns early when a task that is not null, cancelled or complete already has this type
        /// and cell. With no work cells nothing is queued. The planting branch runs on every tick
        /// while a cell is unplanted, so a planting request that found no work cells is tried again
        /// on the next tick.
        /// </summary>
        private void EnsureJob(TaskType type, Vector3Int cell, int priority)
        {
            foreach (var t in jobManager.Tasks)
            {
                if (t == null || t.Cancelled || t.IsComplete) continue;
                if (t.Type == type && t.Cell == cell) return;
            }

            var workCells = build.GetPotentialWorkCells(cell);
            if (workCells == null || workCells.Count == 0) return;

            jobManager.AddTask(new JobTask(type, cell, workCells, priority: priority));
        }
    }
}
