/*
 * Exercises the day-by-day simulations on a freshly started game: power, water, hydroponics, food,
 * hull breaches, fire, collapse tremors and the oxygen overlay. Most tests turn Phase1Manager off
 * and then call a system's TickDay or OnNewDay by hand, so the number of days that pass is exact.
 * The helper properties look up each component through Game.Get on every use, so they read the
 * current test's scene. Random events are seeded with Random.InitState(7) and looped until they
 * strike, capped at 50 days.
 */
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
using Brarinix.UI;
using TMPro;
using UnityEngine;
using Commands = Brarinix.Host.Commands;

namespace Brarinix.Tests
{
    public class PowerAndEventsTests
    {
        /// <summary>
        /// Every coordinate in these tests lies on layer z = 0.
        /// </summary>
        private static Vector3Int C(int x, int y) => new Vector3Int(x, y, 0);
        /// <summary>
        /// Looked up again on each use, because each test starts a new game and a component from an
        /// earlier scene is not kept here.
        /// </summary>
        private static BuildController Build => Game.Get<BuildController>();
        private static ResourceWorld World => Game.Get<ResourceWorld>();
        private static PowerSystem Power => Game.Get<PowerSystem>();
        private static CellData Cell(Vector3Int c) => Build.Grid.GetCell(c);

        /// <summary>A new game whose days only pass when a test ticks them, with only the given stacks on the ground.</summary>
        private static void StartWithStacks(params (ResourceType type, int amount)[] stacks)
        {
            Game.StartNew();
            // With the phase manager off, days no longer advance on their own, so only the
            // explicit TickDay calls in each test move the simulation.
            Game.Get<Phase1Manager>().enabled = false;
            // An empty saved stack list replaces the stacks the new game placed, so the totals
            // asserted later come only from the stacks given here.
            World.ApplySaveState(new List<SavedResourceStack>());
            Commands.RunFrames(1);
            // Each stack gets its own cell along row 6 (x = 0, 1, 2 …), so no two given stacks
            // share a cell.
            int x = 0;
            foreach (var (type, amount) in stacks)
                Assert.True(World.TrySpawn(World.GetDef(type), amount, C(x++, 6), out _));
        }

        /// <summary>Reactor at 3,1 and battery at 3,2 on wire at 2,1.</summary>
        private static void BuildPowerPlant()
        {
            // The wire, reactor and battery form one network of three cells, which the inspector
            // test reads as "Power network (cells): 3". Stats(C(2, 1)) reads that network from the
            // wire's cell.
            WorldTests.Build("Wire", 2, 1);
            WorldTests.Build("Reactor", 3, 1);
            WorldTests.Build("Battery", 3, 2);
        }

        /// <summary>A hydroponics bay at 1,1 with a crop set, fed by a pump and tank on its west side.</summary>
        private static void BuildBay()
        {
            WorldTests.Build("Hydroponics", 1, 1);
            var cd = Cell(C(1, 1));
            // The crop id is set on the fetched cell data and then written back with
            // OverwriteCellData, so the grid holds it.
            cd.HydroCropId = "algae";
            Build.Grid.OverwriteCellData(C(1, 1), cd);
            WorldTests.Build("WaterTank", 0, 1);
            WorldTests.Build("WaterPump", 0, 2);
        }

        /// <summary>
        /// Reads the network that contains this exact cell (radius 0) and fails the test if there
        /// is none, so a missing network shows up as an assertion and not as stats that merely look
        /// empty.
        /// </summary>
        private static PowerSystem.PowerStats Stats(Vector3Int cell)
        {
            Assert.True(Power.TryGetPowerStatsNear(cell, 0, out var stats));
            return stats;
        }

        /// <summary>
        /// Advances one day for only the three systems the bay depends on, in this fixed order,
        /// because the phase manager is off. It returns whether the bay ended that day blocked.
        /// </summary>
        private static bool BayBlockedAfterADay()
        {
            Power.TickDay();
            Game.Get<WaterSystem>().TickDay();
            Game.Get<HydroponicsSim>().TickDay();
            return Cell(C(1, 1)).HydroBlocked;
        }

        [Fact]
        public void AFuelledReactorRunsAHydroponicsBayAndItsBatteryCarriesItThroughDaysWithoutFuel()
        {
            // The reactor takes both fuel units off the ground on the first day, and 8 of that
            // day's production is left after the bay and the pump draw.
            StartWithStacks((ResourceType.Fuel, 2));
            BuildPowerPlant();
            BuildBay();

            Assert.False(BayBlockedAfterADay());
            Assert.Equal(0, World.GetTotal(ResourceType.Fuel));
            Assert.Equal(8f, Stats(C(2, 1)).producedRemaining);

            // Five more days without fuel follow. The expected list matches 8 left over from day
            // one and a draw of 2 a day: 8 / 2 = 4 covered days, so only the fifth is blocked. At
            // the end nothing is produced and the 20-capacity battery holds 0.
            var blocked = Enumerable.Range(0, 5).Select(_ => BayBlockedAfterADay()).ToList();
            Assert.Equal(new[] { false, false, false, false, true }, blocked);
            Assert.Equal((0f, 0f, 20f), (Stats(C(2, 1)).producedInitial, Stats(C(2, 1)).stored, Stats(C(2, 1)).storedCapacity));
        }

        [Fact]
        public void TheInspectorShowsTheCellsPowerNetworkAndTheReactorsFuel()
        {
            // Thirty fuel on the ground. After one tick the reactor shows 18 of its 20 capacity
            // and produces 10.
            StartWithStacks((ResourceType.Fuel, 30));
            BuildPowerPlant();
            Power.TickDay();

            // Selecting the reactor's cell fills the inspector, and the frame lets its text update
            // before Show reads it. The battery starts empty, hence 0/20 and a discharge of 0/0.
            Game.Do("call SelectionManager.SelectCell 3,1");
            Commands.RunFrames(1);
            string shown = Commands.Show();
            Assert.Contains("Power network (cells): 3", shown);
            Assert.Contains("Produced: 10/10 per day remaining", shown);
            Assert.Contains("Battery discharge: 0/0 per day remaining", shown);
            Assert.Contains("Batteries: 0/20", shown);
            Assert.Contains("Supplied now: Power YES", shown);
            Assert.Contains("Device fuel: 18/20", shown);

            // A cell off the network gets no power section at all.
            Game.Do("call SelectionManager.SelectCell 5,4");
            Commands.RunFrames(1);
            Assert.DoesNotContain("Power network", Commands.Show());
        }

        [Fact]
        public void ConsumptionTakesThePoolThenTheBatteriesAllOrNothing()
        {
            StartWithStacks((ResourceType.Fuel, 30));
            BuildPowerPlant();
            var save = new SaveGameData();
            // Loading the battery at its full 20 through a save state gives a known charge without
            // waiting days for it to fill.
            save.powerBatteryCharge.Add(new SavedScalarCell { cell = C(3, 2), value = 20f });
            Power.ApplySaveState(save);
            Power.TickDay();
            Assert.Equal((10f, 20f, 20f), (Stats(C(2, 1)).producedInitial, Stats(C(2, 1)).dischargeInitial, Stats(C(2, 1)).stored));

            // A draw of 25 takes the whole pool of 10 and 15 from the battery, leaving 5 stored
            // and 5 to discharge. The next draw of 6 exceeds those 5 and fails without taking
            // anything, which the unchanged 5/5 below confirms.
            Assert.True(Power.TryConsumePowerNear(C(1, 1), 25f, radius: 1));
            Assert.False(Power.TryConsumePowerNear(C(1, 1), 6f, radius: 1));
            var s = Stats(C(2, 1));
            Assert.Equal((0f, 5f, 5f), (s.producedRemaining, s.dischargeRemaining, s.stored));
            // The global summary carries the same remainders as the single network.
            Assert.Equal(new PowerSystem.GlobalPowerSummary { producedRemaining = 0f, dischargeRemaining = 5f }, Power.GetGlobalSummary());

            // Exactly the last 5 succeeds and leaves no power. A cell at 6,6 with radius 1 reaches
            // no network, so consuming and reading stats there both fail.
            Assert.True(Power.TryConsumePowerNear(C(1, 1), 5f, radius: 1));
            Assert.False(Power.HasPowerNear(C(1, 1), 1));
            Assert.False(Power.TryConsumePowerNear(C(6, 6), 1f, radius: 1));
            Assert.False(Power.TryGetPowerStatsNear(C(6, 6), 1, out _));
        }

        [Fact]
        public void GeneratorsTopUpTheirFuelFromStacksAndRunOnWhatTheyHave()
        {
            // Two stacks, 15 + 16 = 31 fuel, for two reactors of capacity 20.
            StartWithStacks((ResourceType.Fuel, 15), (ResourceType.Fuel, 16));
            BuildPowerPlant();
            WorldTests.Build("Reactor", 5, 4);

            // After one day the first reactor holds 18 and the second 9. This fits the first
            // topping up to 20 and burning 2, and the second taking the remaining 11 and burning
            // 2: 20 + 11 = 31, so the ground is empty. The battery has no fuel store.
            Power.TickDay();
            Assert.True(Power.TryGetDeviceFuelStats(C(3, 1), out float fuel, out float cap));
            Assert.Equal((18f, 20f), (fuel, cap));
            Assert.True(Power.TryGetDeviceFuelStats(C(5, 4), out fuel, out _));
            Assert.Equal(9f, fuel);
            Assert.Equal(0, World.GetTotal(ResourceType.Fuel));
            Assert.False(Power.TryGetDeviceFuelStats(C(3, 2), out _, out _));

            // Five more days at 2 a day: 9 runs the isolated reactor at 5,4 for four full days and
            // leaves 1. On the fifth day it yields 5 instead of 10, while the reactor at 3,1 still
            // has fuel and makes 10.
            for (int day = 0; day < 5; day++) Power.TickDay();
            Power.TryGetDeviceFuelStats(C(5, 4), out fuel, out _);
            Assert.Equal(0f, fuel);
            Assert.Equal(5f, Stats(C(5, 4)).producedInitial);
            Assert.Equal(10f, Stats(C(3, 1)).producedInitial);
        }

        [Fact]
        public void CrewAboardEatOneFoodEachAndTheUnfedGoHungryAndGlum()
        {
            // Ten food for eight crew, with crew[0] away on a mission.
            StartWithStacks((ResourceType.RawFood, 10));
            var crew = Game.Get<CrewManager>().Crew;
            crew[0].IsOnMission = true;
            var food = Game.Get<FoodSim>();

            // The seven aboard eat one each: 10 − 7 = 3 left, and everyone stays at hunger 1.
            food.TickDay();
            Assert.Equal(3, World.GetTotal(ResourceType.RawFood));
            Assert.All(crew, c => Assert.Equal(1f, c.Hunger));

            float morale = crew[7].Morale;
            // The next day only 3 can eat. The 4 left unfed, crew[7] among them, drop to hunger
            // 0.66 and lose 0.05 morale. The member on the mission keeps hunger 1.
            food.TickDay();
            Assert.Equal(0, World.GetTotal(ResourceType.RawFood));
            Assert.Equal(4, crew.Count(c => c.Hunger < 1f));
            Assert.Equal(0.66f, crew[7].Hunger, 3);
            Assert.Equal(morale - 0.05f, crew[7].Morale, 3);
            Assert.Equal(1f, crew[0].Hunger);
        }

        [Fact]
        public void AsCollapseRisesAWallBreachesAndARepairBlueprintIsPlaced()
        {
            Game.StartNew();
            Game.Get<Phase1Manager>().enabled = false;
            WorldTests.Build("Wall", 7, 3);
            WorldTests.Build("Wall", 7, 4);
            var breach = Game.Get<HullBreachEvent>();
            // Seeding Random fixes which wall breaks and on which day.
            Random.InitState(7);

            var walls = new[] { C(7, 3), C(7, 4) };
            // Days pass with 1f until either wall changes, capped at 50 days. Single then requires
            // that exactly one of the two breached.
            for (int day = 0; day < 50 && walls.All(c => Cell(c).Type == CellType.Wall); day++) breach.OnNewDay(1f);
            var hit = walls.Single(c => Cell(c).Type != CellType.Wall);
            Assert.Equal(CellType.Empty, Cell(hit).Type);
            // The breached cell is emptied and given a BuildWall blueprint, and exactly one open
            // task at that cell asks for 2 alloys.
            Assert.True(Cell(hit).HasBlueprint);
            Assert.Equal(TaskType.BuildWall, Cell(hit).BlueprintType);
            Assert.Single(Game.Get<JobManager>().Tasks, t => t.IsOpen && t.Cell == hit && t.Materials[ResourceType.Alloys] == 2);
            Assert.Contains($"Hull breach at {hit.x},{hit.y}", Commands.Show());
        }

        [Fact]
        public void AFireBurnsAPlacedObjectAway()
        {
            Game.StartNew();
            Game.Get<Phase1Manager>().enabled = false;
            WorldTests.Build("Hydroponics", 1, 1);
            var fire = Game.Get<FireSim>();
            Random.InitState(7);

            // The same seeded loop runs until the bay's object is gone. The cell then returns to
            // plain floor with no item id, and a message names the object and its cell.
            for (int day = 0; day < 50 && Cell(C(1, 1)).Object != ObjectType.None; day++) fire.OnNewDay(1f);
            Assert.Equal((ObjectType.None, CellType.Floor), (Cell(C(1, 1)).Object, Cell(C(1, 1)).Type));
            Assert.Null(Cell(C(1, 1)).ObjectItemId);
            Assert.Contains("Fire destroyed Hydroponics Bay at 1,1", Commands.Show());
        }

        [Fact]
        public void CollapsePressureShakesTheCrewsMoraleOnlyAfterTheRiskDay()
        {
            Game.StartNew();
            var phase = Game.Get<Phase1Manager>();
            phase.enabled = false;
            // The mission manager's collapse pressure is set to 10 through a save state.
            Game.Get<MissionManager>().ApplySaveState(new SaveGameData { missionCollapsePressure = 10f });
            var crew = Game.Get<CrewManager>().Crew;
            var collapse = Game.Get<CollapseEventManager>();
            Random.InitState(7);
            var morale = crew.Select(c => c.Morale).ToList();

            // On the risk start day itself, 50 calls of OnNewDay leave every member's morale
            // unchanged.
            phase.ApplySaveState(RunDifficulty.Current.CollapseRiskStartDay, 0.5f);
            for (int day = 0; day < 50; day++) collapse.OnNewDay();
            Assert.Equal(morale, crew.Select(c => c.Morale));

            // One day later, days run until crew[0]'s morale moves. At that point every member has
            // lost 0.06, floored at 0.
            phase.ApplySaveState(RunDifficulty.Current.CollapseRiskStartDay + 1, 0.5f);
            for (int day = 0; day < 50 && crew[0].Morale == morale[0]; day++) collapse.OnNewDay();
            Assert.Equal(morale.Select(m => Mathf.Max(0f, m - 0.06f)), crew.Select(c => c.Morale), new FloatEq());
            Assert.Contains("Collapse tremor", Commands.Show());
        }

        [Fact]
        public void TheOxygenOverlayLabelsEachRoomAtItsCentreWithItsO2()
        {
            Game.StartNew();
            Game.Get<OxygenSim>().enabled = false;
            // A 2×2 floor at 10,10 adds a room beside the starter floor; the test expects exactly
            // two rooms and one label for each.
            Build.PlaceInitialFloorRect(C(10, 10), 2, 2);
            Game.Do("call OverlayController.SetOxygen");
            // One second of play lets the overlay create its labels.
            Game.Run(1);

            var labels = Game.Get<RoomOxygenLabels>().GetComponentsInChildren<TextMeshPro>();
            Assert.Equal(Game.Get<OxygenSim>().Rooms.Count, labels.Length);
            Assert.Equal(2, labels.Length);
            string shown = Commands.Show();
            foreach (var room in Game.Get<OxygenSim>().Rooms.Values)
                Assert.Contains($"O2 {room.OxygenPerTile * 100f:0}%", shown);
            // The 2×2 room starting at 10,10 is labelled at 11,11.
            Assert.Contains(labels, l => l.transform.position == new Vector3(11f, 11f, 0f));

            // Turning the overlay off leaves no active RoomOxygenLabels for Game.Get to find.
            Game.Do("call OverlayController.SetNone");
            Assert.Null(Game.Get<RoomOxygenLabels>());
        }

        /// <summary>
        /// Compares morale within 1e-4, because subtracting 0.06 leaves float rounding. The hash is
        /// a constant, so two values that Equals treats as the same can never get different hashes.
        /// </summary>
        private sealed class FloatEq : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Mathf.Abs(a - b) < 1e-4f;
            public int GetHashCode(float f) => 0;
        }
    }
}
