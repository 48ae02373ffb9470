/*
 * Keeps at most one dock panel visible, toggled by a tab index from UI buttons. _current holds the
 * open tab, with (DockTab)(-1) meaning none. Calling SetTab with the open tab closes everything;
 * any other tab hides all panels and shows only its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Brarinix.UI
{
    public class DockTabsUI : MonoBehaviour
    {
        [Header("Panels (match DockTab order)")]
        [SerializeField] private GameObject panelBuild;
        [SerializeField] private GameObject panelOrders;
        [SerializeField] private GameObject panelZones;
        [SerializeField] private GameObject panelMissions;
        [SerializeField] private GameObject panelOverlays;
        [SerializeField] private GameObject panelManage;

        private DockTab _current;

        private void Start()
        {
            // Mobile default: everything closed until a master button is pressed
            HideAll();
            _current = (DockTab)(-1);
        }

        public void SetTab(int tabInt)
        {
            // The int is cast without a check; a value with no matching case hides every panel but
            // still becomes _current, so a second call with it just resets to none.
            var tab = (DockTab)tabInt;

            if (_current == tab)
            {
                HideAll();
                _current = (DockTab)(-1);
                return;
            }

            HideAll();
            _current = tab;

            switch (tab)
            {
                // An unassigned panel is skipped, but the tab still counts as open.
                case DockTab.Build: if (panelBuild) panelBuild.SetActive(true); break;
                case DockTab.Orders: if (panelOrders) panelOrders.SetActive(true); break;
                case DockTab.Zones: if (panelZones) panelZones.SetActive(true); break;
                case DockTab.Missions: if (panelMissions) panelMissions.SetActive(true); break;
                case DockTab.Overlays: if (panelOverlays) panelOverlays.SetActive(true); break;
                case DockTab.Manage: if (panelManage) panelManage.SetActive(true); break;
            }
        }

        private void HideAll()
        {
            if (panelBuild) panelBuild.SetActive(false);
            if (panelOrders) panelOrders.SetActive(false);
            if (panelZones) panelZones.SetActive(false);
            if (panelMissions) panelMissions.SetActive(false);
            if (panelOverlays) panelOverlays.SetActive(false);
            if (panelManage) panelManage.SetActive(false);
        }

        public DockTab Current => _current;
    }
}
