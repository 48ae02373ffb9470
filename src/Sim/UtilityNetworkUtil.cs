/*
 * Decides which grid cells belong to a power, supply-water or waste-water network and groups
 * adjacent linked cells into connected components. IsNode accepts a cell if it holds that kind's
 * conduit or a device whose item has any port of that kind. AreConnected then checks one adjacent
 * pair, requiring a rotated device port to face the neighbour wherever a device stands in place of
 * a conduit. CollectComponent runs a breadth-first flood fill using both checks. The caller owns
 * the visited set and can share it across calls so that a cell already gathered is not collected
 * again.
 */
using System.Collections.Generic;
using UnityEngine;

using Brarinix.Grid;
using Brarinix.Build;

namespace Brarinix.Sim
{
    /// <summary>
    /// Shared helpers for UtilityGrid traversal and port/conduit matching.
    /// Power uses powerPorts; Water uses waterPorts. Cells can contain conduit, device, or both.
    /// Connectivity is allowed if a conduit flows onward, or if a device port faces the neighbor.
    /// </summary>
    public static class UtilityNetworkUtil
    {
        /// <summary>
        /// Picks both the conduit flag and the item port mask; WaterSupply reads waterPorts while
        /// WaterWaste reads wastePorts.
        /// </summary>
        public enum NetKind { Power, WaterSupply, WaterWaste }

        public static bool HasConduit(UtilityCell uc, NetKind k)
        {
            switch (k)
            {
                case NetKind.Power: return uc.hasWire;
                case NetKind.WaterSupply: return uc.hasSupplyPipe;
                case NetKind.WaterWaste: return uc.hasWastePipe;
                default: return false;
            }
        }

        /// Return the item's port mask for this network kind. Rotation applied elsewhere.
        public static DirMask4 GetDevicePorts(BuildItemSO item, NetKind k)
        {
            if (item == null) return DirMask4.None;
            switch (k)
            {
                case NetKind.Power: return item.powerPorts;
                case NetKind.WaterSupply: return item.waterPorts;
                case NetKind.WaterWaste: return item.wastePorts;
                default: return DirMask4.None;
            }
        }

        /// Clockwise rotation for N/E/S/W masks (0,90,180,270).
        public static DirMask4 RotateMask(DirMask4 m, int rotationDegrees)
        {
            // Normalises negative angles, so -90 becomes 270 and gives three quarter turns; any
            // angle that is not a multiple of 90, such as 45, falls through to zero turns and
            // leaves the mask unrotated.
            int steps = ((rotationDegrees % 360) + 360) % 360;
            int quarter = steps == 0 ? 0 : steps == 90 ? 1 : steps == 180 ? 2 : steps == 270 ? 3 : 0;

            DirMask4 r = m;
            for (int i = 0; i < quarter; i++)
            {
                DirMask4 rotated = DirMask4.None;
                // Each pass shifts every set bit one quarter clockwise, so N|E rotated by 180
                // passes through E|S and ends as S|W.
                if ((r & DirMask4.N) != 0) rotated |= DirMask4.E;
                if ((r & DirMask4.E) != 0) rotated |= DirMask4.S;
                if ((r & DirMask4.S) != 0) rotated |= DirMask4.W;
                if ((r & DirMask4.W) != 0) rotated |= DirMask4.N;
                r = rotated;
            }
            return r;
        }

        /// Convert a delta (next - prev) into a 4-dir mask.
        public static DirMask4 DirToMask(Vector3Int delta)
        {
            // Only unit steps along x or y map to a direction, with +y as north; zero, diagonal or
            // longer deltas give None.
            if (delta.x == 0 && delta.y == 1) return DirMask4.N;
            if (delta.x == 1 && delta.y == 0) return DirMask4.E;
            if (delta.x == 0 && delta.y == -1) return DirMask4.S;
            if (delta.x == -1 && delta.y == 0) return DirMask4.W;
            return DirMask4.None;
        }

        /// <summary>
        /// Only single-bit masks have an opposite; a combined mask such as N|E returns None.
        /// </summary>
        public static DirMask4 Opposite(DirMask4 d)
        {
            switch (d)
            {
                case DirMask4.N: return DirMask4.S;
                case DirMask4.E: return DirMask4.W;
                case DirMask4.S: return DirMask4.N;
                case DirMask4.W: return DirMask4.E;
                default: return DirMask4.None;
            }
        }

        /// Is this cell a traversable node for the given network (conduit or matching device)?
        public static bool IsNode(UtilityGridData ug, BuildController build, Vector3Int c, NetKind k)
        {
            if (ug == null || !ug.IsInsideBounds(c)) return false;

            var uc = ug.GetCell(c);
            if (HasConduit(uc, k)) return true;

            // A device counts as a node if it has any port for this kind, whichever way it faces;
            // facing is checked only in AreConnected.
            if (uc.hasDevice && !string.IsNullOrEmpty(uc.deviceItemId))
            {
                // With no controller or an unknown id the item is null, so the port mask is None
                // and the cell is not a node.
                var item = build ? build.FindBuildItemById(uc.deviceItemId) : null;
                var ports = GetDevicePorts(item, k);
                return ports != DirMask4.None;
            }
            return false;
        }

        public static bool AreConnected(UtilityGridData ug, BuildController build, Vector3Int a, Vector3Int b, NetKind k)
        {
            if (ug == null) return false;
            if (!ug.IsInsideBounds(a) || !ug.IsInsideBounds(b)) return false;

            // For a=(2,3) and b=(2,4) the delta is (0,1), so a needs a north port and b needs a
            // south port; non-adjacent pairs stop here.
            DirMask4 needForA = DirToMask(b - a); // direction toward b
            if (needForA == DirMask4.None) return false;
            DirMask4 needForB = Opposite(needForA); // direction toward a

            var ca = ug.GetCell(a);
            var cb = ug.GetCell(b);

            // Conduits have no direction, so a conduit cell links to an adjacent cell on any side.
            bool ca_cond = HasConduit(ca, k);
            bool cb_cond = HasConduit(cb, k);

            // conduit-conduit
            if (ca_cond && cb_cond) return true;

            // conduit -> device: device must expose needForB (neighbor facing it)
            if (ca_cond && !cb_cond) return HasPortOnSide(b, cb, false, needForB);

            // device -> conduit: device must expose needForA
            if (!ca_cond && cb_cond) return HasPortOnSide(a, ca, false, needForA);

            // device -> device: both ports must face each other
            if (!ca_cond && !cb_cond)
            {
                // Two devices link only when each one's rotated ports include the side facing the
                // other.
                bool d1 = HasPortOnSide(a, ca, false, needForA);
                bool d2 = HasPortOnSide(b, cb, false, needForB);
                return d1 && d2;
            }

            return false;

            // Reads k from the enclosing call and rotates the item's ports by the cell's rotation
            // first; an east port at rotation 90 becomes south and faces the cell below.
            bool HasPortOnSide(Vector3Int cell, UtilityCell x, bool isConduit, DirMask4 side)
            {
                if (isConduit) return true;
                if (!x.hasDevice || string.IsNullOrEmpty(x.deviceItemId)) return false;

                var item = build ? build.FindBuildItemById(x.deviceItemId) : null;
                var ports = GetDevicePorts(item, k);
                if (ports == DirMask4.None) return false;
                return (RotateMask(ports, x.rotation) & side) != 0;
            }
        }

        /// <summary>
        /// Yields N, E, S, W without a bounds check; CollectComponent filters out-of-bounds cells.
        /// </summary>
        public static IEnumerable<Vector3Int> CardinalNeighbours(Vector3Int c)
        {
            yield return c + new Vector3Int(0, 1, 0);
            yield return c + new Vector3Int(1, 0, 0);
            yield return c + new Vector3Int(0, -1, 0);
            yield return c + new Vector3Int(-1, 0, 0);
        }

        public static void CollectComponent(
            UtilityGridData ug,
            BuildController build,
            Vector3Int start,
            NetKind k,
            HashSet<Vector3Int> visited,
            List<Vector3Int> outCells)
        {
            outCells.Clear();
            var q = new Queue<Vector3Int>();
            // The start cell is added without an IsNode check, so callers must check it first; it
            // is always outCells[0].
            q.Enqueue(start);
            visited.Add(start);

            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                outCells.Add(cur);

                foreach (var n in CardinalNeighbours(cur))
                {
                    if (!ug.IsInsideBounds(n)) continue;
                    if (visited.Contains(n)) continue;
                    // The cheaper node test runs before the directional connection test.
                    if (!IsNode(ug, build, n, k)) continue;
                    if (!AreConnected(ug, build, cur, n, k)) continue;

                    // Marking at enqueue time keeps a cell from being queued twice when two
                    // neighbours reach it.
                    visited.Add(n);
                    q.Enqueue(n);
                }
            }
        }
    }
}
