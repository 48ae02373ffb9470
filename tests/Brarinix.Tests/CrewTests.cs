/*
 * Drives crew behaviour through a freshly started game. It covers pawns hauling alloys and
 * building walls, the inspector panels, crop growth, bed assignment, suffocation outside rooms,
 * missions, the task list, JobManager's task choice, morale breaks and pathfinding. Most tests
 * change the world directly with Edit or PlaceObject, let simulated time pass with Game.Run, and
 * then check cells, tasks, resources, crew fields and the text from Commands.Show. The helpers
 * look up objects through Game.Get on every access, so they need Game.StartNew first. Pawn ids
 * passed to JobManager come from Id, the pawn's GameObject instance id, which is also the key for
 * task holders, owners and sleep entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarinix.Agents;
using Brarinix.Build;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Jobs;
using Brarinix.Save;
using Brarinix.Sim;
using Brarinix.Zones;
using TMPro;
using UnityEngine;
using Commands = Brarinix.Host.Commands;

namespace Brarinix.Tests
{
    public class CrewTests
    {
        private static Vector3Int C(int x, int y) => new Vector3Int(x, y, 0);
        private static CrewManager Crew => Game.Get<CrewManager>();
        /// <summary>
        /// Here Build is the BuildController, not a build helper method.
        /// </summary>
        private static BuildController Build => Game.Get<BuildController>();
        private static JobManager Jobs => Game.Get<JobManager>();
        private static ResourceWorld World => Game.Get<ResourceWorld>();
        private static CellData Cell(Vector3Int c) => Build.Grid.GetCell(c);
        private static int Id(CrewRuntime r) => r.Pawn.gameObject.GetInstanceID();

        private static void Edit(Vector3Int cell, Func<CellData, CellData> change)
        {
            // The cell is overwritten first and NotifyGridChanged is called afterwards, so
            // anything rebuilt from the grid sees the new cell.
            Build.Grid.OverwriteCellData(cell, change(Cell(cell)));
            Build.NotifyGridChanged();
        }

        private static void PlaceObject(Vector3Int cell, ObjectType type, string itemId = null, bool blocksWalk = false) =>
            Edit(cell, cd => { cd.Object = type; cd.ObjectItemId = itemId; cd.ObjectBlocksWalk = blocksWalk; return cd; });

        /// <summary>Walls off the starter floor's corner cell (0,0): a pocket that no pawn can enter or leave.</summary>
        private static void WallOffTheCorner()
        {
            // Walls (1,0), (0,1) and the diagonal (1,1), which cuts (0,0) off from the rest of the
            // floor.
            foreach (var c in new[] { C(1, 0), C(0, 1), C(1, 1) }) Edit(c, cd => { cd.Type = CellType.Wall; return cd; });
        }

        private static void PlaceWallBlueprints(params Vector3Int[] cells)
        {
            // Opens the structure palette, selects Wall and left-clicks each cell, the same path a
            // player would use.
            Game.Do("call DockTabsUI.SetTab 0");
            Game.Do("call BuildDockUI.OpenStructure");
            Game.Do("click Wall");
            foreach (var c in cells) Game.Do($"mouse left {c.x} {c.y}");
        }

        [Fact]
        public void WallBlueprintsAreBuiltByPawnsFromHauledAlloys()
        {
            Game.StartNew();
            WallOffTheCorner();
            // One 10-alloy stack is sealed in the walled-off corner, and only the stack at (6,6)
            // can be reached.
            World.ApplySaveState(new List<SavedResourceStack>
            {
                new SavedResourceStack { type = ResourceType.Alloys, amount = 10, cell = C(0, 0) },
                new SavedResourceStack { type = ResourceType.Alloys, amount = 10, cell = C(6, 6) }
            });
            // Every pawn starts at (0,2), outside the sealed pocket.
            foreach (var r in Crew.CrewRuntime) r.Pawn.PlaceAt(C(0, 2));
            int alloys = World.GetTotal(ResourceType.Alloys);

            PlaceWallBlueprints(C(7, 3), C(7, 4));
            // Each of the two wall blueprints asks for 2 Alloys.
            Assert.Equal(2, Jobs.Tasks.Count(t => t.Type == TaskType.BuildWall && t.Materials[ResourceType.Alloys] == 2));
            Game.Run(15);

            Assert.Equal(CellType.Wall, Cell(C(7, 3)).Type);
            Assert.Equal(CellType.Wall, Cell(C(7, 4)).Type);
            // Exactly the 4 alloys the two walls need are used up. All tasks are then gone, and no
            // pawn is left carrying anything.
            Assert.Equal(alloys - 4, World.GetTotal(ResourceType.Alloys));
            Assert.Empty(Jobs.Tasks);
            Assert.All(Crew.CrewRuntime, r => Assert.True(r.Pawn.GetComponent<PawnInventory>().IsEmpty));

            // With Wall still selected, clicking the finished wall adds no new task.
            Game.Do("mouse left 7 3");
            Assert.Empty(Jobs.Tasks);
        }

        [Fact]
        public void ClickingAPawnShowsItsCrewMemberInTheInspector()
        {
            Game.StartNew();
            PlaceObject(C(1, 1), ObjectType.Hydroponics);
            Game.Do("call SelectionManager.SelectCell 1,1");
            // After the hydroponics cell is selected, clicking on a pawn's cell switches the
            // inspector to that crew member's name, age and skills.
            foreach (var r in Crew.CrewRuntime.Take(2))
            {
                Game.Do($"mouse left {r.Pawn.Cell.x} {r.Pawn.Cell.y}");
                string shown = Commands.Show();
                Assert.Contains($"{r.Data.Name} (Age {r.Data.Age})", shown);
                Assert.Contains($"CON: {r.Data.Construction}  ENG: {r.Data.Engineering}", shown);
                Assert.Contains($"AGR: {r.Data.Agriculture}  MED: {r.Data.Medical}", shown);
            }
            Game.Do("call SelectionManager.SelectCell 1,1");
            // With the bay selected again, pressing c shows the crew summary for 8 living crew and
            // hides the hydroponics panel.
            Game.Do("key c");
            Assert.Contains("Crew alive: 8", Commands.Show());
            Assert.DoesNotContain("hydroStatusText", Commands.Show());
        }

        [Fact]
        public void ACropSetInTheInspectorIsPlantedGrownAndHarvestedIntoFood()
        {
            Game.StartNew();
            Game.Get<Phase1Manager>().enabled = false;
            var bay = C(1, 1);
            PlaceObject(bay, ObjectType.Hydroponics);
            Game.Do("call SelectionManager.SelectCell 1,1");
            // Setting crop 1 and then crop 0 leaves the bay unplanted after 5 s. Setting crop 1
            // again gets "algae" planted.
            Game.Do("pick hydroCropDropdown 1");
            Game.Do("click hydroSetCropButton");
            Game.Do("pick hydroCropDropdown 0");
            Game.Do("click hydroSetCropButton");
            Game.Run(5);
            Assert.False(Cell(bay).HydroPlanted);
            Game.Do("pick hydroCropDropdown 1");
            Game.Do("click hydroSetCropButton");
            Game.Run(5);
            Assert.Equal("algae", Cell(bay).HydroCropId);
            Assert.True(Cell(bay).HydroPlanted);

            int food = World.GetTotal(ResourceType.RawFood);
            var hydro = Game.Get<HydroponicsSim>();
            var stages = new List<GrowthStage>();
            // Runs at most 10 days and stops once the bay is harvested. Each day the crop is
            // ticked and 3 s pass so pawns can act.
            for (int day = 0; day < 10 && Cell(bay).HydroPlanted; day++)
            {
                hydro.TickDay();
                stages.Add(Cell(bay).HydroStage);
                Game.Run(3);
            }

            Assert.Contains(GrowthStage.Young, stages);
            Assert.Contains(GrowthStage.Mature, stages);
            // A harvest adds 5 RawFood and resets the bay to Seed with nothing planted.
            Assert.Equal(food + 5, World.GetTotal(ResourceType.RawFood));
            Assert.False(Cell(bay).HydroPlanted);
            Assert.Equal(GrowthStage.Seed, Cell(bay).HydroStage);
        }

        [Fact]
        public void BedsAreAssignedInTheInspectorAndSleepFollowsThem()
        {
            Game.StartNew();
            var bed = C(0, 5);
            // Writes a two-cell bed over (0,5) and (0,6), both rooted at (0,5).
            foreach (var c in new[] { C(0, 5), C(0, 6) })
                Edit(c, cd => { cd.Object = ObjectType.Bed; cd.ObjectItemId = "Bed"; cd.IsBed = true; cd.BedRootX = 0; cd.BedRootY = 5; return cd; });
            var sleeper = Crew.Crew[0];
            var other = Crew.Crew[1];
            // With no bed, a day's tick leaves Sleep below 1.
            Crew.TickDay();
            Assert.True(sleeper.Sleep < 1f);

            // Selecting the bed's second cell opens its panel. Dropdown index 1 picks Crew[0], and
            // the cell then stores that member's Name.GetHashCode().
            Game.Do("call SelectionManager.SelectCell 0,6");
            Game.Do("pick crewDropdown 1");
            Game.Do("click assignCrewButton");
            Assert.Equal(bed, sleeper.AssignedBedCell);
            Assert.Equal(sleeper.Name.GetHashCode(), Cell(bed).BedAssignedCrewId);

            Crew.TickDay();
            // With an assigned bed, the next day's tick restores Sleep to exactly 1, while the
            // other member stays lower.
            Assert.Equal(1f, sleeper.Sleep);
            Assert.True(other.Sleep < sleeper.Sleep);

            // Unassigning sets the cell's crew id back to -1, so the next day's tick again leaves
            // Sleep below 1.
            Game.Do("click unassignCrewButton");
            Assert.False(sleeper.HasBed);
            Assert.Equal(-1, Cell(bed).BedAssignedCrewId);
            Crew.TickDay();
            Assert.True(sleeper.Sleep < 1f);
        }

        [Fact]
        public void APawnOutsideAnyRoomDrainsItsSuitAndSuffocates()
        {
            Game.StartNew();
            var victim = Crew.CrewRuntime[0];
            var second = Crew.CrewRuntime[1];
            // A single Scaffold cell at (8,3) lies outside every room. Both pawns are placed on
            // it.
            Edit(C(8, 3), cd => { cd.Type = CellType.Scaffold; return cd; });
            victim.Pawn.PlaceAt(C(8, 3));
            second.Pawn.PlaceAt(C(8, 3));

            Game.Run(18);
            Assert.Equal(-1, victim.Pawn.CurrentRoomId());
            Assert.Equal(0f, victim.Data.Breath);
            // After 18 s outside, breath is gone and the suit oxygen is somewhere between 0.6 and
            // 0.72.
            Assert.InRange(victim.Data.SuitOxygen, 0.6f, 0.72f);

            while (victim.Data.IsAlive && Time.time < 70f) Game.Run(0.1f);
            Assert.False(victim.Data.IsAlive);
            Assert.False(victim.Pawn.gameObject.activeSelf);
            Assert.True(Crew.TotalDeaths >= 1);
            // AliveCount must equal the crew count minus TotalDeaths. Both pawns' death messages
            // appear.
            Assert.Equal(Crew.Crew.Count - Crew.TotalDeaths, Crew.AliveCount);
            Assert.Contains($"{victim.Data.Name} died: Suffocated", Commands.Show());
            Assert.Contains($"{second.Data.Name} died: Suffocated", Commands.Show());
        }

        [Fact]
        public void AMissionFromThePanelLeavesWithItsCrewAndReturnsWithRewards()
        {
            Game.StartNew();
            Game.Get<Phase1Manager>().enabled = false;
            // Places a walk-blocking Command Core object at (3,6).
            PlaceObject(C(3, 6), ObjectType.Command, "CommandCore", blocksWalk: true);
            int alloys = World.GetTotal(ResourceType.Alloys);
            var missions = Game.Get<MissionManager>();

            Game.Do("call DockTabsUI.SetTab 3");
            // Pressing start before any crew entry is chosen creates no task.
            Game.Do("click startMissionButton");
            Assert.Empty(Jobs.Tasks);
            Game.Do("click crewEntry(Clone)");
            Game.Do("click startMissionButton");
            var member = Crew.Crew[0];
            // Starting with one chosen member queues exactly one personal LaunchMission task, and
            // that member is no longer offered by GetFirstAvailableCrew.
            Assert.Single(Jobs.Tasks, t => t.Type == TaskType.LaunchMission && t.IsPersonal);
            Assert.NotSame(member, Crew.GetFirstAvailableCrew());

            Game.Run(8);
            Assert.Single(missions.ActiveMissions);
            Assert.True(member.IsOnMission);
            Assert.False(Crew.GetPawnFor(member).gameObject.activeSelf);
            // After 8 s the member has left on a 10-day mission, and their pawn is hidden.
            Assert.Contains("Mission launched: Foundry Ruins (10d)", Commands.Show());
            Assert.NotSame(member, Crew.GetFirstAvailableCrew());

            // Ten new days bring the member back with their pawn shown again and 60 more Alloys.
            for (int day = 1; day <= 10; day++) missions.OnNewDay(day);
            Assert.Empty(missions.ActiveMissions);
            Assert.False(member.IsOnMission);
            Assert.True(Crew.GetPawnFor(member).gameObject.activeSelf);
            Assert.Equal(alloys + 60, World.GetTotal(ResourceType.Alloys));

            // One of two called to a launch dies on the way: the other leaves alone. The same when the other was already waiting.
            int site = missions.MissionSites[0].siteId;
            var (first, dies) = (Crew.Crew[1], Crew.Crew[2]);
            Assert.True(missions.RequestMissionFromSite(site, 10, new List<CrewMember> { first, dies }));
            Crew.KillCrewMember(dies, "Test");
            Game.Run(8);
            Assert.True(first.IsOnMission);

            var (waits, late) = (Crew.Crew[3], Crew.Crew[4]);
            // A break lasting 1000 s keeps late from joining, so waits does not leave during the 8
            // s. After late dies, the next day sends waits out alone.
            late.BreakUntil = Time.time + 1000f;
            Assert.True(missions.RequestMissionFromSite(site, 10, new List<CrewMember> { waits, late }));
            Game.Run(8);
            Assert.False(waits.IsOnMission);
            Crew.KillCrewMember(late, "Test");
            missions.OnNewDay(11);
            Assert.True(waits.IsOnMission);
        }

        [Fact]
        public void TheTaskListShowsEveryOpenTaskAsALine()
        {
            Game.StartNew();
            PlaceWallBlueprints(C(12, 9), C(12, 10));
            Game.Do("call DockTabsUI.SetTab 1");
            Game.Run(0.5f);

            string shown = Commands.Show();
            Assert.Contains("Tasks (2)", shown);
            // Each open task appears as one line. Priority 3 is the default priority from the
            // palette.
            Assert.Contains("BuildWall @ (12,9) P3 free 0.0/2.0s", shown);
            Assert.Contains("BuildWall @ (12,10) P3 free 0.0/2.0s", shown);

            // Cancelling one blueprint drops the count in the header to 1.
            Game.Do("call BuildController.CancelBlueprintAt 12,9");
            Game.Run(0.5f);
            Assert.Contains("Tasks (1)", Commands.Show());
        }

        [Fact]
        public void ATaskSleepsForThePawnThatCannotReachItTheFloatingLabelSaysSoAndAnotherPawnBuildsIt()
        {
            Game.StartNew();
            WallOffTheCorner();
            var shutIn = Crew.CrewRuntime[0];
            shutIn.Pawn.PlaceAt(C(0, 0));
            Build.TryPlaceBlueprint(C(7, 3), Build.FindBuildItemById("Wall"), 3, -1);
            var task = Jobs.Tasks.Single();
            // The shut-in pawn is given the task first, even though it cannot reach it.
            Assert.Same(task, Jobs.RequestTask(Id(shutIn), shutIn.Data, C(0, 0)));
            Game.Run(0.1f);

            // After the failed attempt, the task sleeps for that pawn and is not held by it, and a
            // "Can't reach" label appears.
            Assert.True(task.SleepUntil[Id(shutIn)] > Time.time);
            Assert.NotEqual(Id(shutIn), task.HolderPawnId);
            Assert.Contains("FloatLabelUI: Can't reach", Commands.Show());
            var label = UnityEngine.PlayerLoop.AllGameObjects().Single(g => g.activeInHierarchy && g.name == "FloatLabelUI").GetComponent<TextMeshProUGUI>();
            // By 0.8 s the label is fading, so its alpha is between 0.1 and 0.9. By 1.8 s it has
            // gone, and another pawn finishes the wall within the next 4 s.
            Game.Run(0.8f);
            Assert.InRange(label.color.a, 0.1f, 0.9f);
            Game.Run(1f);
            Assert.DoesNotContain("Can't reach", Commands.Show());
            Game.Run(4f);
            Assert.Equal(CellType.Wall, Cell(C(7, 3)).Type);
        }

        [Fact]
        public void TasksGoToTheHighestPriorityThenTheNearest()
        {
            Game.StartNew();
            var pawns = Crew.CrewRuntime;
            var from = pawns[0].Pawn.Cell;
            // low is at the pawn's own cell with priority 3. farHigh is 30 cells away and nearHigh
            // 2 cells away, both with priority 5.
            var low = new JobTask(TaskType.Deconstruct, from, null, 3);
            var farHigh = new JobTask(TaskType.Deconstruct, from + C(30, 0), null, 5);
            var nearHigh = new JobTask(TaskType.Deconstruct, from + C(2, 0), null, 5);
            foreach (var t in new[] { low, farHigh, nearHigh }) Jobs.AddTask(t);

            // Asking twice gives the same pawn the task it already holds, not a second one.
            Assert.Same(nearHigh, Jobs.RequestTask(Id(pawns[0]), pawns[0].Data, from));
            Assert.Same(nearHigh, Jobs.RequestTask(Id(pawns[0]), pawns[0].Data, from));
            // With nearHigh held, the next pawn gets farHigh. low, at distance 0, comes only after
            // both priority-5 tasks are taken, so priority wins over distance.
            Assert.Same(farHigh, Jobs.RequestTask(Id(pawns[1]), pawns[1].Data, from));
            Assert.Same(low, Jobs.RequestTask(Id(pawns[2]), pawns[2].Data, from));
            // Once all three tasks are held, a fourth pawn gets nothing.
            Assert.Null(Jobs.RequestTask(Id(pawns[3]), pawns[3].Data, from));
            Assert.Equal(Id(pawns[1]), farHigh.HolderPawnId);
        }

        [Fact]
        public void PersonalSkilledAndSleepingTasksGoOnlyToWhoMayTakeThem()
        {
            Game.StartNew();
            var pawns = Crew.CrewRuntime;
            // Picks a member whose Agriculture is higher than their Construction.
            var grower = pawns.First(r => r.Data.Agriculture > r.Data.Construction);
            var other = pawns.First(r => r != grower);
            var cell = grower.Pawn.Cell;

            // A personal task owned by grower is refused to any other pawn.
            var personal = new JobTask(TaskType.LaunchMission, cell, null, 8) { IsPersonal = true, OwnerPawnId = Id(grower) };
            Jobs.AddTask(personal);
            Assert.Null(Jobs.RequestTask(Id(other), other.Data, cell));
            Assert.Same(personal, Jobs.RequestTask(Id(grower), grower.Data, cell));
            personal.Complete();

            // Both tasks require grower's Agriculture level. Grower gets plant despite its lower
            // priority, because their Construction is below that level.
            var build = new JobTask(TaskType.BuildWall, cell, null, 3, requiredSkill: grower.Data.Agriculture);
            var plant = new JobTask(TaskType.PlantCrop, cell, null, 2, requiredSkill: grower.Data.Agriculture);
            Jobs.AddTask(build);
            Jobs.AddTask(plant);
            Assert.Same(plant, Jobs.RequestTask(Id(grower), grower.Data, cell));
            plant.Complete();

            // The build task is cancelled so it no longer competes. Both new tasks then sleep for
            // other, which therefore gets nothing.
            build.Cancel();
            var asleep = new JobTask(TaskType.Deconstruct, cell, null, 1) { SleepUntil = { [Id(other)] = Time.time + 10f } };
            var far = new JobTask(TaskType.Deconstruct, cell + C(5, 0), null, 1) { SleepUntil = { [Id(other)] = Time.time + 10f } };
            Jobs.AddTask(asleep);
            Jobs.AddTask(far);
            Assert.Null(Jobs.RequestTask(Id(other), other.Data, cell));
            // Waking within 2 cells of cell reaches asleep but not far, which is 5 cells away and
            // keeps its sleep entry.
            Jobs.WakeTasksNear(cell, 2);
            Assert.Same(asleep, Jobs.RequestTask(Id(other), other.Data, cell));
            Assert.True(far.SleepUntil[Id(other)] > Time.time);
        }

        [Fact]
        public void MoraleBelowTheDifficultyThresholdStartsABreakWithoutWork()
        {
            Game.StartNew();
            var tuning = RunDifficulty.Current;
            var member = Crew.Crew[0];
            // Morale just above the threshold starts no break.
            member.Morale = tuning.MoraleBreakThreshold01 + 0.05f;
            Game.Run(0.1f);
            Assert.True(member.BreakUntil <= Time.time);

            member.Morale = tuning.MoraleBreakThreshold01 - 0.05f;
            Game.Run(0.1f);
            // Morale just below the threshold starts a break whose remaining time lies between the
            // tuning's minimum, allowing 0.2 s for elapsed frames, and its maximum. The cooldown
            // runs past the break's end.
            Assert.InRange(member.BreakUntil - Time.time, tuning.BreakDurationMinSeconds - 0.2f, tuning.BreakDurationMaxSeconds);
            Assert.True(member.BreakCooldownUntil > member.BreakUntil);

            // A ship-wide morale drop of -1 with red crisis allowed puts every member on a break.
            Crew.ApplyShipMorale(-1f, allowRedCrisis: true);
            Assert.All(Crew.Crew, c => Assert.True(c.BreakUntil > Time.time));
            // With everyone on break, the wall is not built within 3 s, and its task holder stays
            // 0.
            PlaceWallBlueprints(C(7, 3));
            Game.Run(3);
            Assert.NotEqual(CellType.Wall, Cell(C(7, 3)).Type);
            Assert.Equal(0, Jobs.Tasks.Single().HolderPawnId);
        }

        [Fact]
        public void PathsAreShortestAndAvoidSealedDoorsAndRestrictedZones()
        {
            Game.StartNew();
            // A wall along x = 3, with a door at (3,3) as the only gap between the two halves.
            for (int y = 0; y < 7; y++)
                Edit(C(3, y), cd => { cd.Type = CellType.Wall; return cd; });
            Edit(C(3, 3), cd => { cd.Type = CellType.Floor; cd.Object = ObjectType.Door; return cd; });
            var pawn = Crew.CrewRuntime[0].Pawn;
            Func<Vector3Int, bool> goal = c => c == C(5, 3);

            var path = pawn.FindPath(C(1, 3), goal);
            // The path leaves out the start cell and ends on the goal: 4 steps through the door.
            Assert.Equal(new[] { C(2, 3), C(3, 3), C(4, 3), C(5, 3) }, path);

            // A sealed door blocks every path. The second toggle reopens it for the zone checks.
            Build.ToggleDoorAt(C(3, 3));
            Assert.Null(pawn.FindPath(C(1, 3), goal));
            Build.ToggleDoorAt(C(3, 3));

            var zones = Game.Get<ZoneManager>();
            // A restricted zone on the door cell blocks the pawn until that pawn's instance id is
            // allowed there, after which the same 4-step path returns.
            zones.SetZone(C(3, 3), ZoneType.RestrictedAccess, true);
            Assert.Null(pawn.FindPath(C(1, 3), goal));
            zones.SetRestrictedAllowed(C(3, 3), pawn.gameObject.GetInstanceID(), true);
            Assert.Equal(4, pawn.FindPath(C(1, 3), goal).Count);
        }
    }
}
