/*
 * Paints a translucent tint over every floor cell of the grid to show rooms or room oxygen.
 * Dedicated water, waste and power tilemaps are switched on only in their own modes. Initialise
 * stores the grid and room map that Redraw reads. SetMode records the mode, toggles the tilemaps
 * and the label visibility, and then calls Redraw; the Set* shortcuts wrap it for each mode. The
 * room oxygen label panel comes from the scene or is created from a prefab on first need, and
 * Update refreshes it on a timer while in Oxygen mode.
 */
using Brarinix.Grid;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.UI
{
    public class OverlayController : MonoBehaviour
    {
        [SerializeField] private Tilemap overlayTilemap;
        [SerializeField] private TileBase overlayTile; // any solid white tile

        [SerializeField] private Tilemap waterTilemap;
        [SerializeField] private Tilemap wasteTilemap;
        [SerializeField] private Tilemap powerTilemap;

        /// <summary>Scene or prefab instance of the room oxygen popup UI.</summary>
        [SerializeField] private RoomOxygenLabels roomOxygenLabels;
        /// <summary>
        /// Used only when no instance is assigned; EnsureRoomOxygenLabels clones it once and then
        /// keeps the clone in roomOxygenLabels.
        /// </summary>
        [SerializeField] private RoomOxygenLabels roomOxygenLabelsPrefab;
        [SerializeField] private Transform roomOxygenLabelsParent;
        /// <summary>
        /// Update refreshes no more often than every 0.1 seconds, even if this is set lower.
        /// </summary>
        [SerializeField] private float oxygenLabelRefreshSeconds = 0.5f;

        private GridData _grid;
        /// <summary>
        /// Keyed by room id and matched against each cell's RoomId in Oxygen mode.
        /// </summary>
        private Dictionary<int, RoomData> _rooms;
        private float _oxygenLabelTimer;

        public OverlayMode Mode { get; private set; }

        // simple per-room colors (not important, just for demo)
        private readonly Color[] _roomColors = new Color[]
        {
            new Color(0.85f,0.35f,0.35f,0.35f),
            new Color(0.35f,0.85f,0.35f,0.35f),
            new Color(0.35f,0.55f,0.95f,0.35f),
            new Color(0.9f,0.8f,0.3f,0.35f),
            new Color(0.75f,0.4f,0.85f,0.35f),
            new Color(0.3f,0.85f,0.85f,0.35f),
        };

        private void Awake()
        {
            // Hides the labels at start; a later Initialise shows them again only in Oxygen mode.
            var labels = EnsureRoomOxygenLabels();
            if (labels != null)
            {
                labels.SetVisible(false);
            }
        }

        /// <summary>
        /// Stores the references without redrawing; the tiles change only on the next SetMode or
        /// Redraw.
        /// </summary>
        public void Initialise(GridData grid, Dictionary<int, RoomData> rooms)
        {
            _grid = grid;
            _rooms = rooms;

            var labels = EnsureRoomOxygenLabels();
            if (labels != null)
            {
                labels.Initialise(grid, rooms);
                labels.SetVisible(Mode == OverlayMode.Oxygen);
            }
        }

        public void SetMode(OverlayMode mode)
        {
            // Set before Redraw runs, because Redraw reads Mode to choose colours.
            Mode = mode;
            if (waterTilemap != null)
            {
                waterTilemap.gameObject.SetActive(mode == OverlayMode.Water);
            }

            if (wasteTilemap != null)
            {
                wasteTilemap.gameObject.SetActive(mode == OverlayMode.Waste);
            }

            if (powerTilemap != null)
            {
                powerTilemap.gameObject.SetActive(mode == OverlayMode.Power);
            }

            var labels = EnsureRoomOxygenLabels();
            if (labels != null)
            {
                labels.SetVisible(mode == OverlayMode.Oxygen);
            }

            Redraw();
        }

        public void SetNone() => SetMode(OverlayMode.None);
        public void SetRooms() => SetMode(OverlayMode.Rooms);
        public void SetOxygen() => SetMode(OverlayMode.Oxygen);
        public void SetWaste() => SetMode(OverlayMode.Waste);

        public void SetWater() => SetMode(OverlayMode.Water);

        public void SetPower() => SetMode(OverlayMode.Power);

        public void Redraw()
        {
            // Without a grid, overlay tilemap or tile nothing is cleared or painted, although
            // SetMode has already switched the tilemaps and labels.
            if (_grid == null || overlayTilemap == null || overlayTile == null) return;

            // Each redraw starts from an empty tilemap, so cells that are no longer floor lose
            // their tint.
            overlayTilemap.ClearAllTiles();

            if (Mode == OverlayMode.None)
            {
                var labels = EnsureRoomOxygenLabels();
                if (labels != null)
                {
                    labels.SetVisible(false);
                }

                return;
            }

            foreach (var cell in _grid.AllCellsInBounds())
            {
                var c = _grid.GetCell(cell);
                if (c.Type != CellType.Floor) continue;

                overlayTilemap.SetTile(cell, overlayTile);
                // Clearing the flags lets SetColor take effect, since a tile with the LockColor
                // flag ignores it.
                overlayTilemap.SetTileFlags(cell, TileFlags.None);

                if (Mode == OverlayMode.Rooms)
                {
                    int rid = c.RoomId;
                    // Room ids cycle through the six colours; for example, room 7 uses 7 % 6 = 1,
                    // the second entry. A negative id gets faint white.
                    var col = (rid >= 0) ? _roomColors[rid % _roomColors.Length] : new Color(1, 1, 1, 0.2f);
                    overlayTilemap.SetColor(cell, col);
                }
                else if (Mode == OverlayMode.Oxygen)
                {
                    int rid = c.RoomId;
                    // Cells with no room, or whose id is missing from the map, get faint white
                    // instead of an oxygen colour.
                    if (rid < 0 || _rooms == null || !_rooms.TryGetValue(rid, out var room))
                    {
                        overlayTilemap.SetColor(cell, new Color(1f, 1f, 1f, 0.15f));
                        continue;
                    }

                    // Green -> good, red -> bad (no supply).
                    float health = room.OxygenPerTile;
                    // NaN or infinite values are drawn fully red instead of being passed to Lerp.
                    if (float.IsNaN(health) || float.IsInfinity(health))
                    {
                        health = 0f;
                    }

                    // Clamping makes 0 or less pure red and 1 or more pure green; for example, 0.5
                    // gives (0.65, 0.65, 0.3, 0.35).
                    health = Mathf.Clamp01(health);
                    var color = Color.Lerp(new Color(1f, 0.3f, 0.3f, 0.35f),
                        new Color(0.3f, 1f, 0.3f, 0.35f),
                        health);
                    overlayTilemap.SetColor(cell, color);
                }
                else if (Mode == OverlayMode.Water || Mode == OverlayMode.Waste || Mode == OverlayMode.Power)
                {
                    // Use dedicated tilemaps for these overlays; hide the generic overlay.
                    var empty = new Color(1f, 1f, 1f, 0f);
                    // Tiles are still placed but fully transparent, so these modes show only their
                    // own tilemap.
                    overlayTilemap.SetColor(cell, empty);
                }
            }

            var roomLabels = EnsureRoomOxygenLabels();
            if (roomLabels != null)
            {
                if (Mode == OverlayMode.Oxygen)
                {
                    // Reinitialised on each Oxygen redraw, so the labels pick up the current grid
                    // and room map.
                    roomLabels.Initialise(_grid, _rooms);
                    roomLabels.RefreshAll();
                }
                else
                {
                    roomLabels.SetVisible(false);
                }
            }
        }

        private void Update()
        {
            if (Mode != OverlayMode.Oxygen)
            {
                return;
            }

            var labels = EnsureRoomOxygenLabels();
            if (labels == null)
            {
                return;
            }

            _oxygenLabelTimer += Time.deltaTime;
            // The timer adds Time.deltaTime and resets after each refresh; a setting of 0.05 still
            // waits 0.1 seconds.
            if (_oxygenLabelTimer < Mathf.Max(0.1f, oxygenLabelRefreshSeconds))
            {
                return;
            }

            _oxygenLabelTimer = 0f;
            labels.RefreshAll();
        }

        /// <summary>
        /// Returns the assigned instance if there is one, and null if there is no prefab. Otherwise
        /// it instantiates the prefab under roomOxygenLabelsParent or this object, and stores the
        /// clone so later calls reuse it.
        /// </summary>
        private RoomOxygenLabels EnsureRoomOxygenLabels()
        {
            if (roomOxygenLabels != null)
            {
                return roomOxygenLabels;
            }

            if (roomOxygenLabelsPrefab == null)
            {
                return null;
            }

            var parent = roomOxygenLabelsParent != null ? roomOxygenLabelsParent : transform;
            roomOxygenLabels = Instantiate(roomOxygenLabelsPrefab, parent);
            // Renaming drops the "(Clone)" suffix Unity adds to instantiated objects.
            roomOxygenLabels.name = roomOxygenLabelsPrefab.name;

            // When called from Awake the grid is not known yet, so Initialise does the setup
            // later.
            if (_grid != null && _rooms != null)
            {
                roomOxygenLabels.Initialise(_grid, _rooms);
            }

            return roomOxygenLabels;
        }
    }
}
