/*
 * Groups one tile asset for each basic building type, plus a blueprint tile, into a single asset
 * that can be assigned in the Inspector.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Tiles/Tile Set")]
    public class TileSetSO : ScriptableObject
    {
        public TileBase ScaffoldTile;
        public TileBase FloorTile;
        public TileBase WallTile;
        public TileBase DoorTile;
        public TileBase HydroTile;
        public TileBase EngineTile;
        public TileBase CommandTile;
        public TileBase BlueprintTile;
    }
}
