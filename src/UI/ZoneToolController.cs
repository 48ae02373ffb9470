using Brarinix.Core;
using Brarinix.Zones;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Brarinix.UI
{
    /// <summary>
    /// Paints or erases zone cells under the pointer while the Zones tab is open. An active touch
    /// stroke takes precedence over the mouse.
    /// </summary>
    public class ZoneToolController : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] GridLayout gridLayout;       // BuildTilemap's GridLayout
        [SerializeField] ZoneManager zones;           // the ZoneManager component instance
        [SerializeField] DockTabsUI dockTabs;         // so we only paint while Zones tab is active

        [Header("Brush")]
        [SerializeField] ZoneType activeZone = ZoneType.Cargo;
        [SerializeField] bool eraseMode;

        /// <summary>
        /// This sentinel means no cell has been painted this stroke, so a new stroke can repaint
        /// the cell the last one ended on.
        /// </summary>
        Vector3Int _lastCell = new Vector3Int(int.MinValue, int.MinValue, 0);

        /// <summary>
        /// A value of -1 means no finger owns the current touch stroke.
        /// </summary>
        int _touchFingerId = -1;
        bool _touchPainting = false;

        // Hook to toolbar buttons
        public void SetActiveZone(int zoneEnumValue)
        {
            // The int is cast without a range check. Picking a zone always turns erase mode off.
            activeZone = (ZoneType)zoneEnumValue;
            eraseMode = false;
        }

        public void SetErase(bool on) => eraseMode = on;

        void Update()
        {
            // Only when Zones tab is active
            if (dockTabs == null || dockTabs.Current != DockTab.Zones) return;
            if (zones == null || gridLayout == null) return;

            // A true return means touch consumed this frame, so the mouse path is skipped
            // entirely.
            if (HandleTouchPaint()) return;

            // Don't paint if pointer is over UI
            if (IsPointerOverUI()) return;

            // Paint when holding left mouse
            if (Mouse.current != null && Mouse.current.leftButton.isPressed)
            {
                Vector2 screenPos = Mouse.current.position.ReadValue();
                PaintAtScreen(screenPos);
            }

            // Optional: reset last cell when release
            if (Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame)
            {
                _lastCell = new Vector3Int(int.MinValue, int.MinValue, 0);
            }
        }

        bool HandleTouchPaint()
        {
            var touch = Touchscreen.current;
            if (touch == null)
            {
                // no touch device -> cancel any lingering touch state
                _touchPainting = false;
                _touchFingerId = -1;
                return false;
            }

            var finger = touch.primaryTouch;
            // Only the primary touch is read, so other fingers never paint.
            var phase = finger.phase.ReadValue();
            int id = finger.touchId.ReadValue();
            Vector2 pos = finger.position.ReadValue();

            // Begin: start painting only if not over UI
            if (phase == UnityEngine.InputSystem.TouchPhase.Began)
            {
                if (!IsPointerOverUI(id))
                {
                    _touchPainting = true;
                    _touchFingerId = id;
                    PaintAtScreen(pos);
                }
                // A Began touch counts as handled even over UI, so the mouse path cannot paint on
                // that frame.
                return true; // consumed
            }

            // Move/Stationary: paint from THIS finger only
            if (_touchPainting && id == _touchFingerId &&
                (phase == UnityEngine.InputSystem.TouchPhase.Moved || phase == UnityEngine.InputSystem.TouchPhase.Stationary))
            {
                if (!IsPointerOverUI(id))
                    PaintAtScreen(pos);
                return true;
            }

            // End/Cancel: stop touch paint state
            if (_touchPainting && id == _touchFingerId &&
                (phase == UnityEngine.InputSystem.TouchPhase.Ended || phase == UnityEngine.InputSystem.TouchPhase.Canceled))
            {
                _touchPainting = false;
                _touchFingerId = -1;
                _lastCell = new Vector3Int(int.MinValue, int.MinValue, 0);
                return true;
            }

            // If we are touch-painting but the touch is from another finger, ignore mouse input
            return _touchPainting;
        }

        void PaintAtScreen(Vector2 screenPos)
        {
            if (Camera.main == null) return;

            // z is zeroed so the cell lookup lands on the grid plane.
            Vector3 world = Camera.main.ScreenToWorldPoint(screenPos);
            world.z = 0f;

            Vector3Int cell = gridLayout.WorldToCell(world);
            // This stops a held pointer from re-setting the same cell every frame.
            if (cell == _lastCell) return;
            _lastCell = cell;

            // With a None brush nothing is painted, even in erase mode, but the cell is still
            // recorded.
            if (activeZone == ZoneType.None) return;

            // The last argument is false when erasing, so erase sends the active zone with false.
            zones.SetZone(cell, activeZone, !eraseMode);
        }

        bool IsPointerOverUI(int pointerId = int.MinValue)
        {
            if (EventSystem.current == null) return false;
            // int.MinValue means no pointer id was passed, so the default mouse pointer is tested.
            if (pointerId != int.MinValue)
                return EventSystem.current.IsPointerOverGameObject(pointerId);
            return EventSystem.current.IsPointerOverGameObject();
        }

    }
}
