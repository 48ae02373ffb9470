using System.Linq;
using Brarinix.Host;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarinix.Tests
{
    /// <summary>Drives the host's own scenes the way a player does.</summary>
    public static class Game
    {
        /// <summary>
        /// Registers every scene once, before any helper here can load one.
        /// </summary>
        static Game() => Scenes.RegisterAll();

        /// <summary>Boot → MainMenu, as the host starts.</summary>
        public static void Boot()
        {
            // Resetting the loop and fixing the random seed gives every test the same starting
            // state, whatever ran before it.
            PlayerLoop.Reset();
            Random.InitState(1234);
            PlayerLoop.LoadScene("Boot");
            Commands.RunFrames(2);
        }

        /// <summary>A new game from the main menu, run until the crew stands on the starter floor.</summary>
        public static void StartNew(string seed = "alpha", DifficultyPreset difficulty = DifficultyPreset.UnstableEarth)
        {
            Boot();
            Do($"call NewGameMenu.SetSeed {seed}");
            Do($"call NewGameMenu.SetDifficulty {(int)difficulty}");
            Do("call NewGameMenu.StartGame");
            Commands.RunFrames(3);
        }

        public static void Do(string command) => Commands.Execute(command);

        /// <summary>
        /// Rounds up to whole frames, so any positive duration runs at least one frame.
        /// </summary>
        public static void Run(float seconds) => Commands.RunFrames(Mathf.CeilToInt(seconds / Commands.FrameSeconds));

        /// <summary>
        /// Returns the first active component of the type, or null when none is active; tests rely
        /// on that null once an overlay is closed.
        /// </summary>
        public static T Get<T>() where T : Component =>
            PlayerLoop.AllGameObjects().Where(g => g != null && g.activeInHierarchy).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
    }
}
