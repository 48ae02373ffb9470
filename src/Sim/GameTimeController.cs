/*
 * Maps a speed index and a pause flag onto Time.timeScale. Every change goes through Apply, so the
 * scale follows the current state. The last instance to wake becomes the static Instance.
 */
using UnityEngine;

namespace Brarinix.Sim
{
    /// <summary>Owns game speed (1x, 2x, 3x) and pause through Time.timeScale.</summary>
    public class GameTimeController : MonoBehaviour
    {
        public static GameTimeController Instance { get; private set; }

        /// <summary>
        /// The first entry is the starting speed, because _speedIndex starts at 0.
        /// </summary>
        [SerializeField] private float[] speeds = { 1f, 2f, 3f };

        private int _speedIndex;

        public bool IsPaused { get; private set; }

        private void Awake()
        {
            Instance = this;
            Apply();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Pause()
        {
            IsPaused = true;
            Apply();
        }

        public void Resume()
        {
            IsPaused = false;
            Apply();
        }

        public void TogglePause()
        {
            if (IsPaused) Resume();
            else Pause();
        }

        public void SlowDown()
        {
            // Steps clamp at the ends of the array. While paused, Apply keeps the scale at 0, and
            // the new index takes effect on resume.
            _speedIndex = Mathf.Max(0, _speedIndex - 1);
            Apply();
        }

        public void SpeedUp()
        {
            _speedIndex = Mathf.Min(speeds.Length - 1, _speedIndex + 1);
            Apply();
        }

        /// <summary>
        /// The format 0.# prints 1 as "1x" and 1.5 as "1.5x".
        /// </summary>
        public string SpeedLabel() => IsPaused ? "Paused" : $"{speeds[_speedIndex]:0.#}x";

        private void Apply()
        {
            Time.timeScale = IsPaused ? 0f : speeds[_speedIndex];
        }
    }
}
