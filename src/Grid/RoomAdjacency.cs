/*
 * Builds an undirected room graph from the grid. Each open door links every distinct known room
 * among its four neighbors, so the result maps a room id to the set of rooms it touches. A room
 * with no open door to another room gets no entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.Grid
{
    public static class RoomAdjacency
    {
        /// <summary>Rooms on the sides of an open (not sealed) door are adjacent.</summary>
        public static Dictionary<int, HashSet<int>> BuildAdjacency(GridData grid, Dictionary<int, RoomData> rooms)
        {
            var graph = new Dictionary<int, HashSet<int>>();
            var around = new List<int>(4);
            foreach (var cell in grid.AllCellsInBounds())
            {
                var cd = grid.GetCell(cell);
                if (cd.Object != ObjectType.Door || cd.DoorSealed) continue;

                around.Clear();
                foreach (var n in new[] { cell + Vector3Int.up, cell + Vector3Int.right, cell + Vector3Int.down, cell + Vector3Int.left })
                {
                    int id = grid.GetCell(n).RoomId;
                    // Negative ids (no room) and ids missing from rooms are skipped, and the
                    // Contains check stops one door from listing the same room twice.
                    if (id >= 0 && rooms.ContainsKey(id) && !around.Contains(id)) around.Add(id);
                }

                foreach (int a in around)
                foreach (int b in around)
                {
                    if (a == b) continue;
                    if (!graph.TryGetValue(a, out var set)) graph[a] = set = new HashSet<int>();
                    set.Add(b);
                }
            }
            return graph;
        }
    }
}
