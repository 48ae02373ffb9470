using System.Linq;
using Brarinix.Host;
using Brarinix.UI;
using Brarinix.UI.Alerts;
using Brarinix.Zones;
using UnityEngine;

namespace Brarinix.Tests
{
    public class UiTests
    {
        private static int AlertCount() => PlayerLoop.AllGameObjects().Count(g => g != null && g.activeInHierarchy && g.GetComponent<AlertItemUI>() != null);

        [Fact]
        public void AlertsStackDropRepeatsExpireAndSelectTheirCell()
        {
            Game.StartNew();
            var alerts = Game.Get<AlertStackUI>();

            alerts.Push(new AlertData { Type = AlertType.Fire, Message = "Fire A", HasCell = true, Cell = new Vector3Int(2, 2, 0) });
            alerts.Push(new AlertData { Type = AlertType.Fire, Message = "Fire A again", HasCell = true, Cell = new Vector3Int(2, 2, 0) });
            Assert.Equal(1, AlertCount());
            Assert.DoesNotContain("Fire A again", Commands.Show());

            for (int i = 0; i < 8; i++)
                alerts.Push(new AlertData { Type = AlertType.MissionComplete, Message = $"Mission {i}" });
            Commands.RunFrames(1);
            Assert.Equal(6, AlertCount());
            Assert.DoesNotContain("Fire A", Commands.Show());

            Game.Do("click Mission 7");
            Commands.RunFrames(1);
            Assert.Equal(5, AlertCount());

            alerts.Push(new AlertData { Type = AlertType.Fire, Message = "Fire B", HasCell = true, Cell = new Vector3Int(4, 5, 0) });
            Game.Do("click Fire B");
            Commands.RunFrames(1);
            Assert.Equal(new Vector3Int(4, 5, 0), Game.Get<SelectionManager>().SelectedCell);

            Game.Run(9f);
            Assert.Equal(0, AlertCount());
        }

        [Fact]
        public void DebugHotkeysPushTestAlerts()
        {
            Game.StartNew();
            Game.Do("key f12");
            Game.Do("key f10");
            Assert.Contains("[TEST] Fire detected", Commands.Show());
            Assert.Contains("[TEST] Mission complete", Commands.Show());
        }

        [Fact]
        public void DockTabsOpenOnePanelAndCloseOnSecondPress()
        {
            Game.StartNew();
            var dock = Game.Get<DockTabsUI>();

            Game.Do("call DockTabsUI.SetTab 3");
            Assert.Equal(DockTab.Missions, dock.Current);
            Assert.True(dock.transform.Find("panelMissions").gameObject.activeSelf);
            Game.Do("call DockTabsUI.SetTab 0");
            Assert.False(dock.transform.Find("panelMissions").gameObject.activeSelf);
            Assert.True(dock.transform.Find("panelBuild").gameObject.activeSelf);
            Game.Do("call DockTabsUI.SetTab 0");
            Assert.Equal((DockTab)(-1), dock.Current);
            Assert.False(dock.transform.Find("panelBuild").gameObject.activeSelf);
        }

        [Fact]
        public void ZoneToolPaintsAndErasesOnlyWithTheZonesTabOpen()
        {
            Game.StartNew();
            var zones = Game.Get<ZoneManager>();
            var cell = new Vector3Int(2, 3, 0);

            Game.Do("mouse left 2 3");
            Assert.False(zones.HasZone(cell, ZoneType.Cargo));

            Game.Do("call DockTabsUI.SetTab 2");
            Game.Do($"call ZoneToolController.SetActiveZone {(int)ZoneType.RestrictedAccess}");
            Game.Do("mouse left 2 3");
            Game.Do("mouse left 20 20");
            Assert.True(zones.HasZone(cell, ZoneType.RestrictedAccess));
            Assert.False(zones.HasZone(new Vector3Int(20, 20, 0), ZoneType.RestrictedAccess));
            Assert.False(zones.IsCellAllowedForCrew(cell, 7));
            zones.SetRestrictedAllowed(cell, 7, true);
            Assert.True(zones.IsCellAllowedForCrew(cell, 7));

            Game.Do("call ZoneToolController.SetErase true");
            Game.Do("mouse left 2 3");
            Assert.Equal(0, zones.GetMask(cell));
        }
    }
}
