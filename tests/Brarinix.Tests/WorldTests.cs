/*
 * Checks world-level systems: resource stacks on the grid, pawn inventories, utility-network
 * connectivity, and the water and waste systems built on those networks. Structures are placed
 * through the shared Build helper, which places a blueprint and completes it at once, so tests
 * start from finished buildings. The daily systems only act when TickDay is called, so each test
 * ticks them by hand, and the power tick runs before the waste tick when a purifier needs power.
 */
using System.Collections.Generic;
using System.Linq;
using Brarinix.Agents;
using Brarinix.Build;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Save;
using Brarinix.Sim;
using UnityEngine;

namespace Brarinix.Tests
{
    public class WorldTests
    {
        private static Vector3Int C(int x, int y) => new Vector3Int(x, y, 0);

        /// <summary>
        /// Internal so other test classes can reuse it; both the placement and the completion are
        /// asserted, and the message names the item and cell that failed.
        /// </summary>
        internal static void Build(string itemId, int x, int y)
        {
            var build = Game.Get<BuildController>();
            Assert.True(build.TryPlaceBlueprint(C(x, y), build.FindBuildItemById(itemId), 3, -1), $"{itemId} at {x},{y}");
            Assert.True(build.CompleteBlueprint(C(x, y)));
        }

        private static ResourceWorld EmptyWorld()
        {
            Game.StartNew();
            var world = Game.Get<ResourceWorld>();
            // Loading an empty stack list clears whatever stacks the new game spawned, and the
            // frame after lets that settle.
            world.ApplySaveState(new List<SavedResourceStack>());
            Commands();
            return world;
        }

        private static void Commands() => Brarinix.Host.Commands.RunFrames(1);

        [Fact]
        public void StacksMergeToTheirLimitAndSpillIntoTheRingsAround()
        {
            var world = EmptyWorld();
            var alloys = world.GetDef(ResourceType.Alloys);

            Assert.True(world.TrySpawn(alloys, 30, C(3, 3), out int first));
            Assert.True(world.TrySpawn(alloys, 30, C(3, 3), out int merged));
            // The second spawn only fits 20 more, so the cell is full at 50.
            Assert.Equal((30, 20), (first, merged));
            // A cell with a stack of one type refuses another type.
            Assert.False(world.TrySpawn(world.GetDef(ResourceType.Fuel), 5, C(3, 3), out _));
            Assert.False(world.TrySpawn(alloys, 5, C(30, 30), out _));

            Assert.True(world.TrySpawnNear(alloys, 10, C(3, 3), 2, out int near));
            Assert.Equal(10, near);
            Assert.Equal(60, world.GetTotal(ResourceType.Alloys));
            // Exactly one stack lands in the first ring around (3,3), so the overflow went to an
            // adjacent cell, not two cells out.
            Assert.Single(world.AllStacks(), s => s.Cell != C(3, 3) && Mathf.Abs(s.Cell.x - 3) <= 1 && Mathf.Abs(s.Cell.y - 3) <= 1);
            Assert.False(world.TrySpawnNear(alloys, 10, C(30, 30), 2, out _));
        }

        [Fact]
        public void StacksAreFoundNearestReservedAndTakenIntoAnInventory()
        {
            var world = EmptyWorld();
            var fuel = world.GetDef(ResourceType.Fuel);
            world.TrySpawn(fuel, 10, C(0, 0), out _);
            world.TrySpawn(fuel, 10, C(6, 6), out _);

            Assert.True(world.TryFindNearestStack(C(5, 5), ResourceType.Fuel, 1, out var stack));
            Assert.Equal(C(6, 6), stack.Cell);
            // Reserving 15 from a stack of 10 returns only 10, and the reserved stack is then
            // skipped by the nearest search, so (0,0) is found instead.
            Assert.Equal(10, stack.ReserveUpTo(15));
            Assert.True(world.TryFindNearestStack(C(5, 5), ResourceType.Fuel, 1, out var other));
            Assert.Equal(C(0, 0), other.Cell);

            var inventory = new GameObject("pawn").AddComponent<PawnInventory>();
            Assert.Equal(10, inventory.Add(ResourceType.Fuel, stack.TakeReserved(10)));
            // After 10 fuel the inventory takes only 40 of 45 alloys, reaching 50 in all, and
            // cannot carry even one more.
            Assert.Equal(40, inventory.Add(ResourceType.Alloys, 45));
            Assert.False(inventory.CanCarry(ResourceType.Alloys, 1));
            Commands();
            // The stack emptied by TakeReserved is removed one frame later, leaving the 10 fuel at
            // (0,0).
            Assert.False(world.HasStack(C(6, 6)));
            Assert.Equal(10, world.GetTotal(ResourceType.Fuel));
            Assert.Equal(4, world.TakeFromWorld(ResourceType.Fuel, 4));
        }

        [Fact]
        public void UtilityNetworksJoinConduitsAndFacingPorts()
        {
            Game.StartNew();
            var build = Game.Get<BuildController>();
            var ug = build.UtilityGrid;
            Build("WaterPump", 1, 1);
            Build("SupplyPipe", 2, 1);
            Build("WaterTank", 3, 1);
            Build("WaterTank", 5, 1);
            Build("WastePipe", 2, 2);

            var visited = new HashSet<Vector3Int>();
            var comp = new List<Vector3Int>();
            // The tank at (5,1) has no conduit at (4,1), so the component from the pump stops at
            // (3,1); the waste pipe at (2,2) is of another kind.
            UtilityNetworkUtil.CollectComponent(ug, build, C(1, 1), UtilityNetworkUtil.NetKind.WaterSupply, visited, comp);
            Assert.Equal(new[] { C(1, 1), C(2, 1), C(3, 1) }, comp.OrderBy(c => c.x));
            Assert.False(UtilityNetworkUtil.AreConnected(ug, build, C(2, 1), C(2, 2), UtilityNetworkUtil.NetKind.WaterSupply));
            Assert.False(UtilityNetworkUtil.IsNode(ug, build, C(2, 2), UtilityNetworkUtil.NetKind.WaterSupply));
        }

        [Fact]
        public void WaterIsDrawnFromTanksWithinThePumpsDailyBudget()
        {
            Game.StartNew();
            Build("WaterPump", 1, 1);
            Build("SupplyPipe", 2, 1);
            Build("WaterTank", 3, 1);
            Build("WaterTank", 5, 5);
            var water = Game.Get<WaterSystem>();
            // The daily tick fills the connected tank; the tank at (5,5) has no pump on its
            // network.
            water.TickDay();

            Assert.True(water.TryConsumeWaterNear(C(4, 1), 6f, 1));
            // The same 6-unit request fails the second time although 44 units remain stored, so
            // the limit is the daily draw, not storage.
            Assert.False(water.TryConsumeWaterNear(C(4, 1), 6f, 1));
            Assert.True(water.TryGetWaterStatsNear(C(2, 1), 0, out var stats));
            Assert.Equal((44f, 50f, true), (stats.stored, stats.storedCapacity, stats.hasPump));
            Assert.False(water.HasWaterNear(C(5, 5), 0));
            Assert.False(water.TryConsumeWaterNear(C(5, 5), 1f, 0));
            // Only 6 of 10 fit, the room left in a 50-unit tank holding 44.
            Assert.Equal(6f, water.AddWaterNear(C(3, 1), 10f, 0));
        }

        [Fact]
        public void WasteGathersInTanksAndAnUnpoweredPurifierWaits()
        {
            Game.StartNew();
            Build("WasteTank", 1, 2);
            Build("WastePipe", 2, 2);
            Build("Purifier", 3, 2);
            var waste = Game.Get<WasteSystem>();
            waste.TickDay();

            Assert.Equal(10f, waste.AddWasteNear(C(2, 2), 10f, 0));
            waste.TickDay();
            Assert.True(waste.TryGetPurifierDebugAtCell(C(3, 2), out var dbg));
            // With nothing powering it, the purifier reports blocked and the tank keeps all 10
            // units.
            Assert.True(dbg.blockedNoPower);
            Assert.True(waste.TryGetWasteStatsNear(C(1, 2), 0, out var stats));
            Assert.Equal(10f, stats.stored);
            Assert.True(waste.TryConsumeWasteNear(C(1, 2), 4f, 0));
            Assert.False(waste.HasWasteNear(C(6, 6), 0));

            // A powered purifier draws from its own network, though another network's tank comes first in the search around it.
            Build("WasteTank", 4, 4);
            Build("Purifier", 5, 5);
            Build("WasteTank", 6, 5);
            Build("Wire", 5, 6);
            Build("Reactor", 6, 6);
            waste.TickDay();
            waste.AddWasteNear(C(4, 4), 10f, 0);
            waste.AddWasteNear(C(6, 5), 10f, 0);
            Game.Get<PowerSystem>().TickDay();
            waste.TickDay();
            Assert.True(waste.TryGetWasteStatsNear(C(4, 4), 0, out var other));
            Assert.True(waste.TryGetWasteStatsNear(C(6, 5), 0, out var own));
            // The tank at (4,4) stays at 10 while the purifier's own tank at (6,5) drops from 10
            // to 8 after one powered tick.
            Assert.Equal((10f, 8f), (other.stored, own.stored));
        }
    }
}
