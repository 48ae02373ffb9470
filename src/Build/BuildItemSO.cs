/*
 * Describes one buildable item as an editable asset: how it appears in the menu, how it is placed
 * and auto-tiled, what it costs, its footprint, how long it takes to build, and, for utility
 * items, its ports and per-day resource flows.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Brarinix.UI;
using Brarinix.Jobs;
using Brarinix.Grid;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Build/Build Item")]
    public class BuildItemSO : ScriptableObject
    {
        [Header("UI")]
        public string displayName;
        public Sprite icon;
        public BuildCategory category;

        [Header("Placement")]
        public BuildPlacementKind placementKind;

        [Header("Auto-tiling (optional)")]
        public WallVisualSetSO wallVisuals;     // null for non-walls (fine)
        /// <summary>
        /// Its GetTile returns one of four tiles based on orientation and open state.
        /// </summary>
        public DoorVisualSetSO doorVisuals;
        public bool rotatable;                  // mainly for doors
        /// <summary>
        /// One tile per quarter turn; Rotations4SO.Get returns r0 for any unmatched rotation.
        /// </summary>
        public Rotations4SO rotations;

        [Header("Other")]
        public TaskType taskType;
        public TileBase tile;
        public ObjectType placeObjectType;

        public TileBase objectTile;
        public bool airTightDoor;
        [Tooltip("If true, this object blocks pawn movement on its cell.")]
        public bool blocksWalkability = false;

        /// <summary>
        /// Integer amounts per resource, each defaulting to zero when the asset is created.
        /// </summary>
        [Header("Costs")]
        public int costAlloys;
        public int costElectronics;
        public int costSubstrate;
        public int costFuel;
        /// <summary>
        /// Zero by default, so a fresh item sets no skill threshold.
        /// </summary>
        public int requiredConstructionSkill = 0;

        [Header("Stats (later)")]
        public int powerDelta;   // +consume / -generate
        public string tag;      // "gravity", "air", "power" etc

        [Header("Utility")]
        public bool isUtility;                 // if false, ignore utility fields
        /// <summary>
        /// The utility fields below are meant to be read only when isUtility is true.
        /// </summary>
        public UtilityType utilityType;
        public bool isConduit;
        public bool isDevice;
        /// <summary>
        /// Capacity and throughput both default to zero.
        /// </summary>
        public int capacity = 0;
        public int throughput = 0;

        // --- Utility visuals (conduits) ---
        [Header("Utility Visuals (conduits)")]
        public ConduitVisualSetSO conduitVisuals;

        /// <summary>
        /// Port masks use the same N, E, S, W direction bits as the wall and conduit masks.
        /// </summary>
        [Header("Utility Ports (devices) - base orientation (R0)")]
        public DirMask4 waterPorts;
        public DirMask4 wastePorts;
        public DirMask4 powerPorts;

        /// <summary>
        /// Each resource has separate use and generation fields, all defaulting to zero, so an item
        /// can both consume and produce the same resource.
        /// </summary>
        [Header("Utility IO (per game day)")]
        [Tooltip("How much power this item CONSUMES per in-game day when running.")]
        public float powerUsePerDay = 0f;

        [Tooltip("How much power this item GENERATES per in-game day (eg reactor).")]
        public float powerGenPerDay = 0f;

        [Tooltip("How much clean water this item CONSUMES per in-game day when running.")]
        public float waterUsePerDay = 0f;

        [Tooltip("How much clean water this item PRODUCES per in-game day (rare; usually 0).")]
        public float waterGenPerDay = 0f;

        [Tooltip("How much waste this item PRODUCES per in-game day when running.")]
        public float wasteGenPerDay = 0f;

        [Tooltip("How much waste this item CONSUMES per in-game day when running (eg purifier).")]
        public float wasteUsePerDay = 0f;

        [Tooltip("How much oxygen this item CONSUMES per in-game day when running (rare).")]
        public float oxygenUsePerDay = 0f;

        [Tooltip("How much oxygen this item PRODUCES per in-game day (eg air scrubber).")]
        public float oxygenGenPerDay = 0f;

        [Header("Fuel (optional, per game day)")]
        [Tooltip("Fuel burned per in-game day when generating power (MVP: only reactors care).")]
        public float fuelUsePerDay = 0f;

        /// <summary>
        /// Defaults to zero, which means the device has no fuel buffer.
        /// </summary>
        [Tooltip("On-device fuel buffer capacity used by auto-refuel logic.")]
        public float fuelCapacity = 0f;

        /// <summary>
        /// Footprint in cells; the default is a single cell, and pivot is an offset inside that
        /// footprint.
        /// </summary>
        public Vector2Int size = Vector2Int.one;
        public Vector2Int pivot = Vector2Int.zero;      // bottom-left by default
        public CellType placeCellType = CellType.Floor; // floors for now

        /// <summary>
        /// Build and deconstruct durations are in seconds and are set separately, with defaults of
        /// 2.0 and 1.5.
        /// </summary>
        [Header("Work")]
        public float buildWorkSeconds = 2.0f;
        public float deconstructWorkSeconds = 1.5f;
    }
}
