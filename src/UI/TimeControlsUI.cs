/*
 * Wires the pause, slower and faster buttons to the game time controller, and shows its speed
 * label, refreshed every frame.
 */
using Brarinix.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Brarinix.UI
{
    public class TimeControlsUI : MonoBehaviour
    {
        [SerializeField] private Button btnPause;
        [SerializeField] private Button btnSlower;
        [SerializeField] private Button btnFaster;
        [SerializeField] private TMP_Text txtSpeed;

        private GameTimeController _time;

        private void Awake()
        {
            // Prefers the Instance property and falls back to the first controller found in the
            // scene.
            _time = GameTimeController.Instance != null ? GameTimeController.Instance : FindFirstObjectByType<GameTimeController>();

            if (btnPause) btnPause.onClick.AddListener(() => _time.TogglePause());
            if (btnSlower) btnSlower.onClick.AddListener(() =>
            {
                // While paused, it resumes before SlowDown or SpeedUp is applied.
                if (_time.IsPaused) _time.Resume();
                _time.SlowDown();
            });
            if (btnFaster) btnFaster.onClick.AddListener(() =>
            {
                if (_time.IsPaused) _time.Resume();
                _time.SpeedUp();
            });

            Redraw();
        }

        /// <summary>
        /// Redrawing every frame keeps the text matching SpeedLabel, even when the speed changes
        /// without these buttons.
        /// </summary>
        private void Update() => Redraw();

        private void Redraw()
        {
            if (_time == null || txtSpeed == null)
            {
                return;
            }

            txtSpeed.text = _time.SpeedLabel();
        }
    }
}
