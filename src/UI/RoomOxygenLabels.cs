/*
 * Places one text label per room at the mean centre of the room's cells and writes the room's
 * oxygen share as a percentage. Initialise rebuilds the positions from the grid and reuses,
 * creates or destroys labels to match the rooms that have cells. RefreshAll only rewrites the
 * texts, reading the room dictionary kept from the last Initialise.
 */
using System.Collections.Generic;
using Brarinix.Grid;
using TMPro;
using UnityEngine;

namespace Brarinix.UI
{
    /// <summary>One world-space label per room, at its centre, showing the room's O2 %.</summary>
    public class RoomOxygenLabels : MonoBehaviour
    {
        [SerializeField] private TextMeshPro labelPrefab;

        private readonly Dictionary<int, TextMeshPro> _labels = new Dictionary<int, TextMeshPro>();
        private Dictionary<int, RoomData> _rooms;

        public void Initialise(GridData grid, Dictionary<int, RoomData> rooms)
        {
            _rooms = rooms;

            var sums = new Dictionary<int, Vector3>();
            foreach (var c in grid.AllCellsInBounds())
            {
                int id = grid.GetCell(c).RoomId;
                if (!rooms.ContainsKey(id)) continue;
                sums.TryGetValue(id, out var s);
                sums[id] = s + new Vector3(c.x + 0.5f, c.y + 0.5f, 0f);
            }

            // Iterates over a copy of the keys because entries are removed inside the loop; a room
            // with no cells left loses its label.
            foreach (var id in new List<int>(_labels.Keys))
            {
                if (sums.ContainsKey(id)) continue;
                Destroy(_labels[id].gameObject);
                _labels.Remove(id);
            }

            foreach (var kv in sums)
            {
                if (!_labels.TryGetValue(kv.Key, out var label))
                {
                    label = Instantiate(labelPrefab, transform);
                    label.name = $"RoomO2_{kv.Key}";
                    _labels[kv.Key] = label;
                }
                // Dividing the summed cell centres by Volume gives the room's centre when Volume
                // equals its cell count: cells (2,3) and (3,3) sum to (6,7,0), so a Volume of 2
                // puts the label at (3,3.5).
                label.transform.position = kv.Value / rooms[kv.Key].Volume;
            }

            RefreshAll();
        }

        public void SetVisible(bool visible) => gameObject.SetActive(visible);

        public void RefreshAll()
        {
            foreach (var kv in _labels)
                kv.Value.text = $"O2 {_rooms[kv.Key].OxygenPerTile * 100f:0}%";
        }
    }
}
