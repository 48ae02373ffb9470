/*
 * Spreads oxygen between rooms that the adjacency graph links, moving an amount set by the
 * per-tile concentration gap, the rate and the smaller room's volume. Every pair's transfer is
 * summed into a delta map first and applied afterwards, so the result does not depend on the order
 * in which pairs are visited.
 */
using System.Collections.Generic;
using Brarinix.Grid;

namespace Brarinix.Sim
{
    public static class OxygenEqualiser
    {
        /// <summary>
        /// Diffuses oxygen between adjacent rooms based on concentration difference.
        /// </summary>
        public static void Diffuse(
            Dictionary<int, RoomData> rooms,
            Dictionary<int, HashSet<int>> graph,
            float diffusionRate)
        {
            // snapshot deltas
            var delta = new Dictionary<int, float>();
            foreach (var id in rooms.Keys) delta[id] = 0f;

            foreach (var kv in graph)
            {
                int aId = kv.Key;
                foreach (int bId in kv.Value)
                {
                    // Only pairs with aId below bId are handled, so a link stored under both rooms
                    // is counted once and self-links are ignored.
                    if (aId >= bId) continue; // process each pair once

                    var A = rooms[aId];
                    var B = rooms[bId];

                    float aPer = A.OxygenPerTile;
                    float bPer = B.OxygenPerTile;

                    float diff = (aPer - bPer);
                    if (diff == 0f) continue;

                    // Volumetric scale: exchange more between bigger volumes
                    int volScale = (A.Volume < B.Volume) ? A.Volume : B.Volume;

                    // Example: per-tile gap 0.5, rate 0.15, smaller volume 10 gives a transfer of
                    // 0.75 from A to B; a negative gap makes the transfer run from B to A.
                    float transfer = diff * diffusionRate * volScale;

                    // transfer from A to B
                    delta[aId] -= transfer;
                    delta[bId] += transfer;
                }
            }

            foreach (var id in rooms.Keys)
            {
                rooms[id].Oxygen += delta[id];
                // Only the lower bound is enforced here, so diffusion can leave a room above any
                // upper cap set by the caller.
                if (rooms[id].Oxygen < 0f) rooms[id].Oxygen = 0f;
            }
        }
    }
}
