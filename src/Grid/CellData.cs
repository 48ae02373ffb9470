/*
 * Defines the value record kept for each ship grid cell and the enums its fields use. The record
 * covers terrain type, placed object, room membership, a pending blueprint, hydroponics crop state
 * and bed ownership.
 */
using System;
using Brarinix.Jobs;
using Brarinix.Sim;

namespace Brarinix.Grid
{
    public enum CellType
    {
        Empty,
        Scaffold,
        Floor,
        Wall
    }

    public enum ObjectType
    {
        None,
        Door,
        Command,
        Engine,
        Hydroponics,
        Bed
    }

    /// <summary>
    /// Flags so sides combine; N | E = 3 marks the north and east sides.
    /// </summary>
    [Flags]
    public enum DirMask4
    {
        None = 0,
        N = 1,
        E = 2,
        S = 4,
        W = 8
    }

    /// <summary>One grid cell, handled by value: read with GetCell, change the copy, write it back.</summary>
    [Serializable]
    public struct CellData
    {
        public CellType Type;
        public ObjectType Object;
        public string ObjectItemId;
        public bool ObjectBlocksWalk;
        public bool DoorSealed;
        public int RoomId;

        public bool HasBlueprint;
        public TaskType BlueprintType;
        public string BlueprintItemId;
        public int BlueprintPriority;

        public string HydroCropId;
        public bool HydroPlanted;
        public GrowthStage HydroStage;
        public float HydroStageT;
        public float HydroMaintenanceT;
        public bool HydroBlocked;
        public bool HydroNeedsPlanting;
        public bool HydroNeedsMaintenance;
        public bool HydroReadyToHarvest;

        public bool IsBed;
        public int BedRootX;
        public int BedRootY;
        public int BedAssignedCrewId;

        /// <summary>
        /// The unset markers are not zero: RoomId and BedAssignedCrewId use -1 and the bed roots
        /// use int.MinValue. A default(CellData) would instead read as room 0 and crew 0, while
        /// RoomAdjacency treats only ids &gt;= 0 as rooms.
        /// </summary>
        public static CellData CreateEmpty() => new CellData
        {
            RoomId = -1,
            BedRootX = int.MinValue,
            BedRootY = int.MinValue,
            BedAssignedCrewId = -1
        };
    }
}
