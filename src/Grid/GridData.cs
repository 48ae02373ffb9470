/*
 * Stores the ship grid as a flat row-major array offset by an origin, and maps world cells to
 * slots by subtracting that origin. Reads outside the bounds return a fresh empty cell and writes
 * outside are dropped, so callers can probe neighbors without checking bounds first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.Grid
{
    /// <summary>The ship grid: one CellData per cell inside the bounds.</summary>
    public class GridData
    {
        private readonly CellData[] _cells;
        private readonly Vector2Int _size;
        private readonly Vector3Int _origin;

        public Vector2Int Size => _size;
        public Vector3Int Origin => _origin;

        public GridData(Vector2Int size, Vector3Int origin)
        {
            _size = size;
            _origin = origin;
            _cells = new CellData[size.x * size.y];
            for (int i = 0; i < _cells.Length; i++) _cells[i] = CellData.CreateEmpty();
        }

        public bool IsInsideBounds(Vector3Int c) =>
            c.x >= _origin.x && c.y >= _origin.y && c.x < _origin.x + _size.x && c.y < _origin.y + _size.y;

        /// <summary>
        /// Row-major: with origin (-2,-1) and width 10, cell (1,3) maps to (3+1)*10 + (1+2) = 43.
        /// </summary>
        private int Index(Vector3Int c) => (c.y - _origin.y) * _size.x + (c.x - _origin.x);

        public CellData GetCell(Vector3Int c) => IsInsideBounds(c) ? _cells[Index(c)] : CellData.CreateEmpty();

        public void OverwriteCellData(Vector3Int c, CellData data)
        {
            if (IsInsideBounds(c)) _cells[Index(c)] = data;
        }

        /// <summary>
        /// Walks column by column, with x in the outer loop, and always sets z to 0.
        /// </summary>
        public IEnumerable<Vector3Int> AllCellsInBounds()
        {
            for (int x = 0; x < _size.x; x++)
            for (int y = 0; y < _size.y; y++)
                yield return new Vector3Int(_origin.x + x, _origin.y + y, 0);
        }
    }
}
