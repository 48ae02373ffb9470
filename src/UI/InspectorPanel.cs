/*
 * Drives an inspector panel that shows a ship summary, a selected crew member's stats, or a
 * selected grid cell, with extra controls for blueprint priority, hydroponics crop choice and bed
 * assignment. ShowShipOverview, ShowPawn and ShowCell each set the selection state (_cellSelected,
 * _selectedCell, _selectedPawn) and rebuild the text, and Update re-runs the matching view on a
 * timer through RefreshSelection so the values stay live. Edits read a cell from the build
 * controller's grid, change it, and write it back with OverwriteCellData; choosing a crop also
 * queues a planting job. Dropdown options are rebuilt only when the selected hydro or bed cell
 * changes, tracked by sentinel cells, so timed refreshes keep the user's pending pick. Pressing C
 * returns to the ship overview.
 */
using System.Collections.Generic;
using System.Linq;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.Sim;
using Brarinix.Agents;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brarinix.UI
{
    public class InspectorPanel : MonoBehaviour
    {
        /// <summary>
        /// SetCollapsed toggles these two roots opposite each other, and either may be left
        /// unassigned.
        /// </summary>
        [Header("Root + Collapse")]
        [SerializeField] private RectTransform expandedRoot;
        [SerializeField] private RectTransform collapsedTabRoot;
        [SerializeField] private Button collapseButton;
        [SerializeField] private Button expandButton;

        /// <summary>
        /// These systems are queried only for status lines. When one is null, its supply checks
        /// report false and its network section is skipped.
        /// </summary>
        [Header("Utility Systems")]
        [SerializeField] private Sim.PowerSystem powerSystem;
        [SerializeField] private Sim.WaterSystem waterSystem;
        [SerializeField] private Sim.WasteSystem wasteSystem;

        [Header("Visual")]
        [SerializeField] private Image backgroundImage;
        [SerializeField] private float expandedAlpha = 120f;   // you're using 0-255 style values, converted below
        [SerializeField] private float collapsedAlpha = 0f;
        /// <summary>
        /// Update clamps this to at least 0.05 seconds, so a zero or negative value still refreshes
        /// at most once per 0.05 s of unscaled time.
        /// </summary>
        [SerializeField] private float autoRefreshSeconds = 0.25f;

        [Header("Header")]
        [SerializeField] private TMP_Text titleText;

        [Header("Body")]
        [SerializeField] private TMP_Text bodyText;

        [Header("Priority UI (optional)")]
        [SerializeField] private GameObject priorityRow;
        [SerializeField] private TMP_Text priorityText;
        [SerializeField] private Button priorityMinus;
        [SerializeField] private Button priorityPlus;

        /// <summary>
        /// The build controller supplies the grid, the utility grid and the item lookup. Most edit
        /// actions return early when it is null.
        /// </summary>
        [Header("Refs")]
        [SerializeField] private BuildController build;
        [SerializeField] private Jobs.JobManager jobs;

        /// <summary>
        /// When phase1 is null, the overview falls back to day 0 of 300 with 0% collapse. A null
        /// crewManager shows 0 crew alive.
        /// </summary>
        [SerializeField] private Phase1Manager phase1;
        [SerializeField] private CrewManager crewManager;
        [SerializeField] private OxygenSim oxygenSim;

        /// <summary>
        /// _selectedCell is meaningful only while _cellSelected is true. Each Show method clears
        /// whichever selection it is not showing, so a cell and a pawn are never both active.
        /// </summary>
        private Vector3Int _selectedCell;
        private bool _cellSelected;
        private PawnAgent _selectedPawn;

        /// <summary>
        /// The timer accumulates unscaled delta time, so the panel keeps refreshing while the
        /// game's time scale is 0.
        /// </summary>
        private float _refreshTimer;
        /// <summary>
        /// While _collapsed is true, RefreshSelection does nothing. Any Show method clears the flag
        /// again through EnsureVisibleExpanded.
        /// </summary>
        private bool _collapsed;

        [Header("Hydro UI")]
        [SerializeField] private GameObject hydroSection;
        [SerializeField] private TMP_Dropdown hydroCropDropdown;
        [SerializeField] private Button hydroSetCropButton;
        [SerializeField] private TMP_Text hydroStatusText;
        /// <summary>
        /// The dropdown lists the non-null entries of AllCrops in order after "(None)".
        /// RefreshHydroUI and OnSetHydroCropClicked both depend on that same ordering to map
        /// indices to crops.
        /// </summary>
        [SerializeField] private CropDatabase cropDb;

        [Header("Bed UI")]
        [SerializeField] private GameObject bedSection;
        [SerializeField] private TMP_Dropdown crewDropdown;
        [SerializeField] private Button assignCrewButton;
        [SerializeField] private Button unassignCrewButton;
        [SerializeField] private TMP_Text bedStatusText;

        // Crew options array: index 0 = (Unassigned)
        private readonly List<CrewMember> _crewOptions = new List<CrewMember>();

        /// <summary>
        /// int.MinValue coordinates mean no cell currently has options built, so the first hydro or
        /// bed cell shown always differs and forces a rebuild.
        /// </summary>
        private Vector3Int _hydroUiCell = new Vector3Int(int.MinValue, int.MinValue, 0);
        private Vector3Int _bedUiCell = new Vector3Int(int.MinValue, int.MinValue, 0);

        /// <summary>
        /// Wires the buttons and starts expanded on the ship overview. ShowShipOverview writes to
        /// bodyText without a null check, so bodyText must be assigned.
        /// </summary>
        void Awake()
        {
            // Button listeners
            if (priorityMinus != null) priorityMinus.onClick.AddListener(() => ChangePriority(-1));
            if (priorityPlus != null) priorityPlus.onClick.AddListener(() => ChangePriority(+1));

            if (collapseButton != null) collapseButton.onClick.AddListener(Collapse);
            if (expandButton != null) expandButton.onClick.AddListener(Expand);

            // Hydro set crop button
            if (hydroSetCropButton != null)
                hydroSetCropButton.onClick.AddListener(OnSetHydroCropClicked);

            // NOTE: we DO NOT populate hydroCropDropdown options here,
            // because cropDb might not be assigned yet at Awake time in some scenes.

            if (assignCrewButton != null)
                assignCrewButton.onClick.AddListener(OnAssignCrewToBedClicked);

            if (unassignCrewButton != null)
                unassignCrewButton.onClick.AddListener(OnUnassignCrewFromBedClicked);

            // Expanding first means the EnsureVisibleExpanded call inside ShowShipOverview finds
            // the panel already expanded.
            SetCollapsed(false);
            ShowShipOverview();
            ApplyAlpha();
        }

        void Update()
        {
            // The refresh runs only while the panel is expanded; RefreshSelection returns early
            // when collapsed, although the timer still resets.
            _refreshTimer += Time.unscaledDeltaTime;
            if (_refreshTimer >= Mathf.Max(0.05f, autoRefreshSeconds))
            {
                _refreshTimer = 0f;
                RefreshSelection();
            }

            // Uses the Input System. Keyboard.current is null when no keyboard is present, so the
            // check guards the key read.
            if (UnityEngine.InputSystem.Keyboard.current != null &&
                UnityEngine.InputSystem.Keyboard.current.cKey.wasPressedThisFrame)
                ShowShipOverview();

        }

        /// <summary>
        /// Resets both selections to the neutral state. The timed refresh never redraws this view,
        /// so its numbers stay fixed until it is shown again.
        /// </summary>
        public void ShowShipOverview()
        {
            EnsureVisibleExpanded();

            _cellSelected = false;
            _selectedPawn = null;
            if (hydroSection != null) hydroSection.SetActive(false);
            if (bedSection != null) bedSection.SetActive(false);
            bodyText.gameObject.SetActive(true);

            if (titleText) titleText.text = "Ship Overview";

            // Each value has a fallback, so the overview still renders when references are
            // missing.
            int day = phase1 != null ? phase1.Day : 0;
            int forced = phase1 != null ? phase1.ForcedLaunchDay : 300;
            float collapse = phase1 != null ? phase1.CollapseLevel : 0f;

            int crewAlive = crewManager != null ? crewManager.AliveCount : 0;

            string o2 = oxygenSim != null ? "O2 status: OK\n" : "O₂: (no oxygen sim ref)\n";

            string seal = "Hull: (unknown)\n";
            // Enclosure is checked on the whole build grid every time the overview is shown.
            if (build != null)
                seal = Grid.ShipEnclosureChecker.IsFullyEnclosed(build.Grid) ? "Hull: SEALED ✅\n" : "Hull: LEAKING ⚠️\n";

            // Collapse is a fraction printed as a whole percent. For example, 0.374 becomes 37.4
            // and formats as "37%".
            bodyText.text =
                $"Day {day} / {forced}\n" +
                $"Collapse: {collapse * 100f:0}%\n\n" +
                $"Crew alive: {crewAlive}\n" +
                seal + o2 +
                "\n(Select a tile/object/crew to inspect)";

            if (priorityRow != null) priorityRow.SetActive(false);
        }
        public void Clear()
        {
            // Ship Overview is our neutral/default state.
            ShowShipOverview();
        }

        /// <summary>
        /// The pawn must be non-null, since GetComponent is called on it. RefreshSelection calls
        /// this again with the stored pawn every refresh tick.
        /// </summary>
        public void ShowPawn(PawnAgent pawn)
        {
            EnsureVisibleExpanded();

            _cellSelected = false;
            _selectedPawn = pawn;
            if (hydroSection != null) hydroSection.SetActive(false);
            if (bedSection != null) bedSection.SetActive(false);
            bodyText.gameObject.SetActive(true);

            var pw = pawn.GetComponent<PawnWorker>();

            if (titleText) titleText.text = "Crew";

            if (pw == null)
            {
                bodyText.text = "PawnWorker missing.";
                if (priorityRow != null) priorityRow.SetActive(false);
                return;
            }

            var crew = pw.CrewData;

            // Needs are fractions shown as whole percents. The bed line prints the x,y of
            // AssignedBedCell only when HasBed is true.
            bodyText.text =
                $"{crew.Name} (Age {crew.Age})\n" +
                "BG: " + crew.BackgroundId + "\n" +
                "+ " + crew.PositiveTraitId + "\n" +
                "- " + crew.NegativeTraitId + "\n\n" +
                "Needs:\n" +
                $"Hunger: {crew.Hunger * 100f:0}%\n" +
                $"Sleep: {crew.Sleep * 100f:0}%\n" +
                $"Morale: {crew.Morale * 100f:0}%\n" +
                $"Breath: {crew.Breath * 100f:0}%\n" +
                $"Suit O2: {crew.SuitOxygen * 100f:0}%\n\n" +
                "Skills:\n" +
                $"CON: {crew.Construction}  ENG: {crew.Engineering}\n" +
                $"AGR: {crew.Agriculture}  MED: {crew.Medical}\n" +
                $"SOC: {crew.Social}\n" +
                "Bed: " + (crew.HasBed ? $"{crew.AssignedBedCell.x},{crew.AssignedBedCell.y}" : "(none)") + "\n";

            if (priorityRow != null) priorityRow.SetActive(false);
        }

        /// <summary>
        /// Called both for a fresh selection and on every refresh tick with fresh cell data.
        /// Section dropdowns therefore rebuild only when the cell changes.
        /// </summary>
        public void ShowCell(Vector3Int cell, CellData cd)
        {
            EnsureVisibleExpanded();

            _cellSelected = true;
            _selectedCell = cell;
            _selectedPawn = null;

            bool isHydro = cd.Object == ObjectType.Hydroponics;
            // A cell counts as a bed either by its object type or by the IsBed flag, which the
            // assign action sets on the root and selected footprint cells.
            bool isBed = (cd.Object == ObjectType.Bed) || cd.IsBed;

            // Hydro and bed cells hide the generic body text, because their own sections carry the
            // status lines.
            bool hideBodyForSpecial = isHydro || isBed;

            if (titleText) titleText.text = $"Cell {cell.x},{cell.y}";

            // Utility-based bodyText generation (always do this if not special)
            if (bodyText != null)
            {
                bodyText.gameObject.SetActive(!hideBodyForSpecial);

                if (!hideBodyForSpecial)
                {
                    bodyText.text =
                        $"Type: {cd.Type}\n" +
                        $"Object: {cd.Object}\n" +
                        $"RoomId: {cd.RoomId}\n" +
                        (cd.HasBlueprint ? $"Blueprint: {cd.BlueprintType}\n" : "");

                    // extra utility/network info lines
                    AppendUtilityStats(cd);
                }
            }

            if (priorityRow != null)
            {
                // The priority row appears only for blueprint cells, showing the value that
                // ChangePriority keeps within 1 to 10.
                bool show = cd.HasBlueprint;
                priorityRow.SetActive(show);
                if (show && priorityText != null) priorityText.text = cd.BlueprintPriority.ToString();
            }

            // Hydro dropdown + status
            if (hydroSection != null) hydroSection.SetActive(isHydro);

            if (isHydro)
            {
                // Rebuild only when the selection has moved to a different hydro cell. Refreshes
                // of the same cell keep the dropdown, so an unsaved pick survives the timer.
                bool rebuild = (_hydroUiCell != _selectedCell);
                RefreshHydroUI(cd, rebuild);
                _hydroUiCell = _selectedCell;
            }
            else
            {
                // Resetting the sentinel means that returning to the same hydro cell after viewing
                // another cell rebuilds its options.
                _hydroUiCell = new Vector3Int(int.MinValue, int.MinValue, 0);
            }

            // Bed dropdown + assignment
            if (bedSection != null) bedSection.SetActive(isBed);

            if (isBed)
            {
                bool rebuild = (_bedUiCell != _selectedCell);
                RefreshBedUI(cd, rebuild);
                _bedUiCell = _selectedCell;
            }
            else
            {
                _bedUiCell = new Vector3Int(int.MinValue, int.MinValue, 0);
            }
        }

        /// <summary>
        /// Reads the current cell, steps the priority and clamps it. For example, 10 + 1 stays 10
        /// and 1 − 1 stays 1.
        /// </summary>
        private void ChangePriority(int delta)
        {
            if (!_cellSelected) return;
            if (build == null) return;

            var cd = build.Grid.GetCell(_selectedCell);
            if (!cd.HasBlueprint) return;

            int next = Mathf.Clamp(cd.BlueprintPriority + delta, 1, 10);

            // update grid (so ghost/blueprint logic sees it)
            cd.BlueprintPriority = next;
            // The write-back is what lets the grid, and any code reading blueprint priority from
            // it, see the new value.
            build.Grid.OverwriteCellData(_selectedCell, cd);

            // update any existing job task instantly
            jobs?.SetPriorityAtCell(_selectedCell, next);

            if (priorityText != null) priorityText.text = next.ToString();
        }

        /// <summary>
        /// A selected cell takes precedence over a pawn, and the cell is re-read from the grid each
        /// tick. With neither selected, nothing is redrawn.
        /// </summary>
        private void RefreshSelection()
        {
            // If panel is collapsed, do nothing.
            if (_collapsed) return;

            if (_cellSelected && build != null)
            {
                var cd = build.Grid.GetCell(_selectedCell);
                ShowCell(_selectedCell, cd);
                return;
            }

            if (_selectedPawn != null)
            {
                ShowPawn(_selectedPawn);
            }
        }

        public void Collapse() => SetCollapsed(true);
        public void Expand() => SetCollapsed(false);

        /// <summary>
        /// Sets the flag, flips the two roots, and updates the background alpha for the new state.
        /// </summary>
        private void SetCollapsed(bool collapsed)
        {
            _collapsed = collapsed;

            // Toggle the two root groups
            if (expandedRoot != null)
                expandedRoot.gameObject.SetActive(!collapsed);

            if (collapsedTabRoot != null)
                collapsedTabRoot.gameObject.SetActive(collapsed);

            ApplyAlpha();
        }

        /// <summary>
        /// Every Show method calls this, so selecting something reopens a collapsed or inactive
        /// panel.
        /// </summary>
        private void EnsureVisibleExpanded()
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            if (_collapsed) SetCollapsed(false);
        }

        private void ApplyAlpha()
        {
            if (backgroundImage == null) return;

            var c = backgroundImage.color;
            // Inspector values use a 0–255 scale. For example, expandedAlpha 120 gives 120 / 255 ≈
            // 0.47.
            float a = _collapsed ? collapsedAlpha : expandedAlpha;

            // You were using 0–255 values in inspector (e.g. 120),
            // while Unity UI color alpha is 0–1.
            c.a = a / 255f;

            backgroundImage.color = c;
        }

        /// <summary>
        /// Options are "(None)" at index 0 followed by each non-null crop in order. For example,
        /// AllCrops [A, null, B] with the cell's crop B gives options [(None), A, B] with 2
        /// selected.
        /// </summary>
        private void RefreshHydroUI(CellData cd, bool rebuildOptions)
        {
            if (hydroCropDropdown == null || cropDb == null) return;

            // The options are also rebuilt when the list is empty, so the first show populates
            // them even without a cell change.
            if (rebuildOptions || hydroCropDropdown.options == null || hydroCropDropdown.options.Count == 0)
            {
                hydroCropDropdown.ClearOptions();

                var opts = new List<TMP_Dropdown.OptionData>();
                opts.Add(new TMP_Dropdown.OptionData("(None)")); // index 0 = clear

                int selected = 0;

                var allCrops = cropDb.AllCrops;
                for (int i = 0; i < allCrops.Count; i++)
                {
                    var def = allCrops[i];
                    if (def == null) continue;

                    opts.Add(new TMP_Dropdown.OptionData(def.displayName));

                    if (!string.IsNullOrEmpty(cd.HydroCropId) && def.cropId == cd.HydroCropId)
                        selected = opts.Count - 1; // because we inserted "(None)" at 0
                }

                hydroCropDropdown.AddOptions(opts);
                // Setting the value without notifying keeps any onValueChanged listener from
                // firing on a programmatic selection.
                hydroCropDropdown.SetValueWithoutNotify(selected);
                hydroCropDropdown.RefreshShownValue();
            }

            if (hydroStatusText != null)
            {
                string cropName = "(None)";
                // If the lookup returns null, for example for an empty or unknown id, the name
                // stays "(None)".
                var def = cropDb.Get(cd.HydroCropId);
                if (def != null) cropName = def.displayName;

                // Both checks look within a radius of 1 around the selected cell.
                bool hasPower = (powerSystem != null) && powerSystem.HasPowerNear(_selectedCell, 1);
                bool hasWater = (waterSystem != null) && waterSystem.HasWaterNear(_selectedCell, 1);

                hydroStatusText.text =
                    $"Crop: {cropName}\n" +
                    $"Planted: {cd.HydroPlanted}\n" +
                    $"Stage: {cd.HydroStage}\n" +
                    $"Needs planting: {cd.HydroNeedsPlanting}\n" +
                    $"Has Power: {hasPower}\n" +
                    $"Has Water: {hasWater}\n" +
                    $"Blocked: {cd.HydroBlocked}";
            }
        }

        /// <summary>
        /// Rebuilds the crew dropdown only on a cell change or when it is empty. The status text
        /// and button states are recomputed on every call.
        /// </summary>
        private void RefreshBedUI(CellData cd, bool rebuildOptions)
        {
            if (crewDropdown == null || crewManager == null) return;

            // Build crew list once per show (so the dropdown positions stay stable)
            if (rebuildOptions || crewDropdown.options == null || crewDropdown.options.Count == 0)
            {
                // _crewOptions mirrors the dropdown entries after index 0, so dropdown index n
                // maps to _crewOptions[n − 1].
                _crewOptions.Clear();

                var opts = new List<TMP_Dropdown.OptionData>();
                opts.Add(new TMP_Dropdown.OptionData("(Unassigned)"));

                // Append all alive crew
                if (crewManager.CrewRuntime != null)
                {
                    foreach (var cr in crewManager.CrewRuntime)
                    {
                        if (cr == null || cr.Data == null) continue;
                        if (!cr.Data.IsAlive) continue;

                        _crewOptions.Add(cr.Data);
                        opts.Add(new TMP_Dropdown.OptionData(cr.Data.Name));
                    }
                }

                crewDropdown.ClearOptions();
                crewDropdown.AddOptions(opts);

                // Determine the "current" assigned crew for this bed
                Vector3Int bedCell = GetBedRootCell(cd, _selectedCell);
                CrewMember assigned = FindCrewAssignedToBed(bedCell);

                int selectedIndex = 0;
                if (assigned != null)
                {
                    // For example, if the assigned crew member is _crewOptions[1], the dropdown
                    // selects index 2. A crew member not in the list leaves "(Unassigned)"
                    // selected.
                    int idx = _crewOptions.IndexOf(assigned);
                    if (idx >= 0)
                        selectedIndex = idx + 1; // options[0] is (Unassigned)
                }

                crewDropdown.SetValueWithoutNotify(selectedIndex);
                crewDropdown.RefreshShownValue();
            }

            // Status text: show current assigned crew
            var root = GetBedRootCell(cd, _selectedCell);
            var assignedMember = FindCrewAssignedToBed(root);

            if (bedStatusText != null)
            {
                string assignedName = assignedMember != null ? assignedMember.Name : "(None)";
                bedStatusText.text = $"Crew member assigned: {assignedName}";
            }

            // Button interactability
            if (assignCrewButton != null) assignCrewButton.interactable = (_crewOptions.Count > 0);
            if (unassignCrewButton != null) unassignCrewButton.interactable = (assignedMember != null);
        }

        /// <summary>
        /// int.MinValue in either coordinate means no root is recorded, and the fallback is used. A
        /// recorded root always gets z = 0.
        /// </summary>
        private Vector3Int GetBedRootCell(CellData cd, Vector3Int fallback)
        {
            if (cd.BedRootX == int.MinValue || cd.BedRootY == int.MinValue) return fallback;
            return new Vector3Int(cd.BedRootX, cd.BedRootY, 0);
        }

        /// <summary>
        /// Returns the first alive crew member, in CrewRuntime order, whose AssignedBedCell equals
        /// the given cell. Dead or null entries are skipped.
        /// </summary>
        private CrewMember FindCrewAssignedToBed(Vector3Int bedCell)
        {
            if (crewManager == null || crewManager.CrewRuntime == null) return null;

            for (int i = 0; i < crewManager.CrewRuntime.Count; i++)
            {
                var cr = crewManager.CrewRuntime[i];
                if (cr == null || cr.Data == null) continue;

                var cm = cr.Data;
                if (!cm.IsAlive) continue;

                if (cm.AssignedBedCell == bedCell)
                    return cm;
            }

            return null;
        }

        /// <summary>
        /// Re-reads the cell from the grid and confirms it is still a bed before acting. Dropdown
        /// index 0 behaves like an unassign.
        /// </summary>
        private void OnAssignCrewToBedClicked()
        {
            if (!_cellSelected) return;
            if (build == null || crewManager == null || crewDropdown == null) return;

            var cd = build.Grid.GetCell(_selectedCell);
            if (!((cd.Object == ObjectType.Bed) || cd.IsBed)) return;

            Vector3Int bedCell = GetBedRootCell(cd, _selectedCell);

            int sel = crewDropdown.value;

            // (Unassigned)
            if (sel <= 0)
            {
                UnassignBedAtCell(bedCell);

                // also clear stamp on the bed cell itself
                var cell = build.Grid.GetCell(bedCell);
                // -1 in BedAssignedCrewId marks a bed with no occupant.
                cell.BedAssignedCrewId = -1;
                build.Grid.OverwriteCellData(bedCell, cell);

                // keep selected tile synced
                if (bedCell != _selectedCell)
                {
                    cd.BedAssignedCrewId = -1;
                    build.Grid.OverwriteCellData(_selectedCell, cd);
                }

                // Forces a dropdown rebuild so the selection reflects the new assignment.
                RefreshBedUI(cd, true);
                return;
            }

            int crewIndex = sel - 1;
            // Guards against an index outside the list captured at the last rebuild.
            if (crewIndex < 0 || crewIndex >= _crewOptions.Count) return;

            var chosen = _crewOptions[crewIndex];
            if (chosen == null || !chosen.IsAlive) return;

            // If someone else already assigned to this bed, unassign them
            var already = FindCrewAssignedToBed(bedCell);
            // Any previous occupant is evicted, so the bed keeps a single assigned crew member.
            if (already != null && already != chosen)
                already.AssignedBedCell = CrewMember.NoBed;

            // If chosen already had a bed, clear it so it moves here
            if (chosen.HasBed && chosen.AssignedBedCell != bedCell)
            {
                var oldBed = build.Grid.GetCell(chosen.AssignedBedCell);
                oldBed.BedAssignedCrewId = -1;
                build.Grid.OverwriteCellData(chosen.AssignedBedCell, oldBed);
                chosen.AssignedBedCell = CrewMember.NoBed;
            }

            chosen.AssignedBedCell = bedCell;

            // stamp grid cell(s) with the assigned crew id
            int stamp = chosen.Name.GetHashCode();

            var rootCell = build.Grid.GetCell(bedCell);
            rootCell.IsBed = true;
            rootCell.BedAssignedCrewId = stamp;
            build.Grid.OverwriteCellData(bedCell, rootCell);

            // also stamp the currently selected tile if it's a different footprint tile
            if (bedCell != _selectedCell)
            {
                cd.IsBed = true;
                cd.BedAssignedCrewId = stamp;
                build.Grid.OverwriteCellData(_selectedCell, cd);
            }

            // cd carries the stamps just written for the selected tile, so the refreshed UI
            // matches the grid.
            RefreshBedUI(cd, true);
        }

        /// <summary>
        /// Clears the crew side first, then the grid stamps on the root tile and, if different, the
        /// selected tile.
        /// </summary>
        private void OnUnassignCrewFromBedClicked()
        {
            if (!_cellSelected) return;
            if (build == null) return;

            var cd = build.Grid.GetCell(_selectedCell);
            if (!((cd.Object == ObjectType.Bed) || cd.IsBed)) return;

            Vector3Int bedCell = GetBedRootCell(cd, _selectedCell);

            UnassignBedAtCell(bedCell);

            // clear stamp(s)
            var rootCell = build.Grid.GetCell(bedCell);
            rootCell.BedAssignedCrewId = -1;
            build.Grid.OverwriteCellData(bedCell, rootCell);

            if (bedCell != _selectedCell)
            {
                cd.BedAssignedCrewId = -1;
                build.Grid.OverwriteCellData(_selectedCell, cd);
            }

            RefreshBedUI(cd, true);
        }

        /// <summary>
        /// Only clears the crew member's AssignedBedCell. Callers are responsible for clearing the
        /// grid stamps.
        /// </summary>
        private void UnassignBedAtCell(Vector3Int bedCell)
        {
            var assigned = FindCrewAssignedToBed(bedCell);
            if (assigned != null)
                assigned.AssignedBedCell = CrewMember.NoBed;
        }

        private void OnSetHydroCropClicked()
        {
            Debug.Log($"Inspector build: {build?.GetInstanceID()} jobs:{jobs?.GetInstanceID()} cell:{_selectedCell}");

            if (!_cellSelected || build == null || cropDb == null || hydroCropDropdown == null) return;

            var grid = build.Grid;
            var cd = grid.GetCell(_selectedCell);
            if (cd.Object != ObjectType.Hydroponics) return;

            int idx = hydroCropDropdown.value;

            // idx 0 = None
            if (idx <= 0)
            {
                cd.HydroCropId = "";
                cd.HydroPlanted = false;
                cd.HydroNeedsPlanting = false;
                cd.HydroStage = GrowthStage.Seed;
                cd.HydroStageT = 0f;
                cd.HydroMaintenanceT = 0f;
                cd.HydroReadyToHarvest = false;
                cd.HydroNeedsMaintenance = false;
                grid.OverwriteCellData(_selectedCell, cd);

                RefreshHydroUI(cd, true);
                return;
            }

            // durable: list index maps to crop id
            CropDefSO def = cropDb.AllCrops.Where(c => c != null).ElementAtOrDefault(idx - 1); // the list skips empty entries
            if (def == null) return;

            cd.HydroCropId = def.cropId;
            cd.HydroPlanted = false;
            // The cell is left unplanted but flagged as needing planting, and all growth and
            // maintenance timers restart from Seed.
            cd.HydroNeedsPlanting = true;
            cd.HydroStage = GrowthStage.Seed;
            cd.HydroStageT = 0f;
            cd.HydroMaintenanceT = 0f;
            cd.HydroReadyToHarvest = false;
            cd.HydroNeedsMaintenance = false;

            grid.OverwriteCellData(_selectedCell, cd);

            // verify what’s actually in the grid after the write
            var verify = grid.GetCell(_selectedCell);
            Debug.Log($"UI SET verify cell:{_selectedCell} cropId:'{verify.HydroCropId}' planted:{verify.HydroPlanted}");


            // force-enqueue immediately (don’t wait for update)
            EnqueuePlantJobNow(_selectedCell);

            build.NotifyGridChanged();

            RefreshHydroUI(cd, true);
        }

        /// <summary>
        /// Returns without adding anything when an uncancelled, incomplete PlantCrop task already
        /// exists at the cell, or when the build controller reports no work cells. Otherwise it
        /// adds a task with priority 3 and required skill 2 and wakes tasks within 2 cells.
        /// </summary>
        private void EnqueuePlantJobNow(Vector3Int cell)
        {
            if (jobs == null || build == null) return;

            // If there's already an active plant task at this cell, do nothing
            foreach (var t in jobs.Tasks)
            {
                if (t == null) continue;
                if (t.Type != Jobs.TaskType.PlantCrop) continue;
                if (t.Cell != cell) continue;
                if (t.Cancelled || t.IsComplete) continue;
                return;
            }

            var works = build.GetPotentialWorkCells(cell);
            if (works == null || works.Count == 0) return;

            jobs.AddTask(new Jobs.JobTask(Jobs.TaskType.PlantCrop, cell, works, priority: 3, requiredSkill: 2));
            jobs.WakeTasksNear(cell, 2);
        }
        /// <summary>
        /// Appends to bodyText, so ShowCell must set the base text first. The header is written
        /// once, by whichever network section comes first.
        /// </summary>
        private void AppendUtilityStats(CellData cd)
        {
            if (build == null || build.UtilityGrid == null) return;

            var g = build.UtilityGrid;

            // --- Network membership (do any networks exist here?) ---
            bool isPower = Sim.UtilityNetworkUtil.IsNode(g, build, _selectedCell, Sim.UtilityNetworkUtil.NetKind.Power);
            bool isWater = Sim.UtilityNetworkUtil.IsNode(g, build, _selectedCell, Sim.UtilityNetworkUtil.NetKind.WaterSupply);
            bool isWaste = Sim.UtilityNetworkUtil.IsNode(g, build, _selectedCell, Sim.UtilityNetworkUtil.NetKind.WaterWaste);

            // --- Selected object (prefer the object's own ItemId; fallback to device ItemId at that utility cell) ---
            string itemId = cd.ObjectItemId;

            if (string.IsNullOrEmpty(itemId))
            {
                var u = g.GetCell(_selectedCell);
                if (u.hasDevice && !string.IsNullOrEmpty(u.deviceItemId))
                    itemId = u.deviceItemId;
            }

            var data = (!string.IsNullOrEmpty(itemId)) ? build.FindBuildItemById(itemId) : null;
            // When the cell is on no network and has no build item, nothing is appended.
            if (!isPower && !isWater && !isWaste && data == null) return;

            string add = "";

            // =========================
            // Utility network summaries
            // =========================
            if (isPower && powerSystem != null)
            {
                if (string.IsNullOrEmpty(add)) add += "\n--- Utility Networks ---\n";

                if (powerSystem.TryGetPowerStatsNear(_selectedCell, 1, out var p))
                {
                    add += $"Power network (cells): {p.componentCells}\n";
                    // Produced and battery values are shown as remaining out of the day's initial
                    // amount.
                    add += $"Produced: {p.producedRemaining:0.##}/{p.producedInitial:0.##} per day remaining\n";
                    add += $"Battery discharge: {p.dischargeRemaining:0.##}/{p.dischargeInitial:0.##} per day remaining\n";
                    add += $"Batteries: {p.stored:0.##}/{p.storedCapacity:0.##}\n";
                }
                else add += "Power network: (no component found)\n";
            }

            if (isWater && waterSystem != null)
            {
                if (string.IsNullOrEmpty(add)) add += "\n--- Utility Networks ---\n";

                if (waterSystem.TryGetWaterStatsNear(_selectedCell, 1, out var w))
                {
                    add += $"Water network: Tanks {w.stored:0.##}/{w.storedCapacity:0.##}\n";
                    add += $"Pump: {(w.hasPump ? "YES" : "NO")}  Delivered {w.deliveredSoFar:0.##}/{w.deliveredBudget:0.##} per day\n";
                }
                else add += "Water network: (no component found)\n";
            }

            if (isWaste && wasteSystem != null)
            {
                if (string.IsNullOrEmpty(add)) add += "\n--- Utility Networks ---\n";

                if (wasteSystem.TryGetWasteStatsNear(_selectedCell, 1, out var wa))
                {
                    add += $"Waste network: Tanks {wa.stored:0.##}/{wa.storedCapacity:0.##}\n";
                }
                else add += "Waste network: (no component found)\n";
            }

            // =========================
            // Selected object details
            // =========================
            if (data != null)
            {
                // supply logic: device is only supplied this UPDATE if its network has a source
                bool suppliedPower = (powerSystem != null) && powerSystem.HasPowerNear(_selectedCell, 1);
                bool suppliedWater = (waterSystem != null) && waterSystem.HasWaterNear(_selectedCell, 1);
                bool suppliedWaste = (wasteSystem != null) && wasteSystem.HasWasteNear(_selectedCell, 1);

                add += "\n--- Selected Object ---\n";
                add += $"Name: {data.displayName}\n";

                add += $"Needs/day: Power {data.powerUsePerDay:0.##}, Water {data.waterUsePerDay:0.##}, Waste {data.wasteUsePerDay:0.##}, O2 {data.oxygenUsePerDay:0.##}, Fuel {data.fuelUsePerDay:0.##}\n";
                add += $"Produces/day: Power {data.powerGenPerDay:0.##}, Water {data.waterGenPerDay:0.##}, Waste {data.wasteGenPerDay:0.##}, O2 {data.oxygenGenPerDay:0.##}\n";
                add += $"Build cost: A {data.costAlloys}  E {data.costElectronics}  S {data.costSubstrate}  F {data.costFuel}\n";
                add += $"Capacity: {data.capacity}  Throughput: {data.throughput}\n";

                // supplied now
                add += $"Supplied now: Power {(suppliedPower ? "YES" : "NO")}  Water {(suppliedWater ? "YES" : "NO")}  Waste {(suppliedWaste ? "YES" : "NO")}\n";

                // device fuel store
                if (powerSystem != null && powerSystem.TryGetDeviceFuelStats(_selectedCell, out float fuel, out float fuelCap))
                    add += $"Device fuel: {fuel:0.##}/{fuelCap:0.##}\n";

                // purifier debug (if present)
                if (wasteSystem != null && wasteSystem.TryGetPurifierDebugNear(_selectedCell, 1, out var dbg))
                {
                    // Blocker names are concatenated. For example, no power and no waste give "
                    // no-power no-waste", and with no blockers it reads " none".
                    string why = "";
                    if (dbg.blockedNoPower) why += " no-power";
                    if (dbg.blockedNoWaste) why += " no-waste";
                    if (dbg.blockedNoWaterCapacity) why += " no-water-capacity";
                    if (string.IsNullOrEmpty(why)) why = " none";

                    add += $"Purifier today: {(dbg.ran ? "RUN" : "BLOCKED")}\n";
                    add += $"Processed waste: {dbg.processedWaste:0.##}/{dbg.desiredWaste:0.##}\n";
                    add += $"Water produced: {dbg.waterProduced:0.##}\n";
                    add += $"Blockers:{why}\n";
                }
            }

            if (!string.IsNullOrEmpty(add))
                bodyText.text += add;
        }
    }
}
