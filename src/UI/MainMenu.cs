/*
 * Drives an in-game menu panel. Escape hides it and OpenMenu shows it, and its button handlers
 * switch scenes, quit, save, or queue a load through the save service. Update also closes the
 * panel when a pointer is released over anything that is not a Button inside it, but only after
 * three gates pass: the panel is armed, a frame has gone by since OpenMenu, and the unscaled grace
 * time has run out. Arming happens in a later Update once no mouse button or touch is held, so the
 * release that opened the menu cannot also close it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brarinix.UI
{
    public class MainMenu : MonoBehaviour
    {
        [SerializeField] private GameObject mainMenu;
        /// <summary>
        /// Unscaled time before which outside releases are ignored; OpenMenu sets it.
        /// </summary>
        private float _suppressOutsideCloseUntil = 0f;
        /// <summary>
        /// False from OpenMenu until a frame with no pointer held; while false, every outside
        /// release is swallowed.
        /// </summary>
        private bool _outsideCloseArmed = false;


        // Update is called once per frame
        void Update()
        {
            // Escape only hides the panel; showing it again goes through OpenMenu.
            if (UnityEngine.InputSystem.Keyboard.current != null && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                if (mainMenu != null)
                {
                    mainMenu.SetActive(false);
                }
            }

            if (mainMenu != null && mainMenu.activeSelf && PointerPressedThisFrame(out var screenPos))
            {
                // This return also skips the arming check at the end of Update, so arming can only
                // happen on a frame without a release.
                if (!_outsideCloseArmed)
                {
                    // Ignore the first press while buttons duplicate onto another layer.
                    return;
                }
                // Blocks releases on the same frame OpenMenu ran, when Update runs after the
                // opening button's handler.
                if (Time.frameCount <= _openedOnFrame)
                {
                    return;
                }

                // Uses unscaledTime so the grace window still expires while Time.timeScale is
                // zero.
                if (Time.unscaledTime < _suppressOutsideCloseUntil)
                {
                    return;
                }

                // A release on the panel's own background, with no Button ancestor, counts as
                // outside and closes it.
                if (!IsClickOnMenuButton(screenPos))
                {
                    mainMenu.SetActive(false);
                }
            }

            // Runs last in Update. For example, if a mouse release opens the menu on frame 10 and
            // nothing is held on frame 11, this sets the flag, and from then on an outside release
            // closes the panel.
            if (mainMenu != null && mainMenu.activeSelf && !_outsideCloseArmed && !AnyPointerPressedNow())
            {
                _outsideCloseArmed = true;
            }
        }

        /// <summary>
        /// OpenMenu treats negative values as zero; with 0.12 and OpenMenu at unscaled time 5.00,
        /// releases before 5.12 are ignored.
        /// </summary>
        [SerializeField] private float outsideCloseGraceSeconds = 0.12f;
        /// <summary>
        /// -1 until OpenMenu first runs, so every frame passes the frame check.
        /// </summary>
        private int _openedOnFrame = -1;

        public void OpenMenu()
        {
            if (mainMenu != null)
            {
                mainMenu.SetActive(true);
                // Swallow the opening click (and duplicated overlay clicks) so
                // the same frame does not immediately close the menu.
                _suppressOutsideCloseUntil = Time.unscaledTime + Mathf.Max(0f, outsideCloseGraceSeconds);
                _openedOnFrame = Time.frameCount;
                // Disarming makes the next arming wait until every pointer is let go.
                _outsideCloseArmed = false;
            }
        }

        public void OnMainMenu()
        {
            SceneManager.LoadScene("MainMenu");
        }

        public void OnQuit()
        {
            Application.Quit();
        }

        public void OnSaveGame()
        {
            if (!Save.SaveGameService.SaveFromCurrentScene(out var error))
            {
                Debug.LogError($"Save failed: {error}");
                return;
            }

            Debug.Log("Game saved.");
        }

        public void OnLoadGame()
        {
            // The Loading scene is entered only once a load is queued; on failure the current
            // scene stays.
            if (!Save.SaveGameService.QueueLoadFromDisk(out var error))
            {
                Debug.LogWarning($"Load failed: {error}");
                return;
            }

            SceneManager.LoadScene("Loading");
        }

        /// <summary>
        /// Reports a left-button release, checked before a primary-touch release, and outputs that
        /// pointer's position; screenPos stays default when it returns false.
        /// </summary>
        private static bool PointerPressedThisFrame(out Vector2 screenPos)
        {
            screenPos = default;
            if (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.leftButton.wasReleasedThisFrame)
            {
                screenPos = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
                return true;
            }

            if (UnityEngine.InputSystem.Touchscreen.current != null && UnityEngine.InputSystem.Touchscreen.current.primaryTouch.press.wasReleasedThisFrame)
            {
                screenPos = UnityEngine.InputSystem.Touchscreen.current.primaryTouch.position.ReadValue();
                return true;
            }

            return false;
        }

        private bool IsClickOnMenuButton(Vector2 screenPos)
        {
            // With no event system or panel nothing counts as a menu button, so the caller treats
            // the release as outside.
            if (UnityEngine.EventSystems.EventSystem.current == null || mainMenu == null)
            {
                return false;
            }

            var ped = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                position = screenPos
            };
            var results = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
            // RaycastAll collects hits from every active raycaster, so a button beneath another
            // graphic is still found.
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(ped, results);

            for (var i = 0; i < results.Count; i++)
            {
                var go = results[i].gameObject;
                if (go == null)
                {
                    continue;
                }

                if (!go.transform.IsChildOf(mainMenu.transform))
                {
                    continue;
                }

                // GetComponentInParent checks the hit object and then its ancestors, so a Button's
                // text or icon children count.
                if (go.GetComponentInParent<UnityEngine.UI.Button>() != null)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool AnyPointerPressedNow()
        {
            // Checks the held state rather than a release, so arming waits until the button or
            // finger is fully up.
            if (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.leftButton.isPressed)
            {
                return true;
            }

            if (UnityEngine.InputSystem.Touchscreen.current != null && UnityEngine.InputSystem.Touchscreen.current.primaryTouch.press.isPressed)
            {
                return true;
            }

            return false;
        }
    }

}
