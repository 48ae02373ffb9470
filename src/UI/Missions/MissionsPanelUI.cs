/*
 * Drives a missions panel with two parts. The first lists active missions read from a
 * MissionManager. The second is a modal where the player picks a site pin on a map, a duration and
 * available crew, then asks the manager to start a mission. Enabling the panel rewires buttons,
 * subscribes to the manager's change event and rebuilds the list; disabling it unsubscribes. The
 * modal keeps its state in the selected site id and crew set, and both its pins and crew picker
 * are rebuilt each time it opens. Optional legacy buttons request missions directly by duration
 * and focus, each enabled by the manager's launch check.
 */
using System.Collections.Generic;
using Brarinix.Agents;
using Brarinix.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brarinix.UI.Missions
{
    public class MissionsPanelUI : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private MissionManager missionManager;
        [SerializeField] private CrewManager crewManager;

        [Header("UI - Active Missions")]
        [SerializeField] private RectTransform activeListRoot;
        [SerializeField] private MissionRowUI rowPrefab;
        [SerializeField] private TMP_Text emptyText;

        [Header("UI - Modal")]
        [SerializeField] private GameObject missionModalRoot;
        [SerializeField] private Button openMissionModalButton;
        [SerializeField] private Button closeMissionModalButton;
        [SerializeField] private RectTransform mapRect;
        [SerializeField] private RectTransform pinRoot;
        [SerializeField] private Button missionPinPrefab;
        [SerializeField] private TMP_Text missionTitleText;
        [SerializeField] private TMP_Text missionDescriptionText;
        [SerializeField] private Image missionImage;
        [SerializeField] private TMP_Text missionRewardsText;
        [SerializeField] private TMP_Dropdown missionDurationDropdown;
        [SerializeField] private RectTransform crewListRoot;
        [SerializeField] private GameObject crewEntryPrefab;
        [SerializeField] private TMP_Text selectedCrewText;
        [SerializeField] private Button startMissionButton;
        [SerializeField] private GameObject panelRoot;
        [SerializeField] private bool openModalWhenPanelOpens = true;
        [SerializeField] private bool closePanelOnStartMission = true;

        [Header("Legacy Buttons (Optional Fallback)")]
        [SerializeField] private Button btn10Industrial;
        [SerializeField] private Button btn10Electronics;
        [SerializeField] private Button btn10Bio;
        [SerializeField] private Button btn30Industrial;
        [SerializeField] private Button btn30Electronics;
        [SerializeField] private Button btn30Bio;
        [SerializeField] private Button btn90Industrial;
        [SerializeField] private Button btn90Electronics;
        [SerializeField] private Button btn90Bio;

        /// <summary>
        /// Pins and crew entries created here, tracked so each rebuild destroys only these.
        /// </summary>
        private readonly List<Button> _spawnedPins = new List<Button>();
        private readonly List<GameObject> _spawnedCrewEntries = new List<GameObject>();
        /// <summary>
        /// Crew offered in the picker, in list order. _selectedCrew holds the subset whose toggles
        /// are on.
        /// </summary>
        private readonly List<CrewMember> _crewOptions = new List<CrewMember>();
        private readonly HashSet<CrewMember> _selectedCrew = new HashSet<CrewMember>();
        /// <summary>
        /// -1 means no site chosen. Other values are site ids passed to the manager, not indices
        /// into MissionSites.
        /// </summary>
        private int _selectedSiteId = -1;

        private void OnEnable()
        {
            // Runs on every enable. Each hookup clears listeners first, so repeated enables do not
            // stack handlers.
            WireButtons();
            if (missionManager != null)
            {
                missionManager.OnMissionsChanged += Refresh;
            }

            Refresh();
            // When the flag is set the modal is shown here, even if OpenMissionModal then returns
            // early because there is no manager.
            SetModalOpen(openModalWhenPanelOpens);
            if (openModalWhenPanelOpens)
            {
                OpenMissionModal();
            }
        }

        private void OnDisable()
        {
            if (missionManager != null)
            {
                // Matches the OnEnable subscription, so a hidden panel is not refreshed and
                // re-enabling does not subscribe twice.
                missionManager.OnMissionsChanged -= Refresh;
            }
        }

        private void WireButtons()
        {
            if (openMissionModalButton)
            {
                openMissionModalButton.onClick.RemoveAllListeners();
                openMissionModalButton.onClick.AddListener(OpenMissionModal);
            }
            if (closeMissionModalButton)
            {
                closeMissionModalButton.onClick.RemoveAllListeners();
                // Hides only the modal; the panel and the active list stay up.
                closeMissionModalButton.onClick.AddListener(() => SetModalOpen(false));
            }
            if (startMissionButton)
            {
                startMissionButton.onClick.RemoveAllListeners();
                startMissionButton.onClick.AddListener(OnStartMissionClicked);
            }

            // Each lambda captures its own constant duration and focus.
            if (btn10Industrial) { btn10Industrial.onClick.RemoveAllListeners(); btn10Industrial.onClick.AddListener(() => RequestLegacy(10, MissionFocus.Industrial)); }
            if (btn10Electronics) { btn10Electronics.onClick.RemoveAllListeners(); btn10Electronics.onClick.AddListener(() => RequestLegacy(10, MissionFocus.Electronics)); }
            if (btn10Bio) { btn10Bio.onClick.RemoveAllListeners(); btn10Bio.onClick.AddListener(() => RequestLegacy(10, MissionFocus.Bio)); }
            if (btn30Industrial) { btn30Industrial.onClick.RemoveAllListeners(); btn30Industrial.onClick.AddListener(() => RequestLegacy(30, MissionFocus.Industrial)); }
            if (btn30Electronics) { btn30Electronics.onClick.RemoveAllListeners(); btn30Electronics.onClick.AddListener(() => RequestLegacy(30, MissionFocus.Electronics)); }
            if (btn30Bio) { btn30Bio.onClick.RemoveAllListeners(); btn30Bio.onClick.AddListener(() => RequestLegacy(30, MissionFocus.Bio)); }
            if (btn90Industrial) { btn90Industrial.onClick.RemoveAllListeners(); btn90Industrial.onClick.AddListener(() => RequestLegacy(90, MissionFocus.Industrial)); }
            if (btn90Electronics) { btn90Electronics.onClick.RemoveAllListeners(); btn90Electronics.onClick.AddListener(() => RequestLegacy(90, MissionFocus.Electronics)); }
            if (btn90Bio) { btn90Bio.onClick.RemoveAllListeners(); btn90Bio.onClick.AddListener(() => RequestLegacy(90, MissionFocus.Bio)); }
        }

        public void Refresh()
        {
            RefreshActiveMissionList();
            RefreshLegacyButtonStates();
        }

        private void RefreshActiveMissionList()
        {
            if (activeListRoot != null)
            {
                // Every child under the list root is destroyed, not only rows spawned here, so
                // nothing else should be parented there.
                for (int i = activeListRoot.childCount - 1; i >= 0; i--)
                {
                    Destroy(activeListRoot.GetChild(i).gameObject);
                }
            }

            IReadOnlyList<MissionManager.ActiveMission> active = missionManager != null ? missionManager.ActiveMissions : null;
            // A missing manager, null list or empty list all show the empty text and no rows.
            bool hasActive = active != null && active.Count > 0;
            if (emptyText) emptyText.gameObject.SetActive(!hasActive);
            if (!hasActive)
            {
                if (emptyText) emptyText.text = "No active missions.";
                return;
            }

            for (int i = 0; i < active.Count; i++)
            {
                MissionManager.ActiveMission mission = active[i];
                // Without a prefab or root no rows are built, yet the empty text stays hidden
                // because missions exist.
                if (rowPrefab == null || activeListRoot == null)
                {
                    continue;
                }

                MissionRowUI row = Instantiate(rowPrefab, activeListRoot);
                row.Bind(mission);
            }
        }

        /// <summary>
        /// Rebuilds pins and the crew picker on every open, which also clears any crew selection.
        /// The first open selects the first site. Later opens re-select the remembered site to
        /// refill its details and durations.
        /// </summary>
        private void OpenMissionModal()
        {
            if (missionManager == null)
            {
                return;
            }

            SetModalOpen(true);

            RebuildPins();
            RefreshCrewPicker();

            if (_selectedSiteId < 0 && missionManager.MissionSites.Count > 0)
            {
                SelectSite(missionManager.MissionSites[0].siteId);
                return;
            }
            if (_selectedSiteId >= 0)
            {
                SelectSite(_selectedSiteId);
            }
        }

        private void SetModalOpen(bool open)
        {
            if (missionModalRoot != null)
            {
                missionModalRoot.SetActive(open);
            }
        }

        private void RebuildPins()
        {
            for (int i = 0; i < _spawnedPins.Count; i++)
            {
                if (_spawnedPins[i] != null)
                {
                    Destroy(_spawnedPins[i].gameObject);
                }
            }
            _spawnedPins.Clear();

            if (missionManager == null || missionPinPrefab == null || mapRect == null)
            {
                return;
            }

            // Pins go under pinRoot when set, but their offsets are always computed from mapRect's
            // size.
            RectTransform parent = pinRoot != null ? pinRoot : mapRect;
            Vector2 rectSize = mapRect.rect.size;
            for (int i = 0; i < missionManager.MissionSites.Count; i++)
            {
                MissionSiteDefinition site = missionManager.MissionSites[i];
                if (site == null) continue;

                Button pin = Instantiate(missionPinPrefab, parent);
                _spawnedPins.Add(pin);

                RectTransform rt = pin.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Maps a 0..1 map position to an offset from the centre. Example: width 800
                    // and x 0.25 give (0.25 - 0.5) * 800 = -200. The offset matches the map point
                    // when pins are anchored at the centre of a parent sized like mapRect.
                    float x = (site.mapPosNormalized.x - 0.5f) * rectSize.x;
                    float y = (site.mapPosNormalized.y - 0.5f) * rectSize.y;
                    rt.anchoredPosition = new Vector2(x, y);
                }

                // Copied to a local so each pin's closure keeps its own site id.
                int id = site.siteId;
                pin.onClick.RemoveAllListeners();
                pin.onClick.AddListener(() => SelectSite(id));
            }
        }

        private void SelectSite(int siteId)
        {
            // Stored before validation, so an unknown id stays selected while the details keep
            // showing the previous site.
            _selectedSiteId = siteId;
            if (missionManager == null)
            {
                return;
            }

            MissionSiteDefinition site;
            // If the lookup fails, texts, image and dropdown are left unchanged.
            if (!missionManager.TryGetSite(siteId, out site))
            {
                return;
            }

            if (missionTitleText) missionTitleText.text = site.title;
            if (missionDescriptionText) missionDescriptionText.text = site.description;
            if (missionRewardsText) missionRewardsText.text = site.rewardPreview;
            if (missionImage) missionImage.sprite = site.image;

            if (missionDurationDropdown != null)
            {
                List<int> durations = missionManager.GetAllowedDurations(siteId);
                missionDurationDropdown.ClearOptions();
                List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                for (int i = 0; i < durations.Count; i++)
                {
                    // The label text is the only source of the duration later.
                    // ParseDurationFromOption reads the number before the first space, so "30
                    // days" must keep that shape.
                    options.Add(new TMP_Dropdown.OptionData($"{durations[i]} days"));
                }
                missionDurationDropdown.AddOptions(options);
                // Resets to the first option without firing the dropdown's change event.
                missionDurationDropdown.SetValueWithoutNotify(0);
                missionDurationDropdown.RefreshShownValue();
            }
        }

        private void RefreshCrewPicker()
        {
            // Starts with an empty selection, matching the new toggles, which are all created off.
            _selectedCrew.Clear();
            _crewOptions.Clear();

            for (int i = 0; i < _spawnedCrewEntries.Count; i++)
            {
                if (_spawnedCrewEntries[i] != null)
                {
                    Destroy(_spawnedCrewEntries[i]);
                }
            }
            _spawnedCrewEntries.Clear();

            if (crewManager == null || crewListRoot == null || crewEntryPrefab == null)
            {
                return;
            }

            if (crewManager.CrewRuntime != null)
            {
                foreach (CrewRuntime runtime in crewManager.CrewRuntime)
                {
                    if (runtime == null || runtime.Data == null) continue;
                    CrewMember c = runtime.Data;
                    // Only crew who are alive and not already on a mission can be chosen.
                    if (c.IsAlive && !c.IsOnMission)
                    {
                        _crewOptions.Add(c);
                    }
                }
            }

            for (int i = 0; i < _crewOptions.Count; i++)
            {
                CrewMember crew = _crewOptions[i];
                GameObject entry = Instantiate(crewEntryPrefab, crewListRoot);
                _spawnedCrewEntries.Add(entry);

                // The toggle may be on the entry root or on a child; the search includes inactive
                // children.
                Toggle toggle = entry.GetComponent<Toggle>();
                if (toggle == null)
                {
                    toggle = entry.GetComponentInChildren<Toggle>(true);
                }
                TMP_Text label = entry.GetComponentInChildren<TMP_Text>(true);
                if (label) label.text = crew.Name;

                if (toggle != null)
                {
                    toggle.SetIsOnWithoutNotify(false);
                    toggle.onValueChanged.RemoveAllListeners();
                    // `crew` is declared inside the loop, so each toggle's closure adds or removes
                    // its own member.
                    toggle.onValueChanged.AddListener((bool v) =>
                    {
                        if (v) _selectedCrew.Add(crew);
                        else _selectedCrew.Remove(crew);
                        UpdateSelectedCrewText();
                    });
                }
            }

            UpdateSelectedCrewText();
        }

        private void UpdateSelectedCrewText()
        {
            if (selectedCrewText != null)
            {
                selectedCrewText.text = $"Assigned crew: {_selectedCrew.Count}";
            }
        }

        /// <summary>
        /// Each guard below returns silently; nothing tells the player why nothing started.
        /// </summary>
        private void OnStartMissionClicked()
        {
            if (missionManager == null)
            {
                return;
            }
            if (_selectedSiteId < 0)
            {
                return;
            }
            if (missionDurationDropdown == null || missionDurationDropdown.options.Count == 0)
            {
                return;
            }
            if (_selectedCrew.Count == 0)
            {
                return;
            }

            // Reads the label of the chosen option, e.g. "30 days" gives 30. A label without a
            // leading number gives 0 and stops the start.
            int duration = ParseDurationFromOption(missionDurationDropdown.options[missionDurationDropdown.value].text);
            if (duration <= 0)
            {
                return;
            }

            List<CrewMember> selected = new List<CrewMember>();
            // Builds the list from _crewOptions rather than from the hash set, so crew reach the
            // manager in picker order.
            for (int i = 0; i < _crewOptions.Count; i++)
            {
                CrewMember c = _crewOptions[i];
                if (c != null && _selectedCrew.Contains(c))
                {
                    selected.Add(c);
                }
            }
            if (selected.Count == 0)
            {
                return;
            }

            // Only a successful request closes the modal. On failure the modal stays open with
            // site and crew choices intact.
            bool started = missionManager.RequestMissionFromSite(_selectedSiteId, duration, selected);
            if (!started)
            {
                return;
            }

            SetModalOpen(false);
            if (closePanelOnStartMission)
            {
                (panelRoot != null ? panelRoot : gameObject).SetActive(false);
            }
            Refresh();
        }

        /// <summary>
        /// Returns 0 for empty text or a first token that is not an integer; the caller treats
        /// values of 0 or less as invalid.
        /// </summary>
        private int ParseDurationFromOption(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            string[] tokens = text.Split(' ');
            if (tokens.Length == 0)
            {
                return 0;
            }

            int value;
            if (int.TryParse(tokens[0], out value))
            {
                return value;
            }
            return 0;
        }

        /// <summary>
        /// Refreshes straight after the request, so the list and button states reflect it even if
        /// no change event fires.
        /// </summary>
        private void RequestLegacy(int durationDays, MissionFocus focus)
        {
            if (missionManager == null) return;
            missionManager.RequestMission(durationDays, focus);
            Refresh();
        }

        /// <summary>
        /// CanLaunchMission receives only the day count, so all three focus buttons for one
        /// duration always share the same state.
        /// </summary>
        private void RefreshLegacyButtonStates()
        {
            if (missionManager == null) return;
            SetButtonState(btn10Industrial, missionManager.CanLaunchMission(10));
            SetButtonState(btn10Electronics, missionManager.CanLaunchMission(10));
            SetButtonState(btn10Bio, missionManager.CanLaunchMission(10));
            SetButtonState(btn30Industrial, missionManager.CanLaunchMission(30));
            SetButtonState(btn30Electronics, missionManager.CanLaunchMission(30));
            SetButtonState(btn30Bio, missionManager.CanLaunchMission(30));
            SetButtonState(btn90Industrial, missionManager.CanLaunchMission(90));
            SetButtonState(btn90Electronics, missionManager.CanLaunchMission(90));
            SetButtonState(btn90Bio, missionManager.CanLaunchMission(90));
        }

        private void SetButtonState(Button b, bool enabled)
        {
            // Unity's bool conversion skips both unassigned and destroyed buttons.
            if (!b) return;
            b.interactable = enabled;
        }
    }
}
