/*
 * Chooses a conduit tile and rotation from a 4-bit connection mask. The number of connected sides
 * picks straight, corner, tee or cross, and the fill state picks the empty or full variant of that
 * shape.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Build/Conduit Visual Set", fileName = "ConduitVisuals_")]
    public class ConduitVisualSetSO : ScriptableObject
    {
        [Header("Empty")]
        public TileBase straightEmpty;
        public TileBase cornerEmpty;
        public TileBase teeEmpty;
        public TileBase crossEmpty;

        [Header("Full")]
        public TileBase straightFull;
        public TileBase cornerFull;
        public TileBase teeFull;
        public TileBase crossFull;

        // -------------------------
        // Public API
        // -------------------------
        public void GetVisual(int mask, bool isFull, out TileBase tile, out Rotation4 rot)
        {
            // Every branch below assigns both outputs; these defaults only hold until one does.
            tile = null;
            rot = Rotation4.R0;

            // Local helpers pick the empty or full variant
            TileBase Straight() => isFull ? straightFull : straightEmpty;
            TileBase Corner() => isFull ? cornerFull : cornerEmpty;
            TileBase Tee() => isFull ? teeFull : teeEmpty;
            TileBase Cross() => isFull ? crossFull : crossEmpty;

            bool n = (mask & 1) != 0;
            bool e = (mask & 2) != 0;
            bool s = (mask & 4) != 0;
            bool w = (mask & 8) != 0;

            // Only the low four bits are read, so higher bits in the mask are ignored.
            int count = (n ? 1 : 0) + (e ? 1 : 0) + (s ? 1 : 0) + (w ? 1 : 0);

            // 0 or 1 → straight
            if (count <= 1)
            {
                // A dead end points along its single connection, for example mask 2 (east only)
                // gives a straight at R90; mask 0 gives R0.
                tile = Straight();
                if (e || w) rot = Rotation4.R90;
                else rot = Rotation4.R0;
                return;
            }

            if (count == 2)
            {
                // Two sides opposite → straight
                if ((n && s) || (e && w))
                {
                    tile = Straight();
                    rot = (n && s) ? Rotation4.R0 : Rotation4.R90;
                    return;
                }

                // Otherwise corner
                tile = Corner();

                // Each corner's rotation follows its pair, for example mask 6 (east and south)
                // gives R0 and mask 3 (north and east) gives R90.
                if (s && e) rot = Rotation4.R0;
                else if (n && e) rot = Rotation4.R90;
                else if (n && w) rot = Rotation4.R180;
                else if (s && w) rot = Rotation4.R270;

                return;
            }

            if (count == 3)
            {
                // For example, mask 11 (north, east and west, with south missing) gives a tee at
                // R0.
                tile = Tee();

                // Which direction is MISSING?
                // We rotate the same base T-tile to match.

                if (!s) rot = Rotation4.R0;   // e,n,w
                else if (!e) rot = Rotation4.R90;  // n,s,w
                else if (!n) rot = Rotation4.R180;  // e,w,s
                else if (!w) rot = Rotation4.R270;  // n,e,s

                return;
            }

            // 4
            tile = Cross();
            // Mask 15 is the only case that reaches here and is never rotated.
            rot = Rotation4.R0;
        }
    }
}
