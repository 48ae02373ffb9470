/*
 * One clickable alert row: it shows a message and remembers an optional grid cell and an optional
 * world position. A click selects the cell, snaps the camera to the position, and destroys the
 * row. The owning stack reads HasExpiry and ExpiresAt to time rows out, and sees a clicked row as
 * null on its next Update.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brarinix.UI.Alerts
{
    public class AlertItemUI : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private TMP_Text text;

        private AlertStackUI _stack;
        private SelectionManager _selection;
        private CameraController2D _camera;

        private bool _hasCell;
        private Vector3Int _cell;

        private bool _hasWorldPos;
        private Vector3 _worldPos;

        public bool HasExpiry { get; private set; }
        public float ExpiresAt { get; private set; }

        /// <summary>
        /// Meant to run once right after instantiation: each call adds another click listener to
        /// the button.
        /// </summary>
        public void Init(AlertStackUI stack, SelectionManager selection, CameraController2D cameraController)
        {
            _stack = stack;
            _selection = selection;
            _camera = cameraController;

            if (button)
            {
                button.onClick.AddListener(OnClick);
            }
        }

        /// <summary>
        /// The flags decide whether a click uses the cell and position, so values passed with a
        /// false flag are stored but ignored.
        /// </summary>
        public void Set(string message, bool hasCell, Vector3Int cell, bool hasWorldPos, Vector3 worldPos)
        {
            if (text)
            {
                text.text = message;
            }

            _hasCell = hasCell;
            _cell = cell;
            _hasWorldPos = hasWorldPos;
            _worldPos = worldPos;
        }

        /// <summary>
        /// Takes an absolute Time.time value, not a duration, and replaces any earlier expiry. The
        /// stack compares it against Time.time each frame.
        /// </summary>
        public void RefreshExpiry(float expiresAt)
        {
            HasExpiry = true;
            ExpiresAt = expiresAt;
        }

        public void Pulse()
        {
        }

        private void OnClick()
        {
            if (_hasCell && _selection != null)
            {
                _selection.SelectCell(_cell);
            }

            if (_hasWorldPos && _camera != null)
            {
                _camera.SnapTo(_worldPos);
            }

            // Destroy is deferred to the end of the frame. On a later Update the stack finds this
            // row null and drops its key.
            Destroy(gameObject); // consume
        }
    }
}
