/*
 * Tracks power per connected wire component, with each component keyed by the first cell collected
 * for it. TickDay rebuilds the components, copies and clears every per-cell and per-component map,
 * then refills them component by component. Between ticks, TryConsumePowerNear spends from the
 * produced pool and the discharge budget. Lookups by cell find a component by scanning a square
 * around the cell. The maps round-trip through save data, and components are rebuilt on load
 * because they are not saved.
 */
using System.Collections.Generic;
using UnityEngine;
using Brarinix.Build;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Save;

namespace Brarinix.Sim
{
    /// <summary>
    /// Power on wire components. Each day generators burn fuel from their own store (topped up from Fuel stacks)
    /// into the component's produced pool, and the previous day's unused production charges the batteries,
    /// whose charge is the day's discharge budget. Consumers draw from the pool first, then from the batteries.
    /// </summary>
    public class PowerSystem : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private BuildController build;
        [SerializeField] private ResourceWorld resourceWorld;

        /// <summary>
        /// Per-cell state carried across days; fuel is kept only for generators whose fuelCapacity
        /// is above 0.
        /// </summary>
        private readonly Dictionary<Vector3Int, float> _batteryCharge = new();    // key = battery cell
        private readonly Dictionary<Vector3Int, float> _deviceFuel = new();       // key = generator cell
        /// <summary>
        /// The pool and budget shrink as power is spent during the day. The Initial maps keep the
        /// day's starting values so stats can report both.
        /// </summary>
        private readonly Dictionary<Vector3Int, float> _producedPool = new();     // per component key
        private readonly Dictionary<Vector3Int, float> _producedInitial = new();  // per component key
        private readonly Dictionary<Vector3Int, float> _dischargeBudget = new();  // per component key
        private readonly Dictionary<Vector3Int, float> _dischargeInitial = new(); // per component key

        /// <summary>
        /// Maps a component key to its cells; the key is the first cell in _tmpComp after the
        /// collect.
        /// </summary>
        private readonly Dictionary<Vector3Int, List<Vector3Int>> _components = new();
        /// <summary>
        /// Both are reused across rebuilds. _visited is cleared once per rebuild and checked for
        /// each seed, so seeds already collected are skipped.
        /// </summary>
        private readonly HashSet<Vector3Int> _visited = new();
        private readonly List<Vector3Int> _tmpComp = new();

        public struct GlobalPowerSummary
        {
            public float producedRemaining;
            public float dischargeRemaining;
        }

        public struct PowerStats
        {
            public int componentCells;
            public float producedRemaining;
            public float producedInitial;
            public float dischargeRemaining;
            public float dischargeInitial;
            public float stored;
            public float storedCapacity;
        }

        public void TickDay()
        {
            if (build == null || build.UtilityGrid == null) return;

            RebuildComponents();

            // Copies are taken before clearing: yesterday's leftover pool charges the batteries,
            // and charge and fuel carry over per cell. A cell no longer in any component loses its
            // state, because only cells visited below are written back.
            var leftover = new Dictionary<Vector3Int, float>(_producedPool);
            var charge = new Dictionary<Vector3Int, float>(_batteryCharge);
            var fuel = new Dictionary<Vector3Int, float>(_deviceFuel);
            _producedPool.Clear();
            _producedInitial.Clear();
            _dischargeBudget.Clear();
            _dischargeInitial.Clear();
            _batteryCharge.Clear();
            _deviceFuel.Clear();

            foreach (var kv in _components)
            {
                var key = kv.Key;
                var comp = kv.Value;

                // spare adds the leftover of every old component key that is now a cell of this
                // component. If two old networks merge, both leftovers count.
                float spare = 0f;
                foreach (var c in comp)
                    if (leftover.TryGetValue(c, out var p)) spare += p;

                float produced = 0f;
                float stored = 0f;

                foreach (var c in comp)
                {
                    var item = DeviceAt(c);
                    if (item == null) continue;

                    // BATTERY: charged by yesterday's unused production
                    if (IsBattery(item))
                    {
                        // Charge is clamped to the current capacity, then topped up from spare.
                        // For example, capacity 10, charge 4 and spare 9 add 6 and leave 3 for the
                        // next battery.
                        float cur = Mathf.Clamp(charge.TryGetValue(c, out var ch) ? ch : 0f, 0f, item.capacity);
                        float add = Mathf.Min(item.capacity - cur, spare);
                        spare -= add;
                        _batteryCharge[c] = cur + add;
                        // stored counts the full charge, not only today's addition, so the day's
                        // discharge budget equals the total battery charge.
                        stored += cur + add;
                    }

                    // GENERATOR: top up its fuel store, then burn the day's fuel
                    if (item.powerGenPerDay > 0f)
                    {
                        float f = fuel.TryGetValue(c, out var fv) ? fv : 0f;
                        // Requests whole units to refill the tank: capacity 5 with 1.6 held asks
                        // for floor(3.4) = 3 fuel. A generator with no tank asks for 0.
                        f += resourceWorld.TakeFromWorld(ResourceType.Fuel, Mathf.FloorToInt(item.fuelCapacity - f));

                        // Output scales with the fuel actually burned: burning 1.5 of a needed 2
                        // gives share 0.75. A generator with no fuel use runs at full output.
                        float share = 1f;
                        if (item.fuelUsePerDay > 0f)
                        {
                            float burn = Mathf.Min(f, item.fuelUsePerDay);
                            f -= burn;
                            share = burn / item.fuelUsePerDay;
                        }

                        // Only generators with a tank keep a fuel entry.
                        if (item.fuelCapacity > 0f) _deviceFuel[c] = f;
                        produced += item.powerGenPerDay * share;
                    }
                }

                // Both per-component pairs are written for every component, even one with no
                // generator or battery.
                _producedPool[key] = _producedInitial[key] = produced;
                _dischargeBudget[key] = _dischargeInitial[key] = stored;
            }
        }

        // --- public API ---

        public bool HasPowerNear(Vector3Int cell, int radius) =>
            TryFindComponentKeyNear(cell, radius, out var key) && Available(key) > 0.01f;

        public bool TryConsumePowerNear(Vector3Int cell, float amount, int radius)
        {
            // A request of zero or less succeeds without changing any state.
            if (amount <= 0f) return true;

            if (!TryFindComponentKeyNear(cell, radius, out var key)) return false;
            // All or nothing: if the pool plus the budget cannot cover the amount, nothing is
            // spent.
            if (Available(key) < amount) return false;

            // Production is spent first: with pool 3 and amount 5, 3 comes from the pool and 2
            // from the budget.
            float fromPool = Mathf.Min(_producedPool[key], amount);
            _producedPool[key] -= fromPool;

            float need = amount - fromPool;
            if (need <= 0f) return true;
            // The budget is charged in full up front, then batteries are drained in component
            // order until the remainder is met.
            _dischargeBudget[key] -= need;

            foreach (var c in _components[key])
            {
                if (need <= 0f) break;
                if (!_batteryCharge.TryGetValue(c, out var ch) || ch <= 0f) continue;

                float take = Mathf.Min(ch, need);
                _batteryCharge[c] = ch - take;
                need -= take;
            }

            return true;
        }

        public bool TryGetPowerStatsNear(Vector3Int cell, int radius, out PowerStats stats)
        {
            // Battery totals are summed live from per-cell charge. The produced and discharge
            // figures come from the per-component maps and default to 0.
            stats = default;

            if (!TryFindComponentKeyNear(cell, radius, out var key))
                return false;

            var comp = _components[key];
            foreach (var c in comp)
            {
                var item = DeviceAt(c);
                if (item == null || !IsBattery(item)) continue;

                stats.storedCapacity += item.capacity;
                stats.stored += _batteryCharge.TryGetValue(c, out var ch) ? ch : 0f;
            }

            stats.componentCells = comp.Count;
            stats.producedRemaining = _producedPool.TryGetValue(key, out var p) ? p : 0f;
            stats.producedInitial = _producedInitial.TryGetValue(key, out var pi) ? pi : 0f;
            stats.dischargeRemaining = _dischargeBudget.TryGetValue(key, out var d) ? d : 0f;
            stats.dischargeInitial = _dischargeInitial.TryGetValue(key, out var di) ? di : 0f;
            return true;
        }

        public bool TryGetDeviceFuelStats(Vector3Int cell, out float fuel, out float fuelCapacity)
        {
            fuel = 0f;
            fuelCapacity = 0f;

            var item = DeviceAt(cell);
            // Only devices with a fuel tank report; the value is the stored fuel, or 0 if none is
            // recorded.
            if (item == null || item.fuelCapacity <= 0f) return false;

            fuel = _deviceFuel.TryGetValue(cell, out var f) ? f : 0f;
            fuelCapacity = item.fuelCapacity;
            return true;
        }

        public GlobalPowerSummary GetGlobalSummary()
        {
            var s = new GlobalPowerSummary();
            // Sums every component's remaining pool and budget; battery charge shows up only
            // through the budget.
            foreach (var v in _producedPool.Values) s.producedRemaining += v;
            foreach (var v in _dischargeBudget.Values) s.dischargeRemaining += v;
            return s;
        }

        // --- internals ---

        private static bool IsBattery(BuildItemSO item) => item.capacity > 0 && item.powerPorts != DirMask4.None;

        /// <summary>
        /// Resolves a cell's device through its item id; a cell without a device gives null.
        /// </summary>
        private BuildItemSO DeviceAt(Vector3Int c)
        {
            var u = build.UtilityGrid.GetCell(c);
            return u.hasDevice ? build.FindBuildItemById(u.deviceItemId) : null;
        }

        /// <summary>
        /// What a component can still deliver today; an unknown key counts as 0.
        /// </summary>
        private float Available(Vector3Int key)
        {
            float produced = _producedPool.TryGetValue(key, out var p) ? p : 0f;
            float discharge = _dischargeBudget.TryGetValue(key, out var d) ? d : 0f;
            return produced + discharge;
        }

        private void RebuildComponents()
        {
            _components.Clear();
            _visited.Clear();

            var g = build.UtilityGrid;

            foreach (var seed in g.AllCellsInBounds())
            {
                if (_visited.Contains(seed)) continue;
                // Only power nodes start a component, so a cell without power utilities never
                // becomes a key.
                if (!UtilityNetworkUtil.IsNode(g, build, seed, UtilityNetworkUtil.NetKind.Power)) continue;

                UtilityNetworkUtil.CollectComponent(g, build, seed, UtilityNetworkUtil.NetKind.Power, _visited, _tmpComp);
                // _tmpComp is copied because it is reused for the next seed, and its first cell
                // becomes the key.
                _components[_tmpComp[0]] = new List<Vector3Int>(_tmpComp);
            }
        }

        private bool TryFindComponentKeyNear(Vector3Int cell, int radius, out Vector3Int key)
        {
            key = default;
            if (_components.Count == 0) return false;

            // Scans rows from the bottom-left of the (2r+1) x (2r+1) square and checks every
            // component for each cell, so the first match in scan order wins. Radius 0 checks only
            // the cell itself.
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                var c = new Vector3Int(cell.x + dx, cell.y + dy, 0);

                foreach (var kv in _components)
                {
                    if (kv.Value.Contains(c))
                    {
                        key = kv.Key;
                        return true;
                    }
                }
            }

            return false;
        }

        // --- Save/Load ---

        public void CaptureSaveState(SaveGameData data)
        {
            if (data == null) return;

            // WaterSystem's CopyMap helper copies each map into its save field.
            WaterSystem.CopyMap(_batteryCharge, data.powerBatteryCharge);
            WaterSystem.CopyMap(_deviceFuel, data.powerDeviceFuel);
            WaterSystem.CopyMap(_producedPool, data.powerProducedPool);
            WaterSystem.CopyMap(_producedInitial, data.powerProducedInitial);
            WaterSystem.CopyMap(_dischargeBudget, data.powerDischargeBudget);
            WaterSystem.CopyMap(_dischargeInitial, data.powerDischargeInitial);
        }

        public void ApplySaveState(SaveGameData data)
        {
            if (data == null) return;

            WaterSystem.LoadMap(data.powerBatteryCharge, _batteryCharge);
            WaterSystem.LoadMap(data.powerDeviceFuel, _deviceFuel);
            WaterSystem.LoadMap(data.powerProducedPool, _producedPool);
            WaterSystem.LoadMap(data.powerProducedInitial, _producedInitial);
            WaterSystem.LoadMap(data.powerDischargeBudget, _dischargeBudget);
            WaterSystem.LoadMap(data.powerDischargeInitial, _dischargeInitial);

            // Components are not saved, so they are rebuilt from the utility grid. The loaded maps
            // keep their saved keys.
            RebuildComponents();
        }
    }
}
