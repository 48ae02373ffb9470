/*
 * Checks the start of a run: booting to the main menu, the new-game menu and crew pool, the first
 * days and the collapse curve, the difficulty presets and the time controls. Each test starts
 * afresh through Game, which resets the player loop and seeds Random with 1234.
 */
using System.Linq;
using Brarinix.Core;
using Brarinix.Core.Resources;
using Brarinix.Grid;
using Brarinix.Host;
using Brarinix.Sim;
using UnityEngine;

namespace Brarinix.Tests
{
    public class StartTests
    {
        [Fact]
        public void BootLoadsTheMainMenuWithTheRunContextInBoot()
        {
            Game.Boot();

            Assert.Equal("MainMenu", PlayerLoop.ActiveScene);
            Assert.Equal(RunPhase.Boot, GameRunContext.Instance.Phase);
            Assert.Contains("Seed:", Commands.Show());
        }

        [Fact]
        public void NewGameListsTheSeedsPoolThenStartsPhase1OnTheStarterFloor()
        {
            Game.Boot();
            Game.Do("call NewGameMenu.SetSeed alpha");
            // The pool for this seed is generated with reroll 0, and every name in it must appear
            // in the menu.
            var pool = CrewGenerator.GenerateStartPool(SeedUtil.HashToInt("alpha"), 0);
            string shown = Commands.Show();
            Assert.All(pool, c => Assert.Contains(c.name, shown));

            // An empty seed is set and the menu text is captured before starting. This lets the
            // crew that starts be matched against the names and ages the menu listed.
            Game.Do("call NewGameMenu.SetSeed \"\"");
            shown = Commands.Show();
            Game.Do("call NewGameMenu.StartGame");
            Commands.RunFrames(3);

            Assert.Equal("Phase1", PlayerLoop.ActiveScene);
            Assert.Equal(RunPhase.Phase1, GameRunContext.Instance.Phase);
            Assert.All(Game.Get<Brarinix.Agents.CrewManager>().Crew, c => Assert.Contains($"{c.Name}, {c.Age}", shown));
            var grid = Game.Get<Brarinix.Build.BuildController>().Grid;
            // For the default preset the starter floor counts 49 floor cells, with 600 alloys on
            // the ground.
            Assert.Equal(49, grid.AllCellsInBounds().Count(c => grid.GetCell(c).Type == CellType.Floor));
            Assert.Equal(600, Game.Get<ResourceWorld>().GetTotal(ResourceType.Alloys));
            // Half a second lets the HUD fill in; the hull reads LEAKING at the start.
            Game.Run(0.5f);
            shown = Commands.Show();
            Assert.Contains("txtDay: Day 0/300", shown);
            Assert.Contains("txtAlloys: 600", shown);
            Assert.Contains("txtFood: 50", shown);
            Assert.Contains("txtCrew: 8", shown);
            Assert.Contains("txtHull: LEAKING", shown);
        }

        [Fact]
        public void DaysAdvanceRaiseTheCollapseFasterAfterEscalationAndForceTheLaunch()
        {
            Game.StartNew();
            var phase = Game.Get<Phase1Manager>();
            // 18.5 seconds reaches day 1, with collapse at 0.002 after that one day.
            Game.Run(18.5f);
            Assert.Equal(1, phase.Day);
            Assert.Equal(0.002f, phase.CollapseLevel, 4);

            // From day 299 at 0.5, one day adds 0.01, five times the early 0.002. Day 300 is the
            // end: a second later the launch is forced and time stops.
            phase.ApplySaveState(299, 0.5f);
            Game.Run(18.5f);
            Assert.Equal(300, phase.Day);
            Assert.Equal(0.51f, phase.CollapseLevel, 4);
            Game.Run(1f);
            Assert.Contains("txtLaunchType: FORCED", Commands.Show());
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void CrewPoolIsViableAndFollowsSeedAndReroll()
        {
            // The same seed and reroll give the same names, and another reroll gives different
            // ones.
            int seed = SeedUtil.HashToInt("alpha");
            var a = CrewGenerator.GenerateStartPool(seed, 0);
            var again = CrewGenerator.GenerateStartPool(seed, 0);
            var rerolled = CrewGenerator.GenerateStartPool(seed, 1);

            Assert.Equal(8, a.Count);
            Assert.Equal(a.Select(c => c.name), again.Select(c => c.name));
            Assert.NotEqual(a.Select(c => c.name), rerolled.Select(c => c.name));
            // Every pool checked has at least two members at construction 5, and at least one each
            // at engineering 5, agriculture 5 and social 4.
            foreach (var pool in new[] { a, rerolled, CrewGenerator.GenerateStartPool(SeedUtil.HashToInt("other"), 3) })
            {
                Assert.True(pool.Count(c => c.skills.construction >= 5) >= 2);
                Assert.True(pool.Count(c => c.skills.engineering >= 5) >= 1);
                Assert.True(pool.Count(c => c.skills.agriculture >= 5) >= 1);
                Assert.True(pool.Count(c => c.skills.social >= 4) >= 1);
            }
        }

        /// <summary>
        /// For each preset the bank and the ground stacks hold the same alloys and fuel, while raw
        /// food stays at 50.
        /// </summary>
        [Theory]
        [InlineData(DifficultyPreset.StableOrbit, 900, 275)]
        [InlineData(DifficultyPreset.CollapseImminent, 450, 92)]
        public void DifficultyTunesTheBankAndTheStartingStacks(DifficultyPreset preset, int alloys, int fuel)
        {
            Game.StartNew("alpha", preset);

            var bank = Game.Get<ResourceBank>();
            var world = Game.Get<ResourceWorld>();
            Assert.Equal(alloys, bank.Get(ResourceType.Alloys));
            Assert.Equal(fuel, bank.Get(ResourceType.Fuel));
            Assert.Equal(alloys, world.GetTotal(ResourceType.Alloys));
            Assert.Equal(fuel, world.GetTotal(ResourceType.Fuel));
            Assert.Equal(50, world.GetTotal(ResourceType.RawFood));
        }

        [Fact]
        public void TimeControlsPauseAndChangeSpeed()
        {
            Game.StartNew();

            // Faster doubles the speed to 2 and pause sets 0. The speed label only updates after a
            // frame runs.
            Game.Do("click btnFaster");
            Assert.Equal(2f, Time.timeScale);
            Game.Do("click btnPause");
            Assert.Equal(0f, Time.timeScale);
            Commands.RunFrames(1);
            Assert.Contains("txtSpeed: Paused", Commands.Show());
            // Slower from paused gives 1, shown as "1x".
            Game.Do("click btnSlower");
            Assert.Equal(1f, Time.timeScale);
            Commands.RunFrames(1);
            Assert.Contains("txtSpeed: 1x", Commands.Show());
        }
    }
}
