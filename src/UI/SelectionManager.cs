/*
 * Turns pointer input on the map into a selection of either a pawn or a grid cell and passes it to
 * the inspector panel. A left mouse press or a primary touch release first tries a pawn under the
 * point. If there is none, it selects the grid cell, or clears the selection when the cell is
 * outside the build grid. A right mouse press opens the context menu for an in-bounds cell. Input
 * over UI elements is ignored. The public Select and Clear methods change the same fields as
 * clicks do, so a pawn selection and a cell selection never hold together.
 */
using Brarinix.Agents;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.Jobs;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.UI
{
    public class SelectionManager : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private GridLayout gridLayout;
        [SerializeField] private Tilemap floorTilemap;
        [SerializeField] private BuildController build;
        [SerializeField] private InspectorPanel inspector;
        [SerializeField] private ContextMenuUI contextMenu;
        [SerializeField] private JobManager jobs;

        [Header("Crew Selection")]
        [SerializeField] private LayerMask pawnLayerMask;

        /// <summary>
        /// Keeps its last value after ClearSelection or SelectPawn; HasCellSelection tells whether
        /// it is current.
        /// </summary>
        private Vector3Int _selectedCell;
        private bool _hasCellSelection;
        private PawnAgent _selectedPawn;

        public Vector3Int SelectedCell => _selectedCell;
        public PawnAgent SelectedPawn => _selectedPawn;
        public bool HasCellSelection => _hasCellSelection;

        private void Awake()
        {
            if (inspector == null)
                Debug.LogWarning("SelectionManager: InspectorPanel not assigned.");
            // Hands the context menu the build controller, this manager and the job manager;
            // skipped when no menu is assigned.
            contextMenu?.Initialise(build, this, jobs);
        }

        private void Update()
        {
            if (UnityEngine.InputSystem.Mouse.current != null)
            {
                if (UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame &&
                    !IsPointerOverUI())
                {
                    // The mouse selects on press, while touch below selects on release.
                    HandleLeftClickAt(UnityEngine.InputSystem.Mouse.current.position.ReadValue());
                }

                if (UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame &&
                    !IsPointerOverUI())
                {
                    HandleRightClickAt(UnityEngine.InputSystem.Mouse.current.position.ReadValue());
                }
            }

            if (UnityEngine.InputSystem.Touchscreen.current != null)
            {
                var primaryTouch = UnityEngine.InputSystem.Touchscreen.current.primaryTouch;
                if (primaryTouch.press.wasReleasedThisFrame)
                {
                    // Passing the touch id makes the UI check test this finger rather than the
                    // mouse pointer.
                    int touchId = primaryTouch.touchId.ReadValue();
                    if (!IsPointerOverUI(touchId))
                    {
                        HandleLeftClickAt(primaryTouch.position.ReadValue());
                    }
                }
            }
        }

        private void HandleLeftClickAt(Vector2 screenPos)
        {
            // Close any previously opened context menu on any left click.
            contextMenu?.Hide();

            // FIRST try pawns
            var pawn = RaycastPawnAtScreen(screenPos);
            if (pawn != null)
            {
                SelectPawn(pawn);
                return;
            }

            // ELSE try cells
            var cell = ScreenToCell(screenPos);
            // A click outside the build grid clears the current selection rather than keeping it.
            if (!IsInside(cell))
            {
                ClearSelection();
                return;
            }

            SelectCell(cell);
        }

        private void HandleRightClickAt(Vector2 screenPos)
        {
            // Context menu time.
            var cell = ScreenToCell(screenPos);
            // Right clicks outside the grid do nothing, leaving the selection and any open context
            // menu unchanged.
            if (!IsInside(cell))
            {
                return;
            }

            if (contextMenu != null)
            {
                contextMenu.Show(cell, screenPos);
            }
        }

        /// <summary>Select a specific grid cell (used by context menu and tools).</summary>
        public void SelectCell(Vector3Int cell)
        {
            // The selection fields change before the BuildController check, so the cell counts as
            // selected even when the inspector cannot be filled.
            _selectedPawn = null;
            _selectedCell = cell;
            _hasCellSelection = true;

            if (build == null)
            {
                Debug.LogError("SelectionManager: BuildController not assigned.");
                return;
            }

            var c = build.Grid.GetCell(cell);
            inspector?.ShowCell(cell, c);
        }

        /// <summary>Select a specific pawn (used by crew list and clicks).</summary>
        public void SelectPawn(PawnAgent pawn)
        {
            _selectedPawn = pawn;
            _hasCellSelection = false;
            inspector?.ShowPawn(pawn);
        }

        public void ClearSelection()
        {
            _selectedPawn = null;
            _hasCellSelection = false;
            inspector?.Clear();
        }

        // Physics2D click pawn
        private PawnAgent RaycastPawnAtScreen(Vector2 screenPos)
        {
            if (Camera.main == null) return null;

            Vector3 wp = Camera.main.ScreenToWorldPoint(screenPos);

            // Small raycast at point
            var hit = Physics2D.Raycast(wp, Vector2.zero, 0f, pawnLayerMask);
            if (hit.collider == null) return null;

            // Pawn might be on child object, so find upward
            var pawn = hit.collider.GetComponentInParent<PawnAgent>();
            return pawn;   // may be null if not a pawn
        }

        // World -> Cell
        private Vector3Int ScreenToCell(Vector2 screenPos)
        {
            // Without a main camera this returns cell (0,0,0), which then goes through the normal
            // bounds check.
            if (Camera.main == null)
                return Vector3Int.zero;

            Vector3 world = Camera.main.ScreenToWorldPoint(screenPos);
            // z is forced to 0 so the resulting cell does not depend on the camera's depth.
            world.z = 0f;
            return gridLayout.WorldToCell(world);
        }

        // UGUI blocker
        private bool IsPointerOverUI(int pointerId = int.MinValue)
        {
            if (UnityEngine.EventSystems.EventSystem.current == null)
                return false;

            // int.MinValue means no id was given, and then the parameterless overload checks the
            // mouse pointer.
            if (pointerId != int.MinValue)
                return UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject(pointerId);

            return UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
        }

        // Inside bounds?
        private bool IsInside(Vector3Int cell)
        {
            // With no BuildController every cell counts as outside, so left clicks clear the
            // selection and right clicks do nothing.
            if (build == null)
                return false;

            return build.Grid.IsInsideBounds(cell);
        }
    }
}
