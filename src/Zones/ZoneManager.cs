/*
 * Keeps a bitmask of zone types for each grid cell and, for restricted-access cells, a set of crew
 * IDs allowed in. Every set bit is shown as a tile on that type's own tilemap, and Awake tints
 * each tilemap so overlapping zones stay visible. SetZone and ClearAllZonesAt change the mask and
 * its tiles together; SetZone accepts only floor or scaffold cells inside the build controller's
 * grid. IsCellAllowedForCrew reads both dictionaries, and CaptureSaveState and ApplySaveState copy
 * them to and from SavedZoneCell lists. ApplySaveState wipes all tilemaps and rebuilds tiles from
 * the saved masks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;
using Brarinix.Grid;
using Brarinix.Save;

namespace Brarinix.Zones
{
    public class ZoneManager : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private Build.BuildController build;
        /// <summary>
        /// The one tile placed on every zone tilemap; its colour comes from that tilemap's tint.
        /// </summary>
        [SerializeField] private TileBase zoneTile;

        [Header("Zone Tilemaps (one per type so overlap is visible)")]
        [SerializeField] private Tilemap tmCargo;
        [SerializeField] private Tilemap tmRestricted;
        [SerializeField] private Tilemap tmFood;
        [SerializeField] private Tilemap tmDorm;
        [SerializeField] private Tilemap tmDining;
        [SerializeField] private Tilemap tmWork;
        [SerializeField] private Tilemap tmClean;
        [SerializeField] private Tilemap tmMuster;

        [Header("Zone Colours (use alpha for transparency)")]
        [SerializeField] private Color cargoColor      = new Color(0.20f, 0.70f, 1.00f, 0.10f); // blue
        [SerializeField] private Color restrictedColor = new Color(1.00f, 0.20f, 0.20f, 0.10f); // red
        [SerializeField] private Color foodColor       = new Color(0.20f, 1.00f, 0.40f, 0.10f); // green
        [SerializeField] private Color dormColor       = new Color(0.70f, 0.40f, 1.00f, 0.10f); // purple
        [SerializeField] private Color diningColor     = new Color(1.00f, 0.80f, 0.20f, 0.10f); // yellow/orange
        [SerializeField] private Color workColor       = new Color(1.00f, 0.50f, 0.10f, 0.10f); // amber/orange
        [SerializeField] private Color cleanColor      = new Color(0.80f, 0.80f, 0.80f, 0.10f); // grey
        [SerializeField] private Color musterColor     = new Color(0.20f, 1.00f, 1.00f, 0.10f); // cyan

        // cell -> bitmask
        private readonly Dictionary<Vector3Int, int> _maskAt = new();

        // restricted cell -> allowed crew IDs
        private readonly Dictionary<Vector3Int, HashSet<int>> _restrictedAllowed = new();

        /// <summary>
        /// Null without a build controller, in which case SetZone does nothing.
        /// </summary>
        private GridData Grid => build != null ? build.Grid : null;

        /// <summary>
        /// Returns all cells that currently have the given ZoneType mask bit.
        /// </summary>
        public IEnumerable<Vector3Int> GetCellsWithZone(ZoneType z)
        {
            // Each ZoneType value is a bit position, so a value of 3 tests bit 8. Results are
            // produced lazily, reading the dictionary as the caller iterates.
            int bit = 1 << (int)z;
            foreach (var kvp in _maskAt)
            {
                if ((kvp.Value & bit) != 0)
                    yield return kvp.Key;
            }
        }

        private void Awake()
        {
            // Make each zone visible in its own color
            ApplyZoneTilemapTints();
        }

        /// <summary>
        /// Cells with no zones are not stored, so they report 0.
        /// </summary>
        public int GetMask(Vector3Int cell) => _maskAt.TryGetValue(cell, out var m) ? m : 0;

        public bool HasZone(Vector3Int cell, ZoneType z)
        {
            int bit = 1 << (int)z;
            return (GetMask(cell) & bit) != 0;
        }

        public void SetZone(Vector3Int cell, ZoneType z, bool enabled)
        {
            var grid = Grid;
            if (grid == null) return;
            if (!grid.IsInsideBounds(cell)) return;

            var cd = grid.GetCell(cell);
            // Zones can be neither added nor removed on other cell types.
            if (cd.Type != CellType.Floor && cd.Type != CellType.Scaffold) return;

            int bit = 1 << (int)z;
            int cur = GetMask(cell);
            // Example: cur 0b0101 with bit 0b0100 disabled gives 0b0001; enabled on 0b0001 it
            // gives 0b0101.
            int next = enabled ? (cur | bit) : (cur & ~bit);

            // Dropping empty cells keeps _maskAt holding only zoned cells, which GetCellsWithZone
            // and CaptureSaveState iterate.
            if (next == 0)
                _maskAt.Remove(cell);
            else
                _maskAt[cell] = next;

            // if we disabled RestrictedAccess, clear per-crew config too
            if (!enabled && z == ZoneType.RestrictedAccess)
            {
                // Re-enabling restriction later starts with nobody allowed, because the crew list
                // is gone.
                _restrictedAllowed.Remove(cell);
            }

            SetZoneVisual(cell, z, enabled);
        }

        /// <summary>
        /// Unlike SetZone, this skips the bounds and cell-type checks. It returns early for a cell
        /// with no mask, so a crew list on such a cell is left in place.
        /// </summary>
        public void ClearAllZonesAt(Vector3Int cell)
        {
            if (!_maskAt.TryGetValue(cell, out int cur))
                return;

            var all = System.Enum.GetValues(typeof(ZoneType));
            foreach (ZoneType z in all)
            {
                // None is skipped and has no tilemap.
                if (z == ZoneType.None) continue;
                int bit = 1 << (int)z;
                if ((cur & bit) != 0)
                    SetZoneVisual(cell, z, false);
            }

            _maskAt.Remove(cell);
            _restrictedAllowed.Remove(cell);
        }

        /// <summary>
        /// The tint colours the whole tilemap, so all tiles of one zone type share a colour.
        /// </summary>
        private void ApplyZoneTilemapTints()
        {
            if (tmCargo)      tmCargo.color      = cargoColor;
            if (tmRestricted) tmRestricted.color = restrictedColor;
            if (tmFood)       tmFood.color       = foodColor;
            if (tmDorm)       tmDorm.color       = dormColor;
            if (tmDining)     tmDining.color     = diningColor;
            if (tmWork)       tmWork.color       = workColor;
            if (tmClean)      tmClean.color      = cleanColor;
            if (tmMuster)     tmMuster.color     = musterColor;
        }

        private void SetZoneVisual(Vector3Int cell, ZoneType z, bool enabled)
        {
            var tm = GetTilemap(z);
            if (tm == null) return;

            if (enabled)
            {
                tm.SetTile(cell, zoneTile);
                // Clearing tile flags removes locks such as the colour lock on the placed tile.
                tm.SetTileFlags(cell, TileFlags.None);
            }
            else
            {
                tm.SetTile(cell, null);
            }
        }

        /// <summary>
        /// Any zone type without a case here gets null, so its mask bit is stored but never drawn.
        /// </summary>
        private Tilemap GetTilemap(ZoneType z)
        {
            switch (z)
            {
                case ZoneType.Cargo:            return tmCargo;
                case ZoneType.RestrictedAccess: return tmRestricted;
                case ZoneType.FoodStorage:      return tmFood;
                case ZoneType.Dormitory:        return tmDorm;
                case ZoneType.DiningArea:       return tmDining;
                case ZoneType.WorkPriority:     return tmWork;
                case ZoneType.Clean:            return tmClean;
                case ZoneType.Muster:           return tmMuster;
                default: return null;
            }
        }

        // ---------------------------
        // Restricted access API
        // ---------------------------

        public bool IsCellAllowedForCrew(Vector3Int cell, int crewId)
        {
            // Not restricted → everyone is allowed
            if (!HasZone(cell, ZoneType.RestrictedAccess))
                return true;

            // Restricted:
            // - If no explicit config → nobody is allowed yet.
            // - If config exists, only listed crewIds are allowed.
            if (!_restrictedAllowed.TryGetValue(cell, out var set) || set == null || set.Count == 0)
                return false;

            // Example: for a restricted cell with set {2, 5}, crew 5 is allowed and crew 3 is not.
            return set.Contains(crewId);
        }

        /// <summary>
        /// The first allow creates the set. Removing the last ID deletes the entry, which
        /// IsCellAllowedForCrew treats like no configuration, so nobody is allowed.
        /// </summary>
        public void SetRestrictedAllowed(Vector3Int cell, int crewId, bool allowed)
        {
            // You probably only want to call this when RestrictedAccess is enabled,
            // but we don't enforce it here so it's robust.

            if (allowed)
            {
                if (!_restrictedAllowed.TryGetValue(cell, out var set) || set == null)
                {
                    set = new HashSet<int>();
                    _restrictedAllowed[cell] = set;
                }
                set.Add(crewId);
            }
            else
            {
                if (_restrictedAllowed.TryGetValue(cell, out var set) && set != null)
                {
                    set.Remove(crewId);
                    if (set.Count == 0)
                        _restrictedAllowed.Remove(cell);
                }
            }
        }

        /// <summary>
        /// Drops the crew list for one cell, as SetZone does when RestrictedAccess is turned off.
        /// </summary>
        private void ClearRestrictedAt(Vector3Int cell)
        {
            _restrictedAllowed.Remove(cell);
        }

        // ---------------------------
        // Save / Load
        // ---------------------------

        public void CaptureSaveState(List<SavedZoneCell> outZones)
        {
            // A null list captures nothing and leaves the caller's data untouched.
            if (outZones == null) return;

            // A reused list ends up holding only the current zones.
            outZones.Clear();

            foreach (var kvp in _maskAt)
            {
                var pos = kvp.Key;
                int mask = kvp.Value;

                var entry = new SavedZoneCell
                {
                    cell = pos,
                    mask = mask,
                    restrictedAllowedCrewIds = null
                };

                // If this cell has restricted access + a valid per-crew set, save it.
                if (_restrictedAllowed.TryGetValue(pos, out var set) &&
                    set != null && set.Count > 0)
                {
                    // A fresh list copies the set, so later allow or deny calls do not change the
                    // captured entry. Crew lists on cells without a mask are not saved, since the
                    // loop walks _maskAt.
                    entry.restrictedAllowedCrewIds = new List<int>(set);
                }

                outZones.Add(entry);
            }
        }

        /// <summary>
        /// Replaces all zone state; a null list leaves every zone and tile cleared.
        /// </summary>
        public void ApplySaveState(List<SavedZoneCell> zones)
        {
            // Clear current logical state
            _maskAt.Clear();
            _restrictedAllowed.Clear();

            // Clear visuals
            if (tmCargo)      tmCargo.ClearAllTiles();
            if (tmRestricted) tmRestricted.ClearAllTiles();
            if (tmFood)       tmFood.ClearAllTiles();
            if (tmDorm)       tmDorm.ClearAllTiles();
            if (tmDining)     tmDining.ClearAllTiles();
            if (tmWork)       tmWork.ClearAllTiles();
            if (tmClean)      tmClean.ClearAllTiles();
            if (tmMuster)     tmMuster.ClearAllTiles();

            if (zones == null) return;

            for (int i = 0; i < zones.Count; i++)
            {
                var sz = zones[i];
                // Zero masks are skipped, so _maskAt still holds only zoned cells.
                if (sz.mask == 0) continue;

                // Restore logical mask
                _maskAt[sz.cell] = sz.mask;

                // Restore per-crew restricted list (if any)
                if (sz.restrictedAllowedCrewIds != null &&
                    sz.restrictedAllowedCrewIds.Count > 0)
                {
                    // Duplicate IDs collapse into one. The list is restored even if the mask lacks
                    // the RestrictedAccess bit.
                    _restrictedAllowed[sz.cell] = new HashSet<int>(sz.restrictedAllowedCrewIds);
                }

                // Restore visuals for each active bit
                var all = System.Enum.GetValues(typeof(ZoneType));
                // Places one tile per set bit, on that type's tilemap.
                foreach (ZoneType z in all)
                {
                    if (z == ZoneType.None) continue;
                    int bit = 1 << (int)z;
                    if ((sz.mask & bit) != 0)
                    {
                        SetZoneVisual(sz.cell, z, true);
                    }
                }
            }
        }
    }
}
