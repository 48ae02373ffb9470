using System;
using System.Collections.Generic;
using UnityEngine;

using Brarinix.Grid;
using Brarinix.Build;
using Brarinix.Save;

namespace Brarinix.Sim
{
    /// <summary>
    /// Waste and purifier systems based on Waste-pipe connectivity.
    ///
    /// Model:
    /// - Waste-pipe components each hold _tankWaste[cell] for any device with wastePorts and capacity>0.
    /// - Purifier devices convert waste into clean water.
    ///
    /// Daily routine:
    /// 1) Ensure every waste device in a component has a tank entry.
    /// 2) For each waste-pipe component with waste available:
    ///    - For each purifier device in that component (wastePorts>0 && waterPorts>0):
    ///      - Check powerUsePerDay vs local power availability (via PowerSystem) if powerSystem is set.
    ///      - Try to consume wasteUsePerDay (or throughput) from the component.
    ///      - Convert consumed waste into water using waterGenPerDay / efficiency.
    ///      - Try to add that water near the purifier via WaterSystem.
    ///      - If any step fails, mark as blocked for the day.
    ///
    /// Components are rebuilt at the start of each TickDay and on ApplySaveState.
    /// </summary>
    public class WasteSystem : MonoBehaviour
    {
        /// <summary>
        /// With no BuildController or UtilityGrid, the whole daily tick is skipped.
        /// </summary>
        [Header("Refs")]
        [SerializeField] private BuildController build;

        [SerializeField] private PowerSystem powerSystem;

        [SerializeField] private WaterSystem waterSystem;

        [Header("Rules")]
        [SerializeField] private int supplyRadius = 1;

        /// <summary>
        /// Used only for purifiers that define no waterGenPerDay.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float purificationEfficiency = 0.9f;

        // Waste tank per cell (only waste devices with capacity > 0)
        private readonly Dictionary<Vector3Int, float> _tankWaste = new Dictionary<Vector3Int, float>();

        // Per-day purifier debug stats, keyed by cell
        private readonly Dictionary<Vector3Int, PurifierDebugStats> _purifierLastDay = new Dictionary<Vector3Int, PurifierDebugStats>();

        public struct PurifierDebugStats
        {
            public bool isPurifier;
            public bool ran;

            public float desiredWaste;
            public float processedWaste;
            public float waterProduced;

            public bool blockedNoPower;
            public bool blockedNoWaste;
            public bool blockedNoWaterCapacity;
        }

        // Components keyed by a stable root cell
        private readonly Dictionary<Vector3Int, List<Vector3Int>> _components = new Dictionary<Vector3Int, List<Vector3Int>>();
        private readonly HashSet<Vector3Int> _visited = new HashSet<Vector3Int>();
        private readonly List<Vector3Int> _tmpComp = new List<Vector3Int>();

        public void TickDay()
        {
            if (build == null || build.UtilityGrid == null)
                return;

            // Components must be rebuilt before clamping. Otherwise tank entries would be checked
            // against an outdated layout.
            RebuildComponents();
            EnsureTankEntriesAndClamp();

            // Only purifiers evaluated today get an entry. Purifiers in a component with no waste
            // have none.
            _purifierLastDay.Clear();

            foreach (var kvp in _components)
            {
                var rootKey = kvp.Key;
                var comp = kvp.Value;

                // Amounts at or below 0.01 count as empty. The same threshold appears in
                // HasWasteNear and TryConsumeWasteNear.
                if (GetComponentWasteAvailable(rootKey) <= 0.01f)
                    continue;

                // Iterate purifier devices in this component
                foreach (var ckey in comp)
                {
                    var uc = build.UtilityGrid.GetCell(ckey);
                    if (!uc.hasDevice || string.IsNullOrEmpty(uc.deviceItemId)) continue;

                    var item = build.FindBuildItemById(uc.deviceItemId);
                    if (item == null) continue;

                    // A purifier needs both waste and water ports plus at least one production
                    // figure. Other waste devices act only as tanks.
                    bool isPurifier =
                        item.isDevice &&
                        item.wastePorts != DirMask4.None &&
                        item.waterPorts != DirMask4.None &&
                        (item.throughput > 0 ||
                         item.wasteUsePerDay > 0f ||
                         item.waterGenPerDay > 0f);
                    if (!isPurifier)
                        continue;

                    var dbg = new PurifierDebugStats { isPurifier = true };

                    // Power gate: if a power system is assigned, the local power network
                    // must be able to fully supply powerUsePerDay.
                    if (powerSystem != null && item.powerUsePerDay > 0f)
                    {
                        // Power is drawn before waste is checked. A purifier later blocked for
                        // lack of waste has therefore already used its power.
                        bool supplied = powerSystem.TryConsumePowerNear(
                            ckey,
                            item.powerUsePerDay,
                            supplyRadius);
                        if (!supplied)
                        {
                            dbg.blockedNoPower = true;
                            _purifierLastDay[ckey] = dbg;
                            continue;
                        }
                    }

                    // Desired waste draw per day for this purifier.
                    float desiredWaste =
                        (item.wasteUsePerDay > 0f) ? item.wasteUsePerDay : Mathf.Max(0f, item.throughput);
                    dbg.desiredWaste = desiredWaste;

                    if (desiredWaste <= 0f)
                    {
                        dbg.blockedNoWaste = true;
                        _purifierLastDay[ckey] = dbg;
                        continue;
                    }

                    // Try to consume waste within this component.
                    if (!TryConsumeWasteNear(ckey, desiredWaste, 0, out float processedWaste))
                    {
                        dbg.blockedNoWaste = true;
                        _purifierLastDay[ckey] = dbg;
                        continue;
                    }

                    dbg.processedWaste = processedWaste;

                    // Only partially supplied if we processed less than desired.
                    if (processedWaste < desiredWaste - 0.0001f)
                        dbg.blockedNoWaste = true;

                    if (processedWaste <= 0f)
                    {
                        dbg.blockedNoWaste = true;
                        _purifierLastDay[ckey] = dbg;
                        continue;
                    }

                    // Convert processed waste to water.
                    float expectedWater;

                    // If device has explicit gen and use, use their ratio as a recipe.
                    if (item.wasteUsePerDay > 0f && item.waterGenPerDay > 0f)
                    {
                        // With gen 8 and use 10 the recipe is 0.8, so 5 processed waste yields 4
                        // water.
                        float recipe = item.waterGenPerDay / item.wasteUsePerDay;
                        expectedWater = processedWaste * Mathf.Max(0f, recipe);
                    }
                    else if (item.waterGenPerDay > 0f)
                    {
                        // Only waterGenPerDay specified: scale by processed fraction.
                        float fraction = desiredWaste > 0.0001f ? processedWaste / desiredWaste : 0f;
                        expectedWater = item.waterGenPerDay * Mathf.Clamp01(fraction);
                    }
                    else
                    {
                        // Fall back to purificationEfficiency.
                        expectedWater = processedWaste * purificationEfficiency;
                    }

                    // Try to add produced water near this purifier.
                    float actuallyAdded = 0f;
                    // Without a WaterSystem the waste is still consumed, no water is added, and no
                    // block is flagged.
                    if (waterSystem != null && expectedWater > 0f)
                    {
                        actuallyAdded = waterSystem.AddWaterNear(ckey, expectedWater, supplyRadius);
                        // Water that does not fit is dropped. The waste already consumed is not
                        // returned.
                        if (actuallyAdded < expectedWater - 0.0001f)
                            dbg.blockedNoWaterCapacity = true;
                    }

                    dbg.waterProduced = actuallyAdded;
                    dbg.ran = true;
                    _purifierLastDay[ckey] = dbg;
                }
            }
        }

        /// <summary>
        /// True if there is enough waste within reach of <paramref name="cell"/>.
        /// </summary>
        public bool HasWasteNear(Vector3Int cell, int radius = -1)
        {
            // A negative radius means supplyRadius.
            radius = (radius < 0) ? supplyRadius : radius;
            if (!TryFindComponentKeyNear(cell, radius, out var key))
                return false;

            return GetComponentWasteAvailable(key) > 0.01f;
        }

        /// <summary>
        /// True if there is at least one waste tank within reach of <paramref name="cell"/>.
        /// </summary>
        public bool HasWasteStorageNear(Vector3Int cell, int radius = -1)
        {
            radius = (radius < 0) ? supplyRadius : radius;
            if (!TryFindComponentKeyNear(cell, radius, out var key))
                return false;

            if (!_components.TryGetValue(key, out var comp))
                return false;

            foreach (var c in comp)
            {
                var uc = build.UtilityGrid.GetCell(c);
                if (!uc.hasDevice || string.IsNullOrEmpty(uc.deviceItemId)) continue;

                var item = build.FindBuildItemById(uc.deviceItemId);
                if (item == null) continue;

                // Same gating as tank setup: waste receiver with tank capacity.
                if (item.capacity > 0 && item.wastePorts != DirMask4.None)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds waste into the component near <paramref name="cell"/>.
        /// Returns the amount actually stored.
        /// </summary>
        public float AddWasteNear(Vector3Int cell, float amount, int radius = -1)
        {
            radius = (radius < 0) ? supplyRadius : radius;
            if (amount <= 0f) return 0f;
            if (!TryFindComponentKeyNear(cell, radius, out var key)) return 0f;
            if (!_components.TryGetValue(key, out var comp)) return 0f;

            // Tanks fill in component list order, so the earliest tanks fill first. The return
            // value tells the caller how much did not fit.
            float remaining = amount;

            foreach (var c in comp)
            {
                if (remaining <= 0f) break;

                var uc = build.UtilityGrid.GetCell(c);
                if (!uc.hasDevice || string.IsNullOrEmpty(uc.deviceItemId)) continue;

                var item = build.FindBuildItemById(uc.deviceItemId);
                if (item == null) continue;

                // Only waste storage devices with capacity > 0
                if (item.capacity <= 0) continue;
                if (item.wastePorts == DirMask4.None) continue;

                float cap = item.capacity;
                // A tank with no entry yet starts at 0, and the entry is created here.
                float cur = _tankWaste.TryGetValue(c, out var v) ? v : 0f;
                float room = Mathf.Max(0f, cap - cur);
                float add = Mathf.Min(room, remaining);
                if (add <= 0f) continue;

                _tankWaste[c] = cur + add;
                remaining -= add;
            }

            return amount - remaining;
        }

        /// <summary>
        /// Tries to consume <paramref name="amount"/> of waste within reach of <paramref name="cell"/>.
        /// </summary>
        public bool TryConsumeWasteNear(Vector3Int cell, float amount, int radius = -1)
        {
            return TryConsumeWasteNear(cell, amount, radius, out _);
        }

        /// <summary>
        /// Tries to consume <paramref name="amount"/> of waste within reach of <paramref name="cell"/>.
        /// </summary>
        public bool TryConsumeWasteNear(Vector3Int cell, float amount, int radius, out float actuallyConsumed)
        {
            actuallyConsumed = 0f;
            radius = (radius < 0) ? supplyRadius : radius;
            // A non-positive request succeeds without searching and reports the amount itself as
            // consumed.
            if (amount <= 0f) { actuallyConsumed = amount; return true; }
            if (!TryFindComponentKeyNear(cell, radius, out var key))
                return false;

            float available = GetComponentWasteAvailable(key);
            // With 0.01 or less stored, even a smaller request fails.
            if (available <= 0.01f)
                return false;

            // Partial draws succeed. With 3 stored and 5 requested, 3 is consumed and the result
            // is true.
            float toSpend = Mathf.Min(amount, available);

            if (!_components.TryGetValue(key, out var comp))
                return false;

            float remaining = toSpend;

            foreach (var c in comp)
            {
                if (remaining <= 0f) break;

                // Only cells with tank entries are drained, in component list order.
                if (!_tankWaste.TryGetValue(c, out var w)) continue;
                if (w <= 0f) continue;

                float draw = Mathf.Min(w, remaining);
                _tankWaste[c] = w - draw;
                remaining -= draw;
            }

            actuallyConsumed = toSpend - remaining;
            // Success requires more than 0.0001 actually drawn.
            return actuallyConsumed > 0.0001f;
        }

        // ------------------------------------------------------------------
        // Component rebuild
        // ------------------------------------------------------------------

        private void EnsureTankEntriesAndClamp()
        {
            foreach (var kvp in _components)
            {
                var comp = kvp.Value;
                foreach (var c in comp)
                {
                    var uc = build.UtilityGrid.GetCell(c);
                    if (!uc.hasDevice || string.IsNullOrEmpty(uc.deviceItemId)) continue;

                    var item = build.FindBuildItemById(uc.deviceItemId);
                    if (item == null) continue;
                    if (item.capacity <= 0) continue;
                    if (item.wastePorts == DirMask4.None) continue;

                    // A new tank starts empty. Stored values are clamped to 0..capacity, so with
                    // capacity 50 a stored 80 becomes 50.
                    if (!_tankWaste.ContainsKey(c)) _tankWaste[c] = 0f;
                    _tankWaste[c] = Mathf.Clamp(_tankWaste[c], 0f, item.capacity);
                }
            }
        }

        /// <summary>True aggregate waste in this waste-pipe component (for queries).</summary>
        private float GetComponentWasteAvailable(Vector3Int key)
        {
            if (!_components.TryGetValue(key, out var comp))
                return 0f;

            float sum = 0f;
            foreach (var c in comp)
            {
                if (_tankWaste.TryGetValue(c, out var w))
                    sum += Mathf.Max(0f, w);
            }
            return sum;
        }

        /// <summary>Rebuild waste-pipe components. Call after any UtilityGrid change.</summary>
        private void RebuildComponents()
        {
            _components.Clear();
            _visited.Clear();

            var ug = build.UtilityGrid;
            var cells = ug.AllCellsInBounds();

            foreach (var c in cells)
            {
                // The shared visited set puts each cell in at most one component.
                if (_visited.Contains(c)) continue;
                if (!UtilityNetworkUtil.IsNode(ug, build, c, UtilityNetworkUtil.NetKind.WaterWaste))
                    continue;

                UtilityNetworkUtil.CollectComponent(
                    ug, build, c, UtilityNetworkUtil.NetKind.WaterWaste, _visited, _tmpComp);

                // _tmpComp[0] is c, so the root is the first node reached in AllCellsInBounds
                // order.
                var rootKey = _tmpComp[0];
                _components[rootKey] = new List<Vector3Int>(_tmpComp);
            }
        }

        private bool TryFindComponentKeyNear(Vector3Int cell, int radius, out Vector3Int key)
        {
            key = default;

            if (_components.Count == 0)
                return false;

            // Scans the (2r+1)^2 square row by row from the lowest y; radius 1 covers 9 cells. The
            // first matching cell decides the component, and z is always 0.
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var test = new Vector3Int(cell.x + dx, cell.y + dy, 0);
                    foreach (var kvp in _components)
                    {
                        var list = kvp.Value;
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (list[i] == test)
                            {
                                key = kvp.Key;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public bool TryGetPurifierDebugAtCell(Vector3Int cell, out PurifierDebugStats stats)
        {
            if (_purifierLastDay.TryGetValue(cell, out stats))
                return stats.isPurifier;
            stats = default;
            return false;
        }

        public bool TryGetPurifierDebugNear(Vector3Int cell, int radius, out PurifierDebugStats stats)
        {
            radius = (radius < 0) ? supplyRadius : radius;
            // Returns the first purifier found in the same scan order as TryFindComponentKeyNear.
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var test = new Vector3Int(cell.x + dx, cell.y + dy, 0);
                    if (TryGetPurifierDebugAtCell(test, out stats))
                        return true;
                }

            stats = default;
            return false;
        }

        public struct WasteStats
        {
            public float stored;
            public float storedCapacity;
        }

        /// <summary>
        /// Sum of waste across all waste tank devices in the component reachable near <paramref name="cell"/>.
        /// </summary>
        public bool TryGetWasteStatsNear(Vector3Int cell, int radius, out WasteStats stats)
        {
            stats = default;
            radius = (radius < 0) ? supplyRadius : radius;

            // A reachable component with no tanks still returns true, with both totals at 0.
            if (!TryFindComponentKeyNear(cell, radius, out var key))
                return false;

            float stored = 0f;
            float cap = 0f;

            if (_components.TryGetValue(key, out var comp))
            {
                foreach (var cc in comp)
                {
                    var uc = build.UtilityGrid.GetCell(cc);
                    if (!uc.hasDevice || string.IsNullOrEmpty(uc.deviceItemId)) continue;

                    var it = build.FindBuildItemById(uc.deviceItemId);
                    if (it == null) continue;
                    if (!(it.capacity > 0 && it.wastePorts != DirMask4.None)) continue;

                    cap += it.capacity;
                    stored += _tankWaste.TryGetValue(cc, out var v) ? v : 0f;
                }
            }

            stats.stored = stored;
            stats.storedCapacity = cap;
            return true;
        }

        // ---------------- SAVE HOOKS ----------------

        public void CaptureSaveState(SaveGameData data)
        {
            if (data == null) return;

            // Every tank entry is written, including empty ones.
            data.wasteTank.Clear();
            foreach (var kvp in _tankWaste)
                data.wasteTank.Add(new SavedScalarCell { cell = kvp.Key, value = kvp.Value });
        }

        public void ApplySaveState(SaveGameData data)
        {
            // Loading replaces all tank values rather than merging.
            _tankWaste.Clear();
            if (data?.wasteTank != null)
            {
                for (int i = 0; i < data.wasteTank.Count; i++)
                {
                    var e = data.wasteTank[i];
                    _tankWaste[e.cell] = e.value;
                }
            }

            // Rebuild and clamp so loaded values respect the current layout and capacities.
            RebuildComponents();
            EnsureTankEntriesAndClamp();
            // Stats from before the load describe a different state.
            _purifierLastDay.Clear();
        }
    }
}
