/*
 * Round-trips a game through the save file and the Loading scene, and checks the ways a load can
 * be refused. The constructor points BRARINIX_DATA at a fresh temp folder and Dispose restores it.
 * The variable is process-wide, so the assembly-level DisableTestParallelization in Game.cs keeps
 * two tests from changing it at once. Snapshot renders the state a save should keep as one string,
 * so comparing strings before and after a load checks everything together.
 */
using System;
using System.IO;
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
using UnityEngine;
using Commands = Brarinix.Host.Commands;

namespace Brarinix.Tests
{
    /// <summary>Each test saves into a temp folder of its own, never the user's.</summary>
    public class SaveTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put back whatever the variable held. A null value removes the
        /// variable again.
        /// </summary>
        private readonly string _previousData = Environment.GetEnvironmentVariable("BRARINIX_DATA");
        /// <summary>
        /// A GUID in the folder name gives each test instance its own directory.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), $"brarinix-save-{Guid.NewGuid():N}");

        public SaveTests() => Environment.SetEnvironmentVariable("BRARINIX_DATA", _data);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BRARINIX_DATA", _previousData);
            // Deletes the folder and everything in it, but only if something created it.
            if (Directory.Exists(_data)) Directory.Delete(_data, true);
        }

        private static Vector3Int C(int x, int y) => new Vector3Int(x, y, 0);
        private static BuildController Build => Game.Get<BuildController>();
        private static CrewManager Crew => Game.Get<CrewManager>();
        private static Phase1Manager Phase => Game.Get<Phase1Manager>();
        private static MissionManager Missions => Game.Get<MissionManager>();
        private static ZoneManager Zones => Game.Get<ZoneManager>();
        private string SaveFile => Path.Combine(_data, "save.json");

        /// <summary>
        /// Returns what the action wrote to the console. The finally block restores the real writer
        /// even when the action throws.
        /// </summary>
        private static string Logged(Action action)
        {
            var old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>
        /// Starts an Industrial mission of the given length for one member straight from a task
        /// built here.
        /// </summary>
        private static void Launch(CrewMember crew, int days) =>
            Missions.LaunchFromTask(new JobTask(TaskType.LaunchMission, C(3, 3), null, 8) { MissionDurationDays = days, MissionFocus = MissionFocus.Industrial }, crew);

        /// <summary>What the save holds, as the scene's components show it.</summary>
        private static string Snapshot()
        {
            // The Try results are ignored, so the lines print whatever the out values hold. The
            // wire at 2,1 and the reactor at 3,1 are read with radius 0.
            var power = Game.Get<PowerSystem>();
            power.TryGetPowerStatsNear(C(2, 1), 0, out var stats);
            power.TryGetDeviceFuelStats(C(3, 1), out float fuel, out _);
            var lines = new[]
            {
                $"day {Phase.Day} collapse {Phase.CollapseLevel} deaths {Crew.TotalDeaths} crew {Crew.Crew.Count}",
                $"missions {Missions.CompletedMissionCount} {Missions.CurrentDay} {Missions.CollapsePressure}",
                $"power {stats.componentCells} {stats.producedRemaining}/{stats.producedInitial} {stats.dischargeRemaining}/{stats.dischargeInitial} {stats.stored}/{stats.storedCapacity} fuel {fuel}",
                $"zones {Zones.GetMask(C(1, 5))} {Zones.GetMask(C(2, 5))}"
            };
            // Only non-empty cells and blueprints are listed. Utility cells and stacks are sorted
            // by x and then y, so their order does not depend on how the load rebuilt those
            // collections. Crew lines end with each pawn's cell, so positions must survive too.
            return string.Join("\n", lines
                .Concat(Build.Grid.AllCellsInBounds().Select(c => (c, d: Build.Grid.GetCell(c))).Where(x => x.d.Type != CellType.Empty || x.d.HasBlueprint)
                    .Select(x => $"cell {x.c} {x.d.Type} {x.d.Object} {x.d.ObjectItemId} {x.d.HasBlueprint} {x.d.BlueprintItemId} room {x.d.RoomId}"))
                .Concat(Build.UtilityGrid.AllOccupiedCells().OrderBy(kv => kv.Key.x).ThenBy(kv => kv.Key.y)
                    .Select(kv => $"utility {kv.Key} {kv.Value.wireItemId} {kv.Value.deviceItemId} {kv.Value.rotation}"))
                .Concat(Game.Get<ResourceWorld>().AllStacks().OrderBy(s => s.Cell.x).ThenBy(s => s.Cell.y)
                    .Select(s => $"stack {s.Cell} {s.Def.resourceType} {s.Amount}"))
                .Concat(Crew.CrewRuntime.Select(r => r.Data).Select(m =>
                    $"crew {m.Id} {m.Name} {m.Age} {m.IsAlive} {m.Morale} {m.Hunger} {m.Sleep} {m.SuitOxygen} {m.InjuryDaysRemaining} " +
                    $"{m.Construction}/{m.Engineering}/{m.Agriculture}/{m.Medical}/{m.Social} bed {m.AssignedBedCell} at {Crew.GetPawnFor(m).Cell}")));
        }

        private static void LoadThroughTheMenu()
        {
            // After OnLoadGame and three frames, the game must be in the Loading scene with the
            // queued load already taken.
            Game.Do("call MainMenu.OnLoadGame");
            Commands.RunFrames(3);
            Assert.Equal("Loading", PlayerLoop.ActiveScene);
            Assert.False(SaveGameService.HasPendingLoad);
        }

        [Fact]
        public void ASavedGameComesBackAsItWasThroughTheLoadingScene()
        {
            Game.StartNew();
            Phase.ApplySaveState(4, 0.1f);
            WorldTests.Build("Wall", 7, 3);
            WorldTests.Build("Wall", 7, 4);
            WorldTests.Build("Wire", 2, 1);
            WorldTests.Build("Reactor", 3, 1);
            WorldTests.Build("Battery", 3, 2);
            Zones.SetZone(C(1, 5), ZoneType.Cargo, true);
            Zones.SetZone(C(2, 5), ZoneType.Dormitory, true);
            // An injury, a death, a one-day mission and a 30-day mission give the save crew in
            // every state.
            Crew.ApplyInjury(Crew.Crew[1], 6, 0.5f);
            Crew.KillCrewMember(Crew.Crew[4], "Test");
            Launch(Crew.Crew[0], 1);
            Launch(Crew.Crew[2], 30);
            // 40 seconds pass two days, 4 → 6. That completes the one-day mission and leaves 28
            // days on the other.
            Game.Run(40);
            Assert.Equal(6, Phase.Day);
            Assert.Equal(1, Missions.CompletedMissionCount);
            var away = Crew.Crew[2];
            Assert.True(away.IsOnMission);
            // A blueprint placed just before saving must come back as an open BuildWall task.
            Assert.True(Build.TryPlaceBlueprint(C(7, 5), Build.FindBuildItemById("Wall"), 3, -1));

            string saved = Snapshot();
            Game.Do("call MainMenu.OnSaveGame");
            Assert.True(File.Exists(SaveFile));

            // Each step here changes state after the save: time, a wall, a zone, a death, stored
            // power and alloys. Matching the snapshot afterwards shows that the load restored all
            // of it.
            Game.Run(20);
            WorldTests.Build("Wall", 8, 3);
            Zones.SetZone(C(1, 5), ZoneType.Cargo, false);
            Crew.KillCrewMember(Crew.Crew[3], "Test");
            Assert.True(Game.Get<PowerSystem>().TryConsumePowerNear(C(2, 1), 15f, 0));
            Game.Get<ResourceWorld>().TakeFromWorld(ResourceType.Alloys, 100);
            Assert.NotEqual(saved, Snapshot());

            LoadThroughTheMenu();
            Assert.Equal(saved, Snapshot());
            var stillAway = Crew.CrewRuntime.Single(r => r.Data.Name == away.Name);
            Assert.True(stillAway.Data.IsOnMission);
            Assert.False(stillAway.Pawn.gameObject.activeSelf);
            // The mission resumes with 28 of its 30 days, and its member is the same object as the
            // loaded crew data.
            var mission = Assert.Single(Missions.ActiveMissions);
            Assert.Equal((30 - 2, 30, MissionFocus.Industrial), (mission.DaysRemaining, mission.OriginalDurationDays, mission.Focus));
            Assert.Same(stillAway.Data, Assert.Single(mission.AssignedCrew));
            Assert.Single(Game.Get<JobManager>().Tasks, t => t.IsOpen && t.Type == TaskType.BuildWall && t.Cell == C(7, 5));

            // Only the death before the save counts. The active pawns are exactly the living crew
            // not on a mission.
            Assert.Equal(1, Crew.TotalDeaths);
            Assert.Equal(Crew.Crew.Where(c => c.IsAlive && !c.IsOnMission), Crew.CrewRuntime.Where(r => r.Pawn.gameObject.activeSelf).Select(r => r.Data));

            // The mission goes on from the load and brings its member back.
            for (int day = 7; day < 7 + 28; day++) Missions.OnNewDay(day);
            // Days 7 through 34 make 28 calls, exactly the remaining days. After them the pawn is
            // shown again and two missions are complete.
            Assert.True(stillAway.Pawn.gameObject.activeSelf);
            Assert.Equal(2, Missions.CompletedMissionCount);
        }

        [Fact]
        public void LoadingWithNoSaveFileSaysSoAndStaysInTheGame()
        {
            Game.StartNew();
            // The failure message is checked in the captured console output.
            string log = Logged(() =>
            {
                Game.Do("call MainMenu.OnLoadGame");
                Commands.RunFrames(2);
            });

            Assert.Contains($"Load failed: No save file at {SaveFile}.", log);
            // The refused load leaves the game in the Phase1 scene, with nothing queued and all 8
            // crew.
            Assert.Equal("Phase1", PlayerLoop.ActiveScene);
            Assert.False(SaveGameService.HasPendingLoad);
            Assert.Equal(8, Crew.Crew.Count);
        }

        [Fact]
        public void AnUnreadableSaveOrOneOfAnotherVersionIsNotLoaded()
        {
            Game.StartNew();
            Directory.CreateDirectory(_data);
            // Text that is not JSON is refused with a message that starts with "Cannot read" and
            // the path.
            File.WriteAllText(SaveFile, "{ not json");
            Assert.False(SaveGameService.QueueLoadFromDisk(out var error));
            Assert.StartsWith($"Cannot read {SaveFile}", error);
            Assert.False(SaveGameService.HasPendingLoad);

            // Valid JSON with version 2 is refused by its version alone. Nothing is queued in
            // either case.
            File.WriteAllText(SaveFile, JsonUtility.ToJson(new SaveGameData { version = 2 }));
            Assert.False(SaveGameService.QueueLoadFromDisk(out error));
            Assert.Equal("The save file is version 2; this game reads version 1.", error);
            Assert.False(SaveGameService.HasPendingLoad);
        }
    }
}
