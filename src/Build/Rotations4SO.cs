/*
 * Maps each quarter-turn rotation to its own tile asset; any value outside the four named
 * rotations returns the unrotated tile.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Build/Visuals/Rotations4")]
    public class Rotations4SO : ScriptableObject
    {
        public TileBase r0;
        public TileBase r90;
        public TileBase r180;
        public TileBase r270;

        public TileBase Get(Rotation4 r) => r switch
        {
            Rotation4.R0 => r0,
            Rotation4.R90 => r90,
            Rotation4.R180 => r180,
            Rotation4.R270 => r270,
            _ => r0
        };
    }
}
