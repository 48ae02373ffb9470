/*
 * Keeps one start configuration and mirrors it into three optional text fields, any of which may
 * be left unassigned. Each button handler changes the configuration and then calls Refresh, which
 * sets a random seed if none is set yet and rewrites the seed, difficulty and crew-pool texts.
 * StartGame hands the configuration to GameRunContext before loading the game scene, while
 * LoadGame loads the loading scene only after a load from disk has been queued.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brarinix.UI
{
    /// <summary>Controller of the "MainMenu" scene: seed, difficulty, the crew pool, new game and load.</summary>
    public class NewGameMenu : MonoBehaviour
    {
        [SerializeField] private string gameSceneName = "Phase1";
        [SerializeField] private string loadingSceneName = "Loading";

        [SerializeField] private TMP_Text seedText;
        [SerializeField] private TMP_Text difficultyText;
        [SerializeField] private TMP_Text crewPoolText;

        private readonly GameStartConfig _config = new GameStartConfig();

        private void Start() => Refresh();

        public void SetSeed(string seed)
        {
            _config.SetSeedFromString(seed);
            // Resetting the reroll index makes a new seed start from its index-0 crew pool instead
            // of carrying over earlier rerolls.
            _config.crewRerollIndex = 0;
            Refresh();
        }

        public void RandomSeed()
        {
            _config.SetRandomSeed();
            _config.crewRerollIndex = 0;
            Refresh();
        }

        public void SetDifficulty(int preset)
        {
            _config.difficulty = (DifficultyPreset)preset;
            Refresh();
        }

        public void RerollCrew()
        {
            _config.crewRerollIndex++;
            Refresh();
        }

        public void StartGame()
        {
            GameRunContext.Instance.Config = _config;
            SceneManager.LoadScene(gameSceneName);
        }

        public void LoadGame()
        {
            // On failure the menu stays where it is and only a warning with the returned error is
            // logged.
            if (!Save.SaveGameService.QueueLoadFromDisk(out var error))
            {
                Debug.LogWarning($"Load failed: {error}");
                return;
            }

            SceneManager.LoadScene(loadingSceneName);
        }

        public void Quit() => Application.Quit();

        private void Refresh()
        {
            if (string.IsNullOrEmpty(_config.seedString))
                _config.SetRandomSeed();

            if (seedText != null)
                seedText.text = $"Seed: {_config.seedString} ({_config.seed})";
            if (difficultyText != null)
                difficultyText.text = $"Difficulty: {RunDifficulty.For(_config.difficulty).Label}";
            if (crewPoolText != null)
                crewPoolText.text = DescribePool(CrewGenerator.GenerateStartPool(_config.seed, _config.crewRerollIndex));
        }

        private static string DescribePool(List<CrewMemberData> pool)
        {
            var sb = new StringBuilder();
            foreach (var c in pool)
            {
                var s = c.skills;
                sb.AppendLine($"{c.name}, {c.age} ({c.backgroundId}): CON {s.construction} ENG {s.engineering} AGR {s.agriculture} MED {s.medical} SOC {s.social}");
            }
            // TrimEnd drops the newline AppendLine leaves after the last member, so the text ends
            // on the last crew line; an empty pool gives an empty string.
            return sb.ToString().TrimEnd();
        }
    }
}
