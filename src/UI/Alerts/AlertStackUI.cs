/*
 * Keeps a bounded, keyed list of alert rows on screen. Push derives a key when none is given and
 * drops repeats that arrive within a cooldown. For a live key it updates the existing row in
 * place; otherwise it evicts the oldest row if the list is full and instantiates a new one. Update
 * removes rows that have expired or were destroyed by a click. The key dictionary and the order
 * list must hold the same keys, and Remove keeps them in step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Brarinix.UI.Alerts
{
    public class AlertStackUI : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Transform listRoot;
        [SerializeField] private AlertItemUI alertItemPrefab;

        [Header("Behaviour")]
        [SerializeField] private float defaultLifetimeSeconds = 8f;
        [SerializeField] private int maxVisible = 6;

        /// <summary>
        /// Time of the last accepted push per key. Entries are never removed, so the cooldown still
        /// applies after a row has been clicked away or has expired.
        /// </summary>
        private readonly Dictionary<string, float> _lastPushTimeByKey = new Dictionary<string, float>();
        [SerializeField] private float dedupeCooldownSeconds = 3f;

        [Header("Wiring")]
        [SerializeField] private SelectionManager selection;
        [SerializeField] private CameraController2D cameraController;

        private readonly Dictionary<string, AlertItemUI> _itemsByKey = new Dictionary<string, AlertItemUI>();
        /// <summary>
        /// Keys in creation order, with index 0 the oldest and first to be evicted. Updating an
        /// existing row does not move its key.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        private void Update()
        {
            // expire timed alerts
            float now = Time.time;
            // Walks backwards because Remove takes the current key out of _order mid-loop, and
            // lower indices stay valid.
            for (int i = _order.Count - 1; i >= 0; i--)
            {
                string key = _order[i];
                if (!_itemsByKey.TryGetValue(key, out AlertItemUI item)) { _order.RemoveAt(i); continue; }

                // Unity's null check is true for rows already destroyed, such as one consumed by
                // its own click.
                if (item == null || (item.HasExpiry && now >= item.ExpiresAt)) // consumed by a click, or expired
                {
                    Remove(key);
                }
            }
        }

        public void Push(AlertData alert)
        {
            if (string.IsNullOrEmpty(alert.Key))
                alert.Key = MakeKey(alert);
            
            float now = Time.time;
            // Example with a 3 s cooldown: pushes of one key at 10.0 and 12.5 keep only the first
            // (gap 2.5), a push at 13.0 is accepted. A rejected push does not refresh the stored
            // time.
            if (_lastPushTimeByKey.TryGetValue(alert.Key, out float last) && (now - last) < dedupeCooldownSeconds)
                return;

            _lastPushTimeByKey[alert.Key] = now;

            if (_itemsByKey.TryGetValue(alert.Key, out AlertItemUI existing))
            {
                // A row destroyed by a click stays in the dictionary until Update runs. Its entry
                // is cleared here and a new row is built below.
                if (existing == null)
                {
                    Remove(alert.Key);
                }
                else
                {
                    existing.Set(alert.Message, alert.HasCell, alert.Cell, alert.HasWorldPos, alert.WorldPos);
                    // A non-positive ExpiresAt means the default lifetime: pushed at 20 s with 8 s
                    // lifetime, the row expires at 28 s.
                    existing.RefreshExpiry(alert.ExpiresAt > 0 ? alert.ExpiresAt : Time.time + defaultLifetimeSeconds);
                    existing.Pulse();
                    return;
                }
            }

            // Evict oldest if needed
            if (_order.Count >= maxVisible)
            {
                Remove(_order[0]);
            }

            var item = Instantiate(alertItemPrefab, listRoot);
            item.Init(this, selection, cameraController);

            float expiresAt = alert.ExpiresAt > 0 ? alert.ExpiresAt : Time.time + defaultLifetimeSeconds;
            item.Set(alert.Message, alert.HasCell, alert.Cell, alert.HasWorldPos, alert.WorldPos);
            item.RefreshExpiry(expiresAt);

            // The key is registered in both collections only after the row is fully set up.
            _itemsByKey[alert.Key] = item;
            _order.Add(alert.Key);

            Debug.Log($"AlertStackUI.Push: {alert.Type} msg='{alert.Message}' listRoot={(listRoot ? listRoot.name : "NULL")} prefab={(alertItemPrefab ? alertItemPrefab.name : "NULL")}");
        }

        public void Remove(string key)
        {
            if (!_itemsByKey.TryGetValue(key, out AlertItemUI item)) return;
            _itemsByKey.Remove(key);
            _order.Remove(key);

            if (item != null) Destroy(item.gameObject);
        }

        private string MakeKey(AlertData a)
        {
            // Example keys: a Fire alert at cell (2,3,0) gives "Fire:2,3,0". World positions are
            // rounded to two decimals and ignore z, so nearby positions share a key.
            if (a.HasCell) return $"{a.Type}:{a.Cell.x},{a.Cell.y},{a.Cell.z}";
            if (a.HasWorldPos) return $"{a.Type}:{a.WorldPos.x:0.00},{a.WorldPos.y:0.00}";
            return $"{a.Type}:{a.Message}"; // fallback
        }
        
        public void RemoveByKey(string key) => Remove(key);
        /// <summary>
        /// Also true for a row destroyed by a click but not yet cleared by Update.
        /// </summary>
        public bool HasKey(string key) => _itemsByKey.ContainsKey(key);
    }
}
