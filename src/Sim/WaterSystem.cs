/*
 * Tracks water on a grid utility network. Once per day it groups connected water-supply cells into
 * components, fills newly seen tanks to capacity, clamps known ones, and sums pump throughput into
 * each component's daily delivery budget. Callers then find the component within a square radius
 * of a cell to test for water, draw it or add it. Draws come out of tank levels and are also
 * counted against the budget. Component lists, budgets and pump flags share one key per component:
 * the first cell of its collected list. Tank levels, budgets and pump flags go into and come back
 * from save data.
 */
using System.Collections.Generic;
using UnityEngine;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.Save;

namespace Brarinix.Sim
{
    public class WaterSystem : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private BuildController build;

        [Header("Rules")]
        [SerializeField] private int supplyRadius = 1;

        /// <summary>
        /// Entries stay across days; TickDay creates one at full capacity the first time it meets a
        /// tank.
        /// </summary>
        private readonly Dictionary<Vector3Int, float> _tankWater = new();     // key = tankCell
        /// <summary>
        /// Reset every TickDay to the summed throughput of the component's pumps, so unused budget
        /// never carries over.
        /// </summary>
        private readonly Dictionary<Vector3Int, float> _deliveredBudget = new(); // per component key (pumpKey)
        private readonly Dictionary<Vector3Int, float> _deliveredSoFar = new();  // per component key

        // cache компонент сети
        private readonly Dictionary<Vector3Int, List<Vector3Int>> _components = new();
        /// <summary>
        /// Scratch buffers reused by every rebuild; the stored component lists are copies,
        /// independent of _tmpComp.
        /// </summary>
        private readonly HashSet<Vector3Int> _visited = new();
        private readonly List<Vector3Int> _tmpComp = new();

        /// <summary>
        /// Components with no pump still get a false entry, and draws there always fail.
        /// </summary>
        private readonly Dictionary<Vector3Int, bool> _hasPump = new();
        
        // Global economy snapshot:
        public struct GlobalWaterSummary
        {
            public float stored;
            public float storedCapacity;
            public float deliveredBudget;
            public float deliveredSoFar;
        }
        
        public struct WaterStats
        {
            public float stored;
            public float storedCapacity;

            public float deliveredBudget;
            public float deliveredSoFar;

            public bool hasPump;
        }

        public void TickDay()
        {
            // Without a grid the whole tick is skipped and the previous day's budgets stay in
            // place.
            if (build == null || build.UtilityGrid == null) return;

            RebuildComponents();

            // Clearing drops the entries of components that no longer exist as well as resetting
            // the others.
            _deliveredBudget.Clear();
            _deliveredSoFar.Clear();
            _hasPump.Clear();

            // для каждой компоненты считаем бюджет выдачи из pump-ов
            foreach (var kv in _components)
            {
                var key = kv.Key; // любой cell компоненты; используем как ключ компоненты
                var comp = kv.Value;

                float budget = 0f;
                bool anyPump = false;
                
                foreach (var c in comp)
                {
                    var cell = build.UtilityGrid.GetCell(c);
                    if (!cell.hasDevice || string.IsNullOrEmpty(cell.deviceItemId)) continue;

                    var item = build.FindBuildItemById(cell.deviceItemId);
                    if (item == null) continue;

                    // TANK
                    if (item.capacity > 0)
                    {
                        // A new tank with capacity 100 starts at 100; a stored level of 130 is
                        // clamped back to 100.
                        if (!_tankWater.ContainsKey(c)) _tankWater[c] = item.capacity;
                        _tankWater[c] = Mathf.Clamp(_tankWater[c], 0f, item.capacity);
                    }

                    // PUMP
                    if (item.throughput > 0 && item.waterPorts != DirMask4.None)
                    {
                        // A pump needs positive throughput and at least one water port. Tank and
                        // pump checks are independent, so one device can add both capacity and
                        // budget.
                        anyPump = true;
                        budget += Mathf.Max(0f, item.throughput);
                    }
                }

                _hasPump[key] = anyPump;
                _deliveredBudget[key] = budget;
                _deliveredSoFar[key] = 0f;
            }
        }

        // --- public API ---

        public bool HasWaterNear(Vector3Int cell, int radius = -1)
        {
            // A radius of 0 checks only the cell itself.
            radius = radius < 0 ? supplyRadius : radius;

            if (!TryFindComponentKeyNear(cell, radius, out var key)) return false;

            // должен быть pump
            if (!_hasPump.TryGetValue(key, out var hasPump) || !hasPump) return false;

            // Levels at or below 0.01 count as dry. The budget is not checked here, so this can
            // return true while TryConsumeWaterNear refuses.
            return GetComponentWaterAvailable(key) > 0.01f;
        }

        public bool TryConsumeWaterNear(Vector3Int cell, float amount, int radius = -1)
        {
            radius = radius < 0 ? supplyRadius : radius;
            // Non-positive amounts succeed without touching any state, even with no network
            // nearby.
            if (amount <= 0f) return true;

            if (!TryFindComponentKeyNear(cell, radius, out var key)) return false;
            if (!_hasPump.TryGetValue(key, out var hasPump) || !hasPump) return false;

            // сначала проверяем доступность (без расхода)
            if (GetComponentWaterAvailable(key) < amount) return false;

            // расходуем из tanks, budget только учитываем
            float budget = _deliveredBudget.TryGetValue(key, out var b) ? b : 0f;
            float soFar = _deliveredSoFar.TryGetValue(key, out var s) ? s : 0f;

            // With budget 10 and 8 already delivered, a draw of 3 gives 11 > 10 and is refused.
            if (soFar + amount > budget) return false;

            if (!_components.TryGetValue(key, out var comp)) return false;
            float need = amount;

            // tanks
            foreach (var c in comp)
            {
                if (need <= 0f) break;
                if (!_tankWater.TryGetValue(c, out var w) || w <= 0f) continue;

                // Tanks are drained in component-list order, so earlier tanks empty before later
                // ones are touched.
                float take = Mathf.Min(w, need);
                _tankWater[c] = w - take;
                need -= take;
            }

            // The small tolerance absorbs float rounding left over after subtracting from several
            // tanks.
            if (need > 0.0001f) return false;

            // Only successful draws are counted against the budget.
            _deliveredSoFar[key] = soFar + amount;
            return true;
        }

        /// <summary>
        /// Returns the amount actually stored; anything beyond the component's free tank space is
        /// not kept. No pump is required to add water.
        /// </summary>
        public float AddWaterNear(Vector3Int cell, float amount, int radius = -1)
        {
            radius = radius < 0 ? supplyRadius : radius;
            if (amount <= 0f) return 0f;

            if (!TryFindComponentKeyNear(cell, radius, out var key)) return 0f;
            if (!_components.TryGetValue(key, out var comp)) return 0f;

            float remaining = amount;

            foreach (var c in comp)
            {
                if (remaining <= 0f) break;

                var dev = build.UtilityGrid.GetCell(c);
                if (!dev.hasDevice || string.IsNullOrEmpty(dev.deviceItemId)) continue;

                var item = build.FindBuildItemById(dev.deviceItemId);
                if (item == null) continue;

                if (item.capacity <= 0) continue; // не бак

                float cap = item.capacity;
                // A tank that TickDay has not yet seen counts as empty here, so adding creates its
                // entry.
                float cur = _tankWater.TryGetValue(c, out var w) ? w : 0f;

                // With capacity 50 and level 40, adding 25 puts 10 here and carries 15 on to the
                // next tank.
                float add = Mathf.Min(Mathf.Max(0f, cap - cur), remaining);
                if (add > 0f)
                {
                    _tankWater[c] = cur + add;
                    remaining -= add;
                }
            }

            return amount - remaining;
        }
        
        /// <summary>
        /// Sums the component's non-negative tank levels; the delivery budget is left to
        /// TryConsumeWaterNear.
        /// </summary>
        private float GetComponentWaterAvailable(Vector3Int key)
        {
            if (!_components.TryGetValue(key, out var comp)) return 0f;

            float stored = 0f;
            foreach (var c in comp)
            {
                if (_tankWater.TryGetValue(c, out var w)) stored += Mathf.Max(0f, w);
            }

            // стратегия: только tanks.
            // budget проверяется отдельно при Consume.
            return stored;
        }

        // --- internals ---

        private void RebuildComponents()
        {
            _components.Clear();
            _visited.Clear();

            var g = build.UtilityGrid;

            // Each water-supply node not yet in _visited seeds a new component. Because _visited
            // is handed to CollectComponent, seeds it already reached are skipped.
            foreach (var seed in g.AllCellsInBounds())
            {
                if (_visited.Contains(seed)) continue;
                if (!UtilityNetworkUtil.IsNode(g, build, seed, UtilityNetworkUtil.NetKind.WaterSupply)) continue;

                UtilityNetworkUtil.CollectComponent(g, build, seed, UtilityNetworkUtil.NetKind.WaterSupply, _visited, _tmpComp);

                // ключ компоненты = первый cell (любой)
                var key = _tmpComp[0];
                _components[key] = new List<Vector3Int>(_tmpComp);
            }
        }

        /// <summary>
        /// Scans the (2r+1)^2 offsets row by row from (-r,-r), with z forced to 0, and returns the
        /// first component holding one of them. With radius 1, (x-1,y-1) is tried before the cell
        /// itself, so when two components are in range the earliest hit wins. The cost grows with
        /// the offsets times all component cells.
        /// </summary>
        private bool TryFindComponentKeyNear(Vector3Int cell, int radius, out Vector3Int key)
        {
            key = default;
            if (_components.Count == 0) return false;

            // быстро: если cell сам в компоненте - ок, иначе ищем соседнюю компоненту
            // (радиус маленький, можно тупо проверить компоненты вокруг)
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                var c = new Vector3Int(cell.x + dx, cell.y + dy, 0);

                foreach (var kv in _components)
                {
                    var comp = kv.Value;
                    for (int i = 0; i < comp.Count; i++)
                    {
                        if (comp[i] == c)
                        {
                            key = kv.Key;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false only when no component lies within the radius. A missing pump entry reads
        /// as false, and capacity comes from the devices currently placed.
        /// </summary>
        public bool TryGetWaterStatsNear(Vector3Int cell, int radius, out WaterStats stats)
        {
            stats = default;
            radius = radius < 0 ? supplyRadius : radius;

            if (!TryFindComponentKeyNear(cell, radius, out var key))
                return false;

            _hasPump.TryGetValue(key, out var hasPump);

            float budget = _deliveredBudget.TryGetValue(key, out var b) ? b : 0f;
            float soFar = _deliveredSoFar.TryGetValue(key, out var s) ? s : 0f;

            float stored = 0f;
            float cap = 0f;

            if (_components.TryGetValue(key, out var comp))
            {
                foreach (var c in comp)
                {
                    var dev = build.UtilityGrid.GetCell(c);
                    if (!dev.hasDevice || string.IsNullOrEmpty(dev.deviceItemId)) continue;

                    var item = build.FindBuildItemById(dev.deviceItemId);
                    if (item == null) continue;

                    if (item.capacity > 0)
                    {
                        cap += item.capacity;
                        stored += _tankWater.TryGetValue(c, out var w) ? w : 0f;
                    }
                }
            }

            stats.hasPump = hasPump;
            stats.deliveredBudget = budget;
            stats.deliveredSoFar = soFar;
            stats.stored = stored;
            stats.storedCapacity = cap;
            return true;
        }
        
        /// <summary>
        /// Budgets and deliveries are summed over all components. Capacity and stored water cover
        /// every placed tank in the grid, including tanks outside any water-supply component.
        /// </summary>
        public GlobalWaterSummary GetGlobalSummary()
        {
            var s = new GlobalWaterSummary();

            // Budget & delivered
            foreach (var v in _deliveredBudget.Values) s.deliveredBudget += v;
            foreach (var v in _deliveredSoFar.Values)  s.deliveredSoFar  += v;

            // Capacity (считаем по всем поставленным устройствам с capacity>0)
            if (build != null && build.UtilityGrid != null)
            {
                foreach (var c in build.UtilityGrid.AllCellsInBounds())
                {
                    var cell = build.UtilityGrid.GetCell(c);
                    if (!cell.hasDevice || string.IsNullOrEmpty(cell.deviceItemId)) continue;

                    var item = build.FindBuildItemById(cell.deviceItemId);
                    if (item == null) continue;

                    if (item.capacity > 0f)
                    {
                        s.storedCapacity += item.capacity;
                        // Stored: only the water in tanks that still stand
                        if (_tankWater.TryGetValue(c, out var w)) s.stored += Mathf.Max(0f, w);
                    }
                }
            }

            return s;
        }

        // --- Save/Load ---
        
        public void CaptureSaveState(SaveGameData data)
        {
            // A null save object is a no-op; CopyMap also skips any target list that is null.
            if (data == null) return;

            CopyMap(_tankWater, data.waterTank);
            CopyMap(_deliveredBudget, data.waterDeliveredBudget);
            CopyMap(_deliveredSoFar, data.waterDeliveredSoFar);

            data.waterHasPump.Clear();
            foreach (var kv in _hasPump)
                data.waterHasPump.Add(new SavedBoolCell { cell = kv.Key, value = kv.Value });
        }

        public void ApplySaveState(SaveGameData data)
        {
            if (data == null) return;

            // Each map is cleared before loading, so it holds exactly the saved entries.
            LoadMap(data.waterTank, _tankWater);
            LoadMap(data.waterDeliveredBudget, _deliveredBudget);
            LoadMap(data.waterDeliveredSoFar, _deliveredSoFar);

            _hasPump.Clear();
            if (data.waterHasPump != null)
                for (int i = 0; i < data.waterHasPump.Count; i++)
                    _hasPump[data.waterHasPump[i].cell] = data.waterHasPump[i].value;

            // компоненты пересобираем сразу
            RebuildComponents();
        }

        /// <summary>
        /// Clears the target list and then appends one entry per map pair.
        /// </summary>
        internal static void CopyMap(Dictionary<Vector3Int, float> src, List<SavedScalarCell> dst)
        {
            if (dst == null) return;
            dst.Clear();
            foreach (var kv in src)
                dst.Add(new SavedScalarCell { cell = kv.Key, value = kv.Value });
        }

        /// <summary>
        /// Clears the map even when the source is null, so a missing list loads as empty; on
        /// duplicate cells the last entry wins.
        /// </summary>
        internal static void LoadMap(List<SavedScalarCell> src, Dictionary<Vector3Int, float> dst)
        {
            dst.Clear();
            if (src == null) return;
            for (int i = 0; i < src.Count; i++) dst[src[i].cell] = src[i].value;
        }
    }
}
