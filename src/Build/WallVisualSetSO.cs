/*
 * Picks a wall tile from a 16-slot array indexed by the 4-bit neighbour mask, and falls back to a
 * single tile when no slot matches.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Build/Wall Visual Set", fileName = "WallVisuals_")]
    public class WallVisualSetSO : ScriptableObject
    {
        [Tooltip("Index is mask: N=1, E=2, S=4, W=8")]
        public TileBase[] tilesByMask = new TileBase[16];

        public TileBase fallbackTile;

        public TileBase Get(int mask)
        {
            // A negative or too-large mask, a null or short array, or an empty slot all return
            // fallbackTile, for example mask 16 or a mask whose slot was never filled.
            if (tilesByMask != null && mask >= 0 && mask < tilesByMask.Length && tilesByMask[mask] != null)
                return tilesByMask[mask];

            return fallbackTile;
        }
    }
}
