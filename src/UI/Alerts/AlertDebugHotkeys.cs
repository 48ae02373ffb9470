/*
 * Polls the keyboard every frame and pushes test alerts into an alert stack. Backquote or F12
 * pushes a fire alert tied to a grid cell, and F10 pushes a mission-complete alert tied to a world
 * position. The cell comes from the mouse, projected through the main camera, when that option is
 * on and the grid, camera and mouse all exist; otherwise the configured fallback cell is used. A
 * single counter numbers both kinds of test message.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Brarinix.UI.Alerts
{
    public class AlertDebugHotkeys : MonoBehaviour
    {
        [SerializeField] private AlertStackUI alerts;
        [SerializeField] private GridLayout gridLayout;

        [Header("Test Target")]
        [SerializeField] private bool useMouseCell = true;
        [SerializeField] private Vector3Int fallbackCell = new Vector3Int(0, 0, 0);

        /// <summary>
        /// Shared by both hotkeys and incremented on each push. The stack keys cell alerts by type
        /// and cell, not by message, so the number alone does not let repeated pushes at one cell
        /// past its dedupe cooldown.
        /// </summary>
        private int _counter = 1;

        private void Update()
        {
            if (alerts == null) return;

            // Backquote or F12 = test fire alert at a cell
            if (Keyboard.current != null &&
                (Keyboard.current.backquoteKey.wasPressedThisFrame || Keyboard.current.f12Key.wasPressedThisFrame))
            {
                // Used as-is whenever any requirement for the mouse lookup is missing, so a press
                // still yields an alert.
                Vector3Int cell = fallbackCell;

                if (useMouseCell && gridLayout != null && Camera.main != null && Mouse.current != null)
                {
                    Vector3 world = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
                    // The mouse position converts to a Vector3 with z 0, so the returned point
                    // sits at the camera's depth. Flattening it to z 0 puts it on the grid plane
                    // before the cell lookup.
                    world.z = 0f;
                    cell = gridLayout.WorldToCell(world);
                }

                alerts.Push(new AlertData
                {
                    Type = AlertType.Fire,
                    Message = $"[TEST] Fire detected #{_counter++}",
                    HasCell = true,
                    Cell = cell
                });

                Debug.Log($"Pushed test alert at cell {cell}");
            }

            // F10 = test mission alert at the current camera position
            if (Keyboard.current != null && Keyboard.current.f10Key.wasPressedThisFrame)
            {
                alerts.Push(new AlertData
                {
                    Type = AlertType.MissionComplete,
                    Message = $"[TEST] Mission complete #{_counter++}",
                    HasWorldPos = true,
                    WorldPos = Camera.main != null ? Camera.main.transform.position : Vector3.zero
                });

                Debug.Log("Pushed test mission alert");
            }
        }
    }
}
