/*
 * Gives the utility grid the same half-open origin-plus-size bounds test that GridData uses.
 */
using UnityEngine;

namespace Brarinix.Grid
{
    public partial class UtilityGridData
    {
        public bool IsInsideBounds(Vector3Int c) =>
            c.x >= _origin.x && c.y >= _origin.y && c.x < _origin.x + _size.x && c.y < _origin.y + _size.y;
    }
}
