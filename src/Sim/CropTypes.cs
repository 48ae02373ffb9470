/*
 * Defines crop growth stages, harvest modes, and the per-stage duration, maintenance interval and
 * oxygen values of a crop.
 */
using System;

namespace Brarinix.Sim
{
    public enum GrowthStage
    {
        Seed,
        Young,
        Mature,
        Old,
        Dead
    }

    public enum HarvestMode
    {
        None,
        AutoAtBestStage
    }

    [Serializable]
    public struct StageDef
    {
        public GrowthStage stage;
        public float durationSeconds;
        public float maintenanceInterval;
        public float o2PerTick;
    }
}
