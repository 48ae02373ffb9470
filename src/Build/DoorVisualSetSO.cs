/*
 * Returns a door tile chosen by two flags, horizontal or vertical orientation and open or closed
 * state.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.Build
{
    [CreateAssetMenu(menuName = "Brarinix/Build/Door Visual Set", fileName = "DoorVisualSet_")]
    public class DoorVisualSetSO : ScriptableObject
    {
        [Header("Closed")]
        public TileBase closedVertical;   // blocks vertical corridor
        public TileBase closedHorizontal; // blocks horizontal corridor

        [Header("Open (optional)")]
        public TileBase openVertical;
        public TileBase openHorizontal;

        public TileBase GetTile(bool isHorizontal, bool isOpen)
        {
            // The open tiles are optional, so this returns null for an open door when no open tile
            // is assigned.
            if (isOpen)
                return isHorizontal ? openHorizontal : openVertical;

            return isHorizontal ? closedHorizontal : closedVertical;
        }
    }
}
