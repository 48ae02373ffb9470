/*
 * Drives the build system through a freshly started game and checks what each step leaves behind.
 * Each test calls Game.StartNew, then acts either through UI commands passed to Game.Do (tab
 * switches, button clicks, mouse presses on grid cells) or straight through BuildController. It
 * then checks grid cells, open job tasks, tilemap tiles, rooms and the text returned by
 * Commands.Show. The private helpers look up shared game objects through Game.Get on every access,
 * so they only work after StartNew has run in the same test. WallInTheStarterFloor encloses one
 * room, and several tests build on it to check room volume, leaks, hull sealing and the launch
 * checklist.
 */
using System.Collections.Generic;
using System.Linq;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Save;
using Brarinix.Build;
using Brarinix.Grid;
using Brarinix.Host;
using Brarinix.Jobs;
using Brarinix.Sim;
using Brarinix.UI;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Brarinix.Tests
{
    public class BuildTests
    {
        private static Vector3Int C(int x, int y) => new Vector3Int(x, y, 0);
        /// <summary>
        /// Each access asks Game.Get again, so after Game.StartNew these helpers point at the new
        /// game's objects rather than at those of an earlier test.
        /// </summary>
        private static BuildController BuildCtl => Game.Get<BuildController>();
        private static GridData Grid => BuildCtl.Grid;
        private static System.Collections.Generic.IReadOnlyDictionary<int, RoomData> Rooms => Game.Get<OxygenSim>().Rooms;
        private static void Build(string id, int x, int y) => WorldTests.Build(id, x, y);
        /// <summary>
        /// Returns null when no open task sits on the cell. SingleOrDefault throws if two open
        /// tasks share the cell, so a duplicate blueprint would fail the test here.
        /// </summary>
        private static JobTask TaskAt(Vector3Int cell) => Game.Get<JobManager>().Tasks.SingleOrDefault(t => t.Cell == cell && t.IsOpen);
        /// <summary>
        /// Finds the first live scene object with exactly this name and reads the tile's name, or
        /// null when the cell holds no tile. First throws if no object has that name.
        /// </summary>
        private static string TileAt(string tilemap, Vector3Int cell) =>
            PlayerLoop.AllGameObjects().First(g => g != null && g.name == tilemap).GetComponent<Tilemap>().GetTile(cell)?.name;

        /// <summary>Walls on the starter floor's left and bottom rows and just outside its other two sides leave a 6×6 room
        /// (1..6) whose stacks have room; the door goes at (3,0).</summary>
        private static void WallInTheStarterFloor(bool withDoor)
        {
            // i runs over 0..7, so the four arrays cover row 0, row 7, column 0 and column 7.
            // Distinct drops a cell that appears twice for one i, such as C(0,0) when i is 0.
            // Cells that are already walls are skipped, and with a door (3,0) is left open for it.
            // What remains inside is x and y 1..6, which is 6×6 = 36 tiles, the room volume
            // asserted later.
            for (int i = 0; i < 8; i++)
                foreach (var c in new[] { C(i, 0), C(i, 7), C(0, i), C(7, i) }.Distinct())
                    if (Grid.GetCell(c).Type != CellType.Wall && !(withDoor && c == C(3, 0)))
                        Build("Wall", c.x, c.y);
            if (withDoor) Build("Door", 3, 0);
        }

        [Fact]
        public void ThePalettePlacesBlueprintsOnValidCellsWhichBuildIntoJoinedWalls()
        {
            Game.StartNew();
            // Tab 0 is the build dock, and OpenStructure lists the structure category whose names
            // are checked next.
            Game.Do("call DockTabsUI.SetTab 0");
            Game.Do("call BuildDockUI.OpenStructure");
            string shown = Commands.Show();
            // Pins the listing order by comparing where each item's name appears in the shown
            // text.
            Assert.True(shown.IndexOf("Name: Door") < shown.IndexOf("Name: Floor") && shown.IndexOf("Name: Scaffold") < shown.IndexOf("Name: Wall"));

            Game.Do("click Wall");
            // Clicking (3,7) twice must not add a second task, and (-3,2) is refused. Only (3,7)
            // and (4,7) end up as open BuildWall tasks, which is the count of 2 checked below.
            Game.Do("mouse left 3 7");
            Game.Do("mouse left 3 7");
            Game.Do("mouse left 4 7");
            Game.Do("mouse left -3 2");
            Assert.Equal(TaskType.BuildWall, TaskAt(C(3, 7)).Type);
            // A wall blueprint asks for 2 Alloys.
            Assert.Equal(2, TaskAt(C(3, 7)).Materials[Core.ResourceType.Alloys]);
            Assert.Equal("Blueprint", TileAt("blueprintTilemap", C(3, 7)));
            Assert.Equal(2, Game.Get<JobManager>().Tasks.Count(t => t.IsOpen && t.Type == TaskType.BuildWall));
            // Once tab 2 is active, a left click on (5,7) no longer places the selected wall.
            Game.Do("call DockTabsUI.SetTab 2");
            Game.Do("mouse left 5 7");
            Assert.Null(TaskAt(C(5, 7)));

            // CompleteBlueprint returns true when the blueprint turns into a wall.
            Assert.True(BuildCtl.CompleteBlueprint(C(3, 7)));
            Assert.True(BuildCtl.CompleteBlueprint(C(4, 7)));
            Assert.Equal(CellType.Wall, Grid.GetCell(C(3, 7)).Type);
            // The two walls touch, so each gets a different joined tile name instead of one shared
            // wall tile.
            Assert.Equal(("Wall2", "Wall8"), (TileAt("floorTilemap", C(3, 7)), TileAt("floorTilemap", C(4, 7))));
            // Finishing the blueprint clears its blueprint tile and closes its task.
            Assert.Null(TileAt("blueprintTilemap", C(3, 7)));
            Assert.Null(TaskAt(C(3, 7)));
        }

        [Fact]
        public void ThePaletteShowsACategoryAPageAtATime()
        {
            Game.StartNew();
            Game.Do("call DockTabsUI.SetTab 0");
            // Sets the private itemsPerPage field to 2 before the category opens, so the paging
            // below is computed with two items per page.
            SceneField(Game.Get<BuildDockUI>(), "itemsPerPage", 2);
            Game.Do("call BuildDockUI.OpenLifeSupport");
            // With two items per page the life-support category spans 3 pages. Two clicks on next
            // reach the last page, which holds Water Pump but not Hydroponics Bay.
            Assert.Contains("pageText: 1/3", Commands.Show());
            Game.Do("click nextPageButton");
            Game.Do("click nextPageButton");
            Commands.RunFrames(1);
            string shown = Commands.Show();
            Assert.Contains("pageText: 3/3", shown);
            Assert.Contains("Name: Water Pump", shown);
            Assert.DoesNotContain("Name: Hydroponics Bay", shown);
        }

        /// <summary>
        /// Writes a private instance field by reflection. An unknown name makes GetField return
        /// null, and the SetValue call then throws a NullReferenceException.
        /// </summary>
        private static void SceneField(object target, string name, object value) =>
            target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

        [Fact]
        public void TheContextMenuCancelsDeconstructsSealsAndReprioritises()
        {
            Game.StartNew();
            // Places the blueprint at priority 3. This is the starting value that the plus and
            // minus buttons below move to 4 and back.
            BuildCtl.TryPlaceBlueprint(C(3, 7), BuildCtl.FindBuildItemById("Wall"), 3, -1);
            var task = TaskAt(C(3, 7));

            Game.Do("mouse right 3 7");
            Game.Do("click priorityPlusButton");
            // The priority button changes both the cell's BlueprintPriority and the task's
            // Priority together.
            Assert.Equal((4, 4), (Grid.GetCell(C(3, 7)).BlueprintPriority, task.Priority));
            Game.Do("mouse left 3 7");
            Game.Do("click priorityMinus");
            Assert.Equal((3, 3), (Grid.GetCell(C(3, 7)).BlueprintPriority, task.Priority));
            Game.Do("mouse right 3 7");
            Game.Do("click cancelBlueprintButton");
            Assert.False(Grid.GetCell(C(3, 7)).HasBlueprint);
            // Cancelling removes the blueprint and marks the same JobTask object, captured
            // earlier, as cancelled.
            Assert.True(task.Cancelled);

            Build("Door", 3, 3);
            Game.Do("mouse right 3 3");
            Game.Do("click toggleDoorSealButton");
            Assert.True(Grid.GetCell(C(3, 3)).DoorSealed);
            // A sealed door is drawn with the DoorClosedV tile on the object tilemap.
            Assert.Equal("DoorClosedV", TileAt("objectTilemap", C(3, 3)));

            Game.Do("mouse right 3 3");
            Game.Do("click deconstructButton");
            var order = TaskAt(C(3, 3));
            // The context menu's deconstruct order is queued at priority 5.
            Assert.Equal((TaskType.Deconstruct, 5), (order.Type, order.Priority));
            // Deconstruction removes one layer at a time. The first pass removes the door and
            // leaves Floor, and a second request on the bare floor turns it into Scaffold.
            BuildCtl.CompleteDeconstruct(C(3, 3));
            Assert.Equal((CellType.Floor, ObjectType.None), (Grid.GetCell(C(3, 3)).Type, Grid.GetCell(C(3, 3)).Object));
            BuildCtl.RequestDeconstruct(C(3, 3), 5);
            BuildCtl.CompleteDeconstruct(C(3, 3));
            Assert.Equal(CellType.Scaffold, Grid.GetCell(C(3, 3)).Type);
        }

        [Fact]
        public void EnclosedFloorFormsAPressurisedRoomThatLeaksThroughAnOpenDoor()
        {
            Game.StartNew();
            // Before any walls are built, the starter room has at least one leak edge and the hull
            // is not enclosed.
            Assert.True(Rooms[0].LeakEdges > 0);
            Assert.False(ShipEnclosureChecker.IsFullyEnclosed(Grid));

            var world = Game.Get<Core.Resources.ResourceWorld>();
            int alloys = world.GetTotal(Core.ResourceType.Alloys);
            // Sums the stack amounts in cells with x > 0 and y > 0, which excludes row 0 and
            // column 0 where the new walls go.
            int Inside() => world.AllStacks().Where(st => st.Cell.x > 0 && st.Cell.y > 0).Sum(st => st.Amount);
            int inside = Inside();
            WallInTheStarterFloor(withDoor: true);
            Commands.RunFrames(1);
            // Walling keeps the alloy total unchanged, while the amount in the x > 0, y > 0 region
            // rises.
            Assert.Equal(alloys, world.GetTotal(Core.ResourceType.Alloys));
            Assert.True(Inside() > inside);
            var room = Rooms[Grid.GetCell(C(3, 3)).RoomId];
            // The volume is the 36 interior tiles, and the single leak edge is the open door at
            // (3,0).
            Assert.Equal((36, 1), (room.Volume, room.LeakEdges));
            // The door cell belongs to no room, so its RoomId is -1.
            Assert.Equal(-1, Grid.GetCell(C(3, 0)).RoomId);
            Assert.False(ShipEnclosureChecker.IsFullyEnclosed(Grid));

            Game.Do("mouse right 3 0");
            Game.Do("click toggleDoorSealButton");
            room = Rooms[Grid.GetCell(C(3, 3)).RoomId];
            // Sealing the door drops the leak edges to 0, and the room then reports 36 oxygen, one
            // unit per tile for its 36 tiles.
            Assert.Equal((0, 36f), (room.LeakEdges, room.Oxygen));
            Assert.True(ShipEnclosureChecker.IsFullyEnclosed(Grid));
            // One second of play passes before the hull text is checked.
            Game.Run(1f);
            Assert.Contains("txtHull: SEALED", Commands.Show());

            // OxygenPerTile is Oxygen divided by Volume: 10 / 36 ≈ 0.278, checked to 3 decimal
            // places. The room keeps the 10 that was set even after NotifyGridChanged.
            room.Oxygen = 10f;
            BuildCtl.NotifyGridChanged();
            Assert.Equal(10f / 36f, Rooms[Grid.GetCell(C(3, 3)).RoomId].OxygenPerTile, 3);
        }

        [Fact]
        public void OpenDoorsJoinRoomsForAirflowAndSealedOnesSplitThem()
        {
            Game.StartNew();
            // The wall along y = 3, with a door at (3,3), splits the interior into a room at rows
            // 1–2 and another at rows 4–6.
            WallInTheStarterFloor(withDoor: false);
            for (int x = 1; x < 7; x++)
                if (x != 3) Build("Wall", x, 3);
            Build("Door", 3, 3);

            // Copies the sim's read-only map into a Dictionary for the adjacency and diffusion
            // calls. RoomData is a class (its fields are set through the indexer below), so writes
            // reach the sim's own rooms.
            var rooms = Rooms.ToDictionary(kv => kv.Key, kv => kv.Value);
            int below = Grid.GetCell(C(3, 2)).RoomId, above = Grid.GetCell(C(3, 4)).RoomId;
            Assert.NotEqual(below, above);
            Assert.Contains(above, RoomAdjacency.BuildAdjacency(Grid, rooms)[below]);

            rooms[below].Oxygen = 0f;
            // With 0.15 as the rate, one diffusion step moves oxygen from the upper room through
            // the open door into the emptied room below.
            OxygenEqualiser.Diffuse(rooms, RoomAdjacency.BuildAdjacency(Grid, rooms), 0.15f);
            Assert.True(rooms[below].Oxygen > 0f);

            BuildCtl.ToggleDoorAt(C(3, 3));
            // Once the door is sealed, neither room has a neighbour, and the adjacency map is
            // empty.
            Assert.Empty(RoomAdjacency.BuildAdjacency(Grid, Rooms.ToDictionary(kv => kv.Key, kv => kv.Value)));
        }

        [Fact]
        public void TheAirlockSealsBothDoorsThenOpensOneAfterTheCycle()
        {
            Game.StartNew();
            // Lays a 1×2 floor at (3,7) and (3,8) so that the two airlock doors can stand next to
            // each other.
            BuildCtl.PlaceInitialFloorRect(C(3, 7), 1, 2);
            Build("Door", 3, 7);
            Build("Door", 3, 8);

            Game.Do("call AirlockController.CycleToEVA");
            // Starting the cycle seals both doors at once.
            Assert.True(Grid.GetCell(C(3, 7)).DoorSealed && Grid.GetCell(C(3, 8)).DoorSealed);
            // After the 2.2 s cycle, only (3,8) opens. Cycling back to inside reverses this,
            // leaving (3,8) sealed and (3,7) open.
            Game.Run(2.2f);
            Assert.Equal((true, false), (Grid.GetCell(C(3, 7)).DoorSealed, Grid.GetCell(C(3, 8)).DoorSealed));
            Game.Do("call AirlockController.CycleToInside");
            Game.Run(2.2f);
            Assert.Equal((false, true), (Grid.GetCell(C(3, 7)).DoorSealed, Grid.GetCell(C(3, 8)).DoorSealed));
        }

        [Fact]
        public void OverlaysColourRoomsAndShowOneNetworkAtATime()
        {
            Game.StartNew();
            // Maps every tilemap object by name. ToDictionary throws if two of them share a name.
            var tilemaps = PlayerLoop.AllGameObjects().Where(g => g != null && g.GetComponent<Tilemap>() != null).ToDictionary(g => g.name);
            var overlay = tilemaps["overlayTilemap"].GetComponent<Tilemap>();

            Game.Do("call OverlayController.SetRooms");
            // The room overlay paints the starter room's cell (2,2) but not (20,20). SetNone
            // clears it again and hides the water network.
            Assert.Equal("overlayTile", overlay.GetTile(C(2, 2))?.name);
            Assert.Null(overlay.GetTile(C(20, 20)));
            Game.Do("call OverlayController.SetWater");
            // Only the selected network's tilemap is active: water shows while power stays hidden.
            Assert.True(tilemaps["waterTilemap"].activeSelf);
            Assert.False(tilemaps["powerTilemap"].activeSelf);
            Game.Do("call OverlayController.SetNone");
            Assert.Null(overlay.GetTile(C(2, 2)));
            Assert.False(tilemaps["waterTilemap"].activeSelf);
        }

        [Fact]
        public void PlacementRulesFollowTheItemKind()
        {
            Game.StartNew();
            bool Can(string id, int x, int y) => BuildCtl.CanPlace(C(x, y), BuildCtl.FindBuildItemById(id));

            // Scaffold and Floor are accepted at (10,10) but refused at (2,2) on the starter
            // floor. Wire is accepted on both, but refused at (-1,2).
            Assert.True(Can("Scaffold", 10, 10) && !Can("Scaffold", 2, 2));
            Assert.True(Can("Floor", 10, 10) && !Can("Floor", 2, 2));
            Assert.True(Can("Wire", 10, 10) && Can("Wire", 2, 2) && !Can("Wire", -1, 2));
            Assert.False(Can("Reactor", 10, 10));
            // A bed built at (1,5) also takes (1,6), which records (1,5) as its root.
            Build("Bed", 1, 5);
            Assert.Equal((true, 1, 5), (Grid.GetCell(C(1, 6)).IsBed, Grid.GetCell(C(1, 6)).BedRootX, Grid.GetCell(C(1, 6)).BedRootY));
            // Both cells of the bed block a wall and a second bed.
            Assert.False(Can("Wall", 1, 6));
            Assert.False(Can("Bed", 2, 6));
            Build("Reactor", 2, 2);
            Build("Wire", 2, 2);
            // A cell that already holds a reactor and a wire takes neither a battery nor a wall.
            Assert.False(Can("Battery", 2, 2) || Can("Wall", 2, 2));
            // A bed blueprint at (4,4) already blocks a wall on (4,5) before the bed is built.
            Assert.True(BuildCtl.TryPlaceBlueprint(C(4, 4), BuildCtl.FindBuildItemById("Bed"), 3, -1));
            Assert.False(Can("Wall", 4, 5));

            // Deconstructing the bed's second cell also clears the object from its root cell
            // (1,5).
            BuildCtl.CompleteDeconstruct(C(1, 6));
            Assert.Equal(ObjectType.None, Grid.GetCell(C(1, 5)).Object);
            // The first deconstruct removes the reactor device and keeps the wire. The second
            // removes the wire, leaving plain Floor.
            BuildCtl.CompleteDeconstruct(C(2, 2));
            Assert.Equal((false, true), (BuildCtl.UtilityGrid.GetCell(C(2, 2)).hasDevice, BuildCtl.UtilityGrid.GetCell(C(2, 2)).hasWire));
            BuildCtl.CompleteDeconstruct(C(2, 2));
            Assert.False(BuildCtl.UtilityGrid.GetCell(C(2, 2)).AnyUtility);
            Assert.Equal(CellType.Floor, Grid.GetCell(C(2, 2)).Type);
        }

        [Fact]
        public void AWallOrBlockingObjectMovesTheStackItCoversToTheNearestCellWithRoomOrWaitsForRoom()
        {
            Game.StartNew();
            var world = Game.Get<ResourceWorld>();
            world.ApplySaveState(new List<SavedResourceStack> { new SavedResourceStack { type = ResourceType.Alloys, amount = 10, cell = C(1, 1) } });
            Build("Engine", 1, 1);
            Commands.RunFrames(1);
            var moved = world.AllStacks().Single().Cell;
            // A Manhattan distance of 1 from (1,1) means the covered stack moved to a direct
            // neighbour.
            Assert.Equal(1, Mathf.Abs(moved.x - 1) + Mathf.Abs(moved.y - 1));

            // Overwrites the cell with a fresh one, without calling NotifyGridChanged.
            void Set(Vector3Int c, CellType type) { var cd = CellData.CreateEmpty(); cd.Type = type; Grid.OverwriteCellData(c, cd); }
            // Walls every cell of the 7×7 block except the stack's cell, so the stack has nowhere
            // to move once it is walled over.
            for (int x = 0; x < 7; x++)
                for (int y = 0; y < 7; y++)
                    if (C(x, y) != moved) Set(C(x, y), CellType.Wall);
            Assert.True(BuildCtl.TryPlaceBlueprint(moved, BuildCtl.FindBuildItemById("Wall"), 3, -1));
            // With no free cell, completion fails, and both the blueprint and the stack stay on
            // the cell.
            Assert.False(BuildCtl.CompleteBlueprint(moved));
            Assert.True(Grid.GetCell(moved).HasBlueprint && world.HasStack(moved));

            // Opening (6,6) lets the wall complete. After a frame the whole stack of 10 sits
            // there.
            Set(C(6, 6), CellType.Floor);
            Assert.True(BuildCtl.CompleteBlueprint(moved));
            Commands.RunFrames(1);
            Assert.Equal((C(6, 6), 10), (world.AllStacks().Single().Cell, world.GetTotal(ResourceType.Alloys)));
        }

        [Fact]
        public void LaunchRefusesWithTheFirstUnmetReasonThenShowsTheSummary()
        {
            Game.StartNew();
            // CanLaunch reports one reason at a time, in this order: hull, then Command Core, then
            // Engine.
            Assert.Equal("Hull is not sealed.", LaunchChecklist.CanLaunch(Grid).reason);
            WallInTheStarterFloor(withDoor: false);
            Assert.Equal("Missing Command Core.", LaunchChecklist.CanLaunch(Grid).reason);
            Build("CommandCore", 1, 1);
            Assert.Equal("Missing Engine.", LaunchChecklist.CanLaunch(Grid).reason);
            Build("Engine", 5, 1);
            // With the core and engine in place, the launch is still refused and time keeps
            // running at scale 1. It only goes through once Hydroponics is built.
            Game.Do("call LaunchController.TryLaunch");
            Assert.Equal(1f, Time.timeScale);
            Build("Hydroponics", 3, 4);

            Game.Do("call LaunchController.TryLaunch");
            Game.Run(1f);
            // A successful launch pauses time and shows the summary with score, rating band and
            // breakdown.
            Assert.Equal(0f, Time.timeScale);
            string shown = Commands.Show();
            Assert.Contains("txtOverallScore:", shown);
            Assert.Contains("txtRatingBand:", shown);
            Assert.Contains("txtBreakdown:", shown);
        }
    }
}
