/*
 * Shows a per-cell action menu at a screen position and turns its button clicks into build,
 * selection and job calls for that cell. Initialise stores the three controllers, hides the menu
 * and wires the button listeners, so it has to run before Show. Show remembers the cell and reads
 * its grid data to decide which buttons apply. Each action then reads or changes that cell and
 * closes the menu.
 */
using UnityEngine;
using UnityEngine.UI;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.Jobs;

namespace Brarinix.UI
{
    public class ContextMenuUI : MonoBehaviour
    {
        [SerializeField] private RectTransform root;

        [Header("Buttons")]
        [SerializeField] private Button inspectButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button cancelBlueprintButton;
        [SerializeField] private Button deconstructButton;
        [SerializeField] private Button toggleDoorSealButton;

        [Header("Priority (optional)")]
        [SerializeField] private GameObject priorityRow;
        [SerializeField] private Button priorityMinusButton;
        [SerializeField] private Button priorityPlusButton;

        [Header("Settings")]
        [SerializeField] private int minPriority = 1;
        [SerializeField] private int maxPriority = 5;

        private BuildController _build;
        private SelectionManager _selection;
        private JobManager _jobs;

        private Vector3Int _cell;
        private bool _isOpen;

        /// <summary>
        /// Any button left unassigned is skipped rather than wired.
        /// </summary>
        public void Initialise(BuildController build, SelectionManager selection, JobManager jobs)
        {
            _build = build;
            _selection = selection;
            _jobs = jobs;

            Hide();

            if (inspectButton) inspectButton.onClick.AddListener(OnInspect);
            if (cancelButton) cancelButton.onClick.AddListener(OnCancel);
            if (cancelBlueprintButton) cancelBlueprintButton.onClick.AddListener(OnCancelBlueprint);
            if (deconstructButton) deconstructButton.onClick.AddListener(OnDeconstruct);
            if (toggleDoorSealButton) toggleDoorSealButton.onClick.AddListener(OnToggleDoorSeal);

            if (priorityMinusButton) priorityMinusButton.onClick.AddListener(() => ChangePriority(-1));
            if (priorityPlusButton) priorityPlusButton.onClick.AddListener(() => ChangePriority(+1));
        }

        public void Show(Vector3Int cell, Vector2 screenPos)
        {
            _cell = cell;
            _isOpen = true;

            if (root)
            {
                root.gameObject.SetActive(true);
                root.position = screenPos;
            }

            RefreshForCell();
        }

        public void Hide()
        {
            _isOpen = false;
            if (root) root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Inspect and Cancel stay as they are for every cell; the other buttons and the priority
        /// row follow the cell's contents.
        /// </summary>
        private void RefreshForCell()
        {
            if (_build == null)
            {
                Debug.LogError("ContextMenuUI: BuildController missing.");
                return;
            }

            var cd = _build.Grid.GetCell(_cell);

            bool hasBP = cd.HasBlueprint;
            bool hasDoor = cd.Object == ObjectType.Door;

            if (cancelBlueprintButton) cancelBlueprintButton.gameObject.SetActive(hasBP);
            if (toggleDoorSealButton) toggleDoorSealButton.gameObject.SetActive(hasDoor);

            bool hasSomething = cd.Type != CellType.Empty || cd.Object != ObjectType.None;
            // Deconstruct shows for any non-empty cell or placed object, but never alongside a
            // blueprint, where cancelling the blueprint is offered instead.
            if (deconstructButton) deconstructButton.gameObject.SetActive(hasSomething && !hasBP);

            if (priorityRow) priorityRow.SetActive(hasBP);
        }

        private void OnCancel()
        {
            Hide();
        }

        private void OnInspect()
        {
            _selection?.SelectCell(_cell);
            Hide();
        }

        private void OnCancelBlueprint()
        {
            if (_build == null) return;
            _build.CancelBlueprintAt(_cell);
            Hide();
        }

        private void OnDeconstruct()
        {
            if (_build != null)
                _build.RequestDeconstruct(_cell, 5);

            Hide();
        }

        private void OnToggleDoorSeal()
        {
            if (_build == null) return;

            // The cell is read again because it may have changed since the menu opened; if the
            // door is gone, the menu just closes.
            var cd = _build.Grid.GetCell(_cell);

            if (cd.Object != ObjectType.Door)
            {
                Hide();
                return;
            }

            _build.ToggleDoorAt(_cell);
            Hide();
        }

        private void ChangePriority(int delta)
        {
            if (_build == null) return;

            var cd = _build.Grid.GetCell(_cell);
            if (!cd.HasBlueprint) return;

            // Example: with min 1 and max 5, pressing plus at priority 5 gives 5, so the value
            // stays but the write and the job update still run.
            int next = Mathf.Clamp(cd.BlueprintPriority + delta, minPriority, maxPriority);

            cd.BlueprintPriority = next;
            // The changed cell data is written back to the grid, then the job at the cell is given
            // the same priority.
            _build.Grid.OverwriteCellData(_cell, cd);

            _jobs?.SetPriorityAtCell(_cell, next);

            // The menu closes after one change, so each further step means reopening it.
            Hide();
        }

        public bool IsOpen => _isOpen;
    }
}
