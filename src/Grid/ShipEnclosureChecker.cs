/*
 * Decides with a breadth-first flood fill whether the ship's floor is sealed off from the outside.
 * Seeds are passable cells that are either outside (Empty or Scaffold) or on the grid border. The
 * fill spreads through passable neighbors and returns false as soon as it reaches a floor cell.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.Grid
{
    public static class ShipEnclosureChecker
    {
        /// <summary>
        /// True when there is floor and none of it can be reached from the outside (grid edge, Empty, Scaffold)
        /// through cells that are not walls or sealed doors.
        /// </summary>
        public static bool IsFullyEnclosed(GridData grid)
        {
            var reached = new HashSet<Vector3Int>();
            var queue = new Queue<Vector3Int>();
            bool anyFloor = false;

            foreach (var c in grid.AllCellsInBounds())
            {
                var cd = grid.GetCell(c);
                if (cd.Type == CellType.Floor) anyFloor = true;
                bool onEdge = c.x == grid.Origin.x || c.y == grid.Origin.y || c.x == grid.Origin.x + grid.Size.x - 1 || c.y == grid.Origin.y + grid.Size.y - 1;
                bool outside = cd.Type == CellType.Empty || cd.Type == CellType.Scaffold;
                // reached.Add also serves as the visited check, so each cell is queued at most
                // once.
                if ((outside || onEdge) && Passable(cd) && reached.Add(c)) queue.Enqueue(c);
            }
            // A grid with no floor counts as not enclosed, not as trivially sealed.
            if (!anyFloor) return false;

            while (queue.Count > 0)
            {
                var c = queue.Dequeue();
                // Reaching floor from outside means a leak; a passable floor cell on the border is
                // seeded directly and fails on its first dequeue.
                if (grid.GetCell(c).Type == CellType.Floor) return false;
                foreach (var n in new[] { c + Vector3Int.up, c + Vector3Int.right, c + Vector3Int.down, c + Vector3Int.left })
                    if (grid.IsInsideBounds(n) && Passable(grid.GetCell(n)) && reached.Add(n)) queue.Enqueue(n);
            }
            return true;
        }

        /// <summary>
        /// Walls and sealed doors block the fill; open doors and any other object let it through.
        /// </summary>
        private static bool Passable(CellData cd) => cd.Type != CellType.Wall && !(cd.Object == ObjectType.Door && cd.DoorSealed);
    }
}
