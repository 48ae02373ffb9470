/*
 * Drives a build-category palette flyout. Dock buttons pick a category; the build items loaded
 * from Resources in Awake are filtered to that category, sorted by name, and one page of buttons
 * is spawned into the grid. Clicking a button hands its item to the build controller and hides the
 * flyout, and opening any category first clears the controller's active item. OpenCategory,
 * PrevPage and NextPage share _currentPage and all rely on RenderCurrentPage to clamp it and
 * rebuild the buttons. BuildPaletteItem is a separate serializable record with display, cost and
 * power fields.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Brarinix.Grid;
using Brarinix.Build;

namespace Brarinix.UI
{
    /// <summary>
    /// Inspector-serializable record for a palette entry: display data, a category and mode,
    /// per-resource costs and a power change.
    /// </summary>
    [System.Serializable]
    public class BuildPaletteItem
    {
        public string DisplayName;
        public Sprite Icon;
        public BuildCategory Category;
        public BuildMode Mode;

        [Header("Tiny tags (optional for now)")]
        public int CostAlloys;
        public int CostElec;
        public int CostSub;
        public int CostFuel;
        public int PowerDelta; // + / - (consume or supply)
        public string Tag;     // "Core" or "Bulk" etc
    }

    public class BuildDockUI : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private BuildController buildController;

        [Header("Palette UI")]
        [SerializeField] private GameObject paletteFlyout;
        [SerializeField] private TMP_Text paletteTitle;
        [SerializeField] private Transform paletteGrid;
        [SerializeField] private Button closeButton;

        [SerializeField] private Button prevPageButton;
        [SerializeField] private Button nextPageButton;
        [SerializeField] private TMP_Text pageText;              // optional (nice but not required)
        [SerializeField] private GameObject pageControlsRoot;    // hide paging UI when 1 page

        /// <summary>
        /// RenderCurrentPage treats values below 1 as 1, so a zero or negative setting still shows
        /// one item per page.
        /// </summary>
        [SerializeField] private int itemsPerPage = 6;


        [Header("Button Prefab")]
        [SerializeField] private GameObject paletteButtonPrefab;
        /// <summary>
        /// When false, _buildItems stays the empty list it starts as, since nothing else in this
        /// class fills it, so every category opens with no buttons.
        /// </summary>
        [SerializeField] private bool autoLoadBuildItems = true;

        /// <summary>
        /// Path relative to a Resources folder, passed to Resources.LoadAll.
        /// </summary>
        [SerializeField] private string resourcesBuildPath = "Build";
        private List<BuildItemSO> _buildItems = new List<BuildItemSO>();
        /// <summary>
        /// Buttons of the page on screen; each render destroys them before spawning the next page.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Items of the active category in sorted order; page N shows the slice starting at N times
        /// the page size.
        /// </summary>
        private readonly List<BuildItemSO> _filtered = new List<BuildItemSO>();
        private BuildCategory _activeCategory;
        private string _activeTitle = "";
        private int _currentPage = 0;



        private void Awake()
        {
            if (paletteFlyout) paletteFlyout.SetActive(false);
            if (closeButton) closeButton.onClick.AddListener(ClosePalette);

            if (prevPageButton) prevPageButton.onClick.AddListener(PrevPage);
            if (nextPageButton) nextPageButton.onClick.AddListener(NextPage);

            if (autoLoadBuildItems)
            {
                // Items are loaded once here, so later category switches only re-filter this same
                // list.
                _buildItems = new List<BuildItemSO>(Resources.LoadAll<BuildItemSO>(resourcesBuildPath));
            }
        }

        // Dock buttons call these
        public void OpenStructure()  { OpenCategory(BuildCategory.Structure, "Structure"); }
        public void OpenPower()      { OpenCategory(BuildCategory.Power, "Power"); }
        public void OpenLifeSupport(){ OpenCategory(BuildCategory.LifeSupport, "Life Support"); }
        public void OpenCrew()       { OpenCategory(BuildCategory.Crew, "Crew"); }
        public void OpenStorage()    { OpenCategory(BuildCategory.Storage, "Storage"); }
        public void OpenCoreSystems(){ OpenCategory(BuildCategory.CoreSystems, "Core Systems"); }

        /// <summary>
        /// The active build item is cleared before the reference check, so switching categories
        /// cancels placement even if the flyout cannot be shown.
        /// </summary>
        private void OpenCategory(BuildCategory cat, string title)
        {
            // Close placement mode when switching categories
            if (buildController != null)
                buildController.SetActiveBuildItem(null);

            // Without the flyout, grid or button prefab, nothing is filtered, rendered or shown.
            if (paletteFlyout == null || paletteGrid == null || paletteButtonPrefab == null) return;

            _activeCategory = cat;
            _activeTitle = title;
            // A new category always starts on its first page.
            _currentPage = 0;

            BuildFilteredList();
            RenderCurrentPage();

            paletteTitle.text = title;
            paletteFlyout.SetActive(true);
        }

        private void BuildFilteredList()
        {
            _filtered.Clear();

            for (int i = 0; i < _buildItems.Count; i++)
            {
                var it = _buildItems[i];
                if (it == null) continue;
                if (it.category != _activeCategory) continue;
                _filtered.Add(it);
            }

            // Names fall back to the asset name when displayName is empty and compare ordinally
            // ignoring case, so "pump" and "Pump" tie; List.Sort is not stable, so tied items may
            // come in any order.
            _filtered.Sort((a, b) =>
            {
                string an = !string.IsNullOrEmpty(a.displayName) ? a.displayName : a.name;
                string bn = !string.IsNullOrEmpty(b.displayName) ? b.displayName : b.name;
                return string.Compare(an, bn, System.StringComparison.OrdinalIgnoreCase);
            });
        }

        private void RenderCurrentPage()
        {
            // clear old buttons
            for (int i = 0; i < _spawned.Count; i++)
                Destroy(_spawned[i]);
            _spawned.Clear();

            // Example: 13 items at 6 per page gives ceil(2.17) = 3 pages; an empty list gives
            // ceil(0) = 0, raised to 1, so page 0 still renders with no buttons.
            int perPage = Mathf.Max(1, itemsPerPage);
            int total = _filtered.Count;
            int pageCount = Mathf.Max(1, Mathf.CeilToInt(total / (float)perPage));
            // Pulls an out-of-range page from PrevPage or NextPage back into 0..pageCount-1.
            _currentPage = Mathf.Clamp(_currentPage, 0, pageCount - 1);

            // Hide paging controls if only one page
            if (pageControlsRoot != null)
                pageControlsRoot.SetActive(pageCount > 1);

            // Page index 2 of 13 items at 6 per page: start 12, end min(18, 13) = 13, so one
            // button.
            int start = _currentPage * perPage;
            int end = Mathf.Min(start + perPage, total);

            for (int i = start; i < end; i++)
            {
                var it = _filtered[i];

                GameObject go = Instantiate(paletteButtonPrefab, paletteGrid);
                _spawned.Add(go);

                var btn  = go.GetComponent<UnityEngine.UI.Button>();

                // Looks for direct children named "Icon" and "Name"; if one is missing, that part
                // of the button is left as the prefab has it.
                var icon = go.transform.Find("Icon")?.GetComponent<UnityEngine.UI.Image>();
                var name = go.transform.Find("Name")?.GetComponent<TMPro.TMP_Text>();

                if (icon) icon.sprite = it.icon;
                if (name) name.text = it.displayName;

                // it is declared inside the loop, so each listener captures its own item.
                btn.onClick.AddListener(() => SelectItem(it));
            }
            // Update page text + button states
            if (pageText != null)
                pageText.text = $"{_currentPage + 1}/{pageCount}";

            // Both buttons are disabled at the matching end, so with one page neither is
            // clickable.
            if (prevPageButton != null)
                prevPageButton.interactable = (_currentPage > 0);

            if (nextPageButton != null)
                nextPageButton.interactable = (_currentPage < pageCount - 1);
        }

        /// <summary>
        /// May step below 0 for a moment; RenderCurrentPage clamps it back.
        /// </summary>
        private void PrevPage()
        {
            _currentPage--;
            RenderCurrentPage();
        }

        /// <summary>
        /// May step past the last page for a moment; RenderCurrentPage clamps it back.
        /// </summary>
        private void NextPage()
        {
            _currentPage++;
            RenderCurrentPage();
        }

        /// <summary>
        /// Sets the item on the build controller when one is assigned, then hides the flyout either
        /// way.
        /// </summary>
        private void SelectItem(BuildItemSO it)
        {
            if (buildController != null)
                buildController.SetActiveBuildItem(it);

            ClosePalette();
        }
        private void ClosePalette()
        {
            if (paletteFlyout) paletteFlyout.SetActive(false);
        }
    }
}
