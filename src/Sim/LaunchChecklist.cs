/*
 * Static checks over every in-bounds grid cell that gate a manual launch. CanLaunch tests hull
 * sealing, then Command, Engine and Hydroponics objects, and returns the first failure's message
 * or a ready message.
 */
using Brarinix.Grid;
using UnityEngine;

namespace Brarinix.Sim
{
    public static class LaunchChecklist
    {
        /// <summary>
        /// Stops at the first matching cell; returns false when no cell holds the object.
        /// </summary>
        public static bool HasObject(GridData grid, ObjectType obj)
        {
            foreach (var cell in grid.AllCellsInBounds())
            {
                if (grid.GetCell(cell).Object == obj) return true;
            }
            return false;
        }

        public static int CountObject(GridData grid, ObjectType obj)
        {
            int n = 0;
            foreach (var cell in grid.AllCellsInBounds())
            {
                if (grid.GetCell(cell).Object == obj) n++;
            }
            return n;
        }

        /// <summary>
        /// The order of the checks decides which single reason is reported when several fail.
        /// </summary>
        public static (bool ok, string reason) CanLaunch(GridData grid)
        {
            if (!ShipEnclosureChecker.IsFullyEnclosed(grid))
                return (false, "Hull is not sealed.");

            if (!HasObject(grid, ObjectType.Command))
                return (false, "Missing Command Core.");

            if (!HasObject(grid, ObjectType.Engine))
                return (false, "Missing Engine.");

            if (CountObject(grid, ObjectType.Hydroponics) < 1)
                return (false, "Need at least 1 Hydroponics for life support.");

            return (true, "Ready to launch.");
        }
    }
}
