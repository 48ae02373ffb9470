/*
 * Drives the running game through the test host and asserts UI behaviour: alert stacking and
 * expiry, dock tabs, the zone paint tool, camera bounds, tooltips and the in-game menu. Each test
 * starts with Game.StartNew, acts through Game.Do command strings or direct calls, and reads
 * results from live components, the Commands.Show text dump or the active scene. Some effects only
 * show after Commands.RunFrames(1), so checks come after a frame has run.
 */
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
        /// <summary>
        /// Counts visible alerts as active-in-hierarchy objects carrying an AlertItemUI; destroyed
        /// objects still in the list compare equal to null and are skipped.
        /// </summary>
        private static int AlertCount() => PlayerLoop.AllGameObjects().Count(g => g != null && g.activeInHierarchy && g.GetComponent<AlertItemUI>() != null);

        [Fact]
        public void AlertsStackDropRepeatsExpireAndSelectTheirCell()
        {
            Game.StartNew();
            var alerts = Game.Get<AlertStackUI>();

            alerts.Push(new AlertData { Type = AlertType.Fire, Message = "Fire A", HasCell = true, Cell = new Vector3Int(2, 2, 0) });
            // Same type and same cell as the first fire alert, so it is dropped rather than
            // stacked: the count stays 1 and its text never appears.
            alerts.Push(new AlertData { Type = AlertType.Fire, Message = "Fire A again", HasCell = true, Cell = new Vector3Int(2, 2, 0) });
            Assert.Equal(1, AlertCount());
            Assert.DoesNotContain("Fire A again", Commands.Show());

            for (int i = 0; i < 8; i++)
                alerts.Push(new AlertData { Type = AlertType.MissionComplete, Message = $"Mission {i}" });
            Commands.RunFrames(1);
            // Eight more alerts against a cap of six leave six visible, and "Fire A", the oldest,
            // is the one pushed out.
            Assert.Equal(6, AlertCount());
            Assert.DoesNotContain("Fire A", Commands.Show());

            // Clicking an alert dismisses it, so one frame later the count falls from 6 to 5.
            Game.Do("click Mission 7");
            Commands.RunFrames(1);
            Assert.Equal(5, AlertCount());

            alerts.Push(new AlertData { Type = AlertType.Fire, Message = "Fire B", HasCell = true, Cell = new Vector3Int(4, 5, 0) });
            // An alert with HasCell set moves the selection to its cell when clicked.
            Game.Do("click Fire B");
            Commands.RunFrames(1);
            Assert.Equal(new Vector3Int(4, 5, 0), Game.Get<SelectionManager>().SelectedCell);

            // Nine seconds of game time outlasts every alert still showing, so none remain.
            Game.Run(9f);
            Assert.Equal(0, AlertCount());
        }

        [Fact]
        public void DebugHotkeysPushTestAlerts()
        {
            Game.StartNew();
            // Each hotkey pushes one test alert; both texts must show up.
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

            // Tab 3 opens the Missions panel.
            Game.Do("call DockTabsUI.SetTab 3");
            Assert.Equal(DockTab.Missions, dock.Current);
            Assert.True(dock.transform.Find("panelMissions").gameObject.activeSelf);
            // Picking another tab hides the open panel before showing the new one.
            Game.Do("call DockTabsUI.SetTab 0");
            Assert.False(dock.transform.Find("panelMissions").gameObject.activeSelf);
            Assert.True(dock.transform.Find("panelBuild").gameObject.activeSelf);
            Game.Do("call DockTabsUI.SetTab 0");
            // Pressing the open tab again closes it, and Current becomes the out-of-range value -1
            // meaning no tab.
            Assert.Equal((DockTab)(-1), dock.Current);
            Assert.False(dock.transform.Find("panelBuild").gameObject.activeSelf);
        }

        [Fact]
        public void ZoneToolPaintsAndErasesOnlyWithTheZonesTabOpen()
        {
            Game.StartNew();
            var zones = Game.Get<ZoneManager>();
            var cell = new Vector3Int(2, 3, 0);

            // With no tab open a left click paints nothing.
            Game.Do("mouse left 2 3");
            Assert.False(zones.HasZone(cell, ZoneType.Cargo));

            Game.Do("call DockTabsUI.SetTab 2");
            Game.Do($"call ZoneToolController.SetActiveZone {(int)ZoneType.RestrictedAccess}");
            Game.Do("mouse left 2 3");
            Game.Do("mouse left 20 20");
            Assert.True(zones.HasZone(cell, ZoneType.RestrictedAccess));
            Assert.False(zones.HasZone(new Vector3Int(20, 20, 0), ZoneType.RestrictedAccess));
            // A restricted cell blocks crew 7 until that crew is explicitly allowed on it.
            Assert.False(zones.IsCellAllowedForCrew(cell, 7));
            zones.SetRestrictedAllowed(cell, 7, true);
            Assert.True(zones.IsCellAllowedForCrew(cell, 7));

            Game.Do("call ZoneToolController.SetErase true");
            Game.Do("mouse left 2 3");
            // Erase clears the whole mask, leaving 0 rather than only the active zone type.
            Assert.Equal(0, zones.GetMask(cell));
        }

        [Fact]
        public void TheCameraPansZoomsDragsAndStaysInsideTheGrid()
        {
            Game.StartNew();
            var cam = Camera.main;
            var ppc = cam.GetComponent<UnityEngine.U2D.PixelPerfectCamera>();
            float x = cam.transform.position.x;

            Game.Do("key d");
            Assert.True(cam.transform.position.x > x);
            int ppu = ppc.assetsPPU;
            Game.Do("mouse wheel 1");
            // A wheel step up raises assetsPPU, which zooms in.
            Assert.True(ppc.assetsPPU > ppu);
            float y = cam.transform.position.y;
            Game.Do("mouse drag 20 15 20 10");
            // Dragging the pointer down from y 15 to y 10 moves the camera up.
            Assert.True(cam.transform.position.y > y);

            // Snapping far outside clamps the camera so its view edge sits at 80; e.g.
            // orthographicSize 10 and aspect 1.6 give y 70 and x 80 - 16 = 64, checked to three
            // decimals.
            Game.Do("call CameraController2D.SnapTo 500,500");
            Assert.Equal(80f - cam.orthographicSize, cam.transform.position.y, 3);
            Assert.Equal(80f - cam.orthographicSize * cam.aspect, cam.transform.position.x, 3);
        }

        [Fact]
        public void TooltipsShowTheirTextWhileHovered()
        {
            Game.StartNew();
            // The null event data is enough to trigger show and hide on the trigger.
            Game.Do("call TooltipTriggerUI.OnPointerEnter null");
            Assert.Contains("label: Build: place structures on the grid", Commands.Show());
            Game.Do("call TooltipTriggerUI.OnPointerExit null");
            Assert.DoesNotContain("label:", Commands.Show());
        }

        [Fact]
        public void TheInGameMenuClosesOnEscapeOrAClickOutside()
        {
            Game.StartNew();
            Game.Do("call MainMenu.OpenMenu");
            // The menu is given 0.2 s to appear before its Save label is checked.
            Game.Run(0.2f);
            Assert.Contains("Label: Save", Commands.Show());
            Game.Do("key escape");
            Assert.DoesNotContain("Label: Save", Commands.Show());

            Game.Do("call MainMenu.OpenMenu");
            Game.Run(0.2f);
            // A click outside the menu closes it, just as Escape does.
            Game.Do("mouse left 3 3");
            Assert.DoesNotContain("Label: Save", Commands.Show());

            Game.Do("call MainMenu.OpenMenu");
            Game.Run(0.2f);
            Game.Do("click Main Menu");
            // The scene switch is only visible after one more frame.
            Commands.RunFrames(1);
            Assert.Equal("MainMenu", PlayerLoop.ActiveScene);
        }
    }
}
