/*
 * Stores utility data sparsely for a rectangular area of cells, keeping entries only for cells
 * that have some utility. SetCell drops writes outside the bounds and deletes cells whose value
 * has no utility left. Each convenience setter reads the current value with GetCell, changes it,
 * and stores it back through SetCell, so both of those rules apply to every edit.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.Grid
{
    public partial class UtilityGridData
    {
        /// <summary>
        /// Holds only cells that carry a utility; every other cell reads back as default.
        /// </summary>
        private readonly Dictionary<Vector3Int, UtilityCell> _cells = new Dictionary<Vector3Int, UtilityCell>();
        private readonly Vector2Int _size;
        private readonly Vector3Int _origin;

        public Vector2Int Size => _size;
        public Vector3Int Origin => _origin;

        public UtilityGridData(Vector2Int size, Vector3Int origin)
        {
            _size = size;
            _origin = origin;
        }

        public bool TryGetCell(Vector3Int c, out UtilityCell cell) => _cells.TryGetValue(c, out cell);

        public UtilityCell GetCell(Vector3Int c)
        {
            if (_cells.TryGetValue(c, out var cell)) return cell;
            return default;
        }

        public void SetCell(Vector3Int c, UtilityCell v)
        {
            if (!IsInsideBounds(c)) return;
            // Removing empty values keeps AllOccupiedCells limited to cells that actually have
            // something.
            if (!v.AnyUtility) { _cells.Remove(c); return; }
            _cells[c] = v;
        }

        /// <summary>
        /// Unlike SetCell, this does not check the bounds.
        /// </summary>
        public void ClearCell(Vector3Int c) => _cells.Remove(c);
        public void ClearAll() => _cells.Clear();

        /// <summary>
        /// Cells run from the origin across the size, always at z = 0, ignoring origin.z. A size of
        /// (3,2) at origin (−1,4) yields x −1..1 and y 4..5, which is 6 cells.
        /// </summary>
        public IEnumerable<Vector3Int> AllCellsInBounds()
        {
            for (int x = 0; x < _size.x; x++)
            for (int y = 0; y < _size.y; y++)
                yield return new Vector3Int(_origin.x + x, _origin.y + y, 0);
        }

        /// <summary>
        /// Yields straight from the live dictionary, so callers see only stored cells and no copy
        /// is made.
        /// </summary>
        public IEnumerable<KeyValuePair<Vector3Int, UtilityCell>> AllOccupiedCells()
        {
            foreach (var kv in _cells) yield return kv;
        }

        // Convenience setters
        public void SetSupplyPipe(Vector3Int c, string itemId)
        {
            var u = GetCell(c);
            u.SetSupplyPipe(itemId);
            SetCell(c, u);
        }

        public void SetWastePipe(Vector3Int c, string itemId)
        {
            var u = GetCell(c);
            u.SetWastePipe(itemId);
            SetCell(c, u);
        }

        public void SetWire(Vector3Int c, string itemId)
        {
            var u = GetCell(c);
            u.SetWire(itemId);
            SetCell(c, u);
        }

        public void SetDevice(Vector3Int c, string itemId, int rotDegrees = 0)
        {
            var u = GetCell(c);
            u.SetDevice(itemId, rotDegrees);
            SetCell(c, u);
        }

        public void ClearDevice(Vector3Int c)
        {
            var u = GetCell(c);
            u.ClearDevice();
            SetCell(c, u);
        }

        public void ClearConduits(Vector3Int c)
        {
            var u = GetCell(c);
            u.ClearConduits();
            SetCell(c, u);
        }
    }
}
