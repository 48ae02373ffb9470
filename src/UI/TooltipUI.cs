/*
 * Displays a text box that follows the pointer on its parent canvas. Show fills the label,
 * activates the root and positions it at once. Update then moves it every frame while the root
 * stays active, and Hide deactivates it.
 */
using TMPro;
using UnityEngine;

namespace Brarinix.UI
{
    public class TooltipUI : MonoBehaviour
    {
        [SerializeField] private RectTransform root;
        [SerializeField] private TMP_Text label;
        /// <summary>
        /// Added in canvas-local units; the default puts the box 12 to the right of and 12 below
        /// the pointer, since local y grows upward.
        /// </summary>
        [SerializeField] private Vector2 offset = new Vector2(12f, -12f);

        private Canvas _canvas;

        private void Awake()
        {
            _canvas = GetComponentInParent<Canvas>();
            // Starts hidden until the first Show.
            Hide();
        }

        private void Update()
        {
            if (root != null && root.gameObject.activeSelf)
            {
                FollowMouse();
            }
        }

        private void FollowMouse()
        {
            if (_canvas == null)
            {
                return;
            }

            // Falls back to (0,0) without a mouse; a held primary touch overrides the mouse
            // position.
            Vector2 mousePos = UnityEngine.InputSystem.Mouse.current != null ? UnityEngine.InputSystem.Mouse.current.position.ReadValue() : Vector2.zero;
            
            if (UnityEngine.InputSystem.Touchscreen.current != null && UnityEngine.InputSystem.Touchscreen.current.primaryTouch.press.isPressed)
            {
                mousePos = UnityEngine.InputSystem.Touchscreen.current.primaryTouch.position.ReadValue();
            }

            // Screen Space Overlay canvases need a null camera for this conversion; other modes
            // use the canvas's world camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _canvas.transform as RectTransform,
                mousePos,
                _canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : _canvas.worldCamera,
                out Vector2 localPos);

            root.anchoredPosition = localPos + offset;
        }

        public void Show(string text)
        {
            if (label)
            {
                label.text = text;
            }

            if (root)
            {
                root.gameObject.SetActive(true);
            }

            // Positioning at once keeps the box from showing for a frame at its previous spot.
            FollowMouse();
        }

        public void Hide()
        {
            if (root)
            {
                root.gameObject.SetActive(false);
            }
        }
    }
}
