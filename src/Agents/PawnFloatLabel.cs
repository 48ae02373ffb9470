using UnityEngine;
using TMPro;
using System.Collections;

namespace Brarinix.Agents
{
    // PawnFloatLabel — small colored floating text above a pawn.
    // Hidden again after the animation ends.
    //
    // Two render modes:
    //  1. World-space TextMeshPro child of this transform, so it moves
    //     with the pawn.
    //  2. Screen-space overlay TextMeshProUGUI (when useScreenOverlay is
    //     on). Lives on a high-sorting overlay Canvas, and the world
    //     position is converted to screen each frame so the text lines
    //     up with the pawn body.
    public class PawnFloatLabel : MonoBehaviour
    {
        [Header("World Text")]
        [SerializeField] TextMeshPro textMesh;

        [Header("Mode")]
        [SerializeField] private bool useScreenOverlay = true;

        [SerializeField] Vector3 localOffset = new Vector3(0f, 0.8f, 0f);
        [SerializeField] float rise  = 0.35f;     // how far up the label flies
        [SerializeField] float bounce = 0.15f;    // small arcing pop
        [SerializeField] string sortingLayerName = "UI";
        [SerializeField] int    sortingOrder     = 500;
        [SerializeField] float  worldZOffset     = -0.2f;
        [SerializeField] private bool forceOverlayRendering = true;

        [Header("Screen Overlay")]
        [SerializeField] Vector2 screenOffset = new Vector2(0f, 24f);

        private TextMeshProUGUI _screenText;
        /// <summary>
        /// Static so every pawn shares one canvas. Unity's null check reports a destroyed canvas as
        /// null, so a new one is built after the old one is gone.
        /// </summary>
        private static Canvas _overlayCanvas;
        Coroutine _co;

        void Awake()
        {
            if (useScreenOverlay)
            {
                EnsureScreenText();
                // In overlay mode the world text stays hidden and is never driven.
                if (textMesh != null) textMesh.gameObject.SetActive(false);
                return;
            }

            if (textMesh == null)
            {
                var go = new GameObject("FloatLabel");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = localOffset;
                textMesh = go.AddComponent<TextMeshPro>();
                textMesh.alignment = TextAlignmentOptions.Center;
                textMesh.fontSize  = 2.5f;
                textMesh.sortingOrder = 200;
            }
            textMesh.sortingLayerID = SortingLayer.NameToID(sortingLayerName);
            textMesh.sortingOrder   = sortingOrder;
            // isOverlay makes the TMP draw on top of other geometry regardless of depth.
            textMesh.isOverlay      = forceOverlayRendering;

            // Place the world TMP above the pawn and slightly forward so it's never under the body.
            textMesh.transform.localPosition = localOffset + new Vector3(0f, 0f, worldZOffset);
            textMesh.gameObject.SetActive(false);
        }

        public void Show(string msg, Color color, float duration = 1.6f)
        {
            if (string.IsNullOrEmpty(msg)) return;
            if (useScreenOverlay)
            {
                EnsureScreenText();
                if (_screenText == null) return;
            }
            else
            {
                if (textMesh == null) return;
            }
            // A new Show restarts the animation, because two coroutines would fight over the same
            // text, position and alpha.
            if (_co != null) StopCoroutine(_co);
            _co = StartCoroutine(CoShow(msg, color, duration));
        }

        IEnumerator CoShow(string msg, Color color, float duration)
        {
            if (useScreenOverlay)
            {
                _screenText.text  = msg;
                // The caller's alpha is ignored because the fade below drives alpha from 1 down to
                // 0.
                _screenText.color = new Color(color.r, color.g, color.b, 1f);
                _screenText.gameObject.SetActive(true);
            }
            else
            {
                textMesh.text  = msg;
                textMesh.color = new Color(color.r, color.g, color.b, 1f);
                textMesh.gameObject.SetActive(true);
            }
            float t = 0f;
            // With a duration of zero or less the loop never runs, so the label is shown and
            // hidden in the same frame.
            while (t < duration)
            {
                t += Time.deltaTime;
                // Clamped because the last frame can push t past duration. With the defaults, u =
                // 0.5 gives y = 0.15 + 0.175 = 0.325, and u = 1 gives y = 0.35 since sin(pi) is 0.
                float u = Mathf.Clamp01(t / duration);

                // Vertical rise in world units: an arcing pop plus a steady climb.
                float y = Mathf.Sin(u * Mathf.PI) * bounce + u * rise;

                if (useScreenOverlay)
                {
                    // Project the pawn's world position to screen each frame.
                    var cam = Camera.main;
                    // Without a main camera the label keeps its last screen position but still
                    // fades.
                    if (cam != null)
                    {
                        Vector3 worldPos = transform.position + localOffset + new Vector3(0f, y, 0f);
                        Vector3 sp = cam.WorldToScreenPoint(worldPos);
                        // On a ScreenSpaceOverlay canvas the RectTransform position is in screen
                        // pixels, so the projected point plus screenOffset can be assigned
                        // directly. Depth is dropped.
                        _screenText.rectTransform.position = (Vector2)sp + screenOffset;
                    }
                    var c = _screenText.color; c.a = 1f - u; _screenText.color = c;
                }
                else
                {
                    textMesh.transform.localPosition = localOffset + new Vector3(0f, y, worldZOffset);
                    var c = textMesh.color; c.a = 1f - u; textMesh.color = c;
                }
                yield return null;
            }

            if (useScreenOverlay)
            {
                _screenText.gameObject.SetActive(false);
            }
            else
            {
                textMesh.gameObject.SetActive(false);
                // Back to the rest position that Awake set.
                textMesh.transform.localPosition = localOffset + new Vector3(0f, 0f, worldZOffset);
            }
            _co = null;
        }

        // The screen label lives under the shared canvas, not under the pawn: it goes with the pawn.
        void OnDestroy()
        {
            if (_screenText != null) Destroy(_screenText.gameObject);
        }

        // EnsureScreenText — lazily build a screen-space Canvas + TMP_UGUI the
        // first time we need it. Single shared Canvas across all pawns so we
        // don't create N duplicate canvases in a busy scene.
        private void EnsureScreenText()
        {
            // Each pawn gets its own label. Only the canvas is shared.
            if (_screenText != null) return;

            if (_overlayCanvas == null)
            {
                var go = new GameObject("PawnFloatLabelCanvas");
                _overlayCanvas = go.AddComponent<Canvas>();
                _overlayCanvas.renderMode   = RenderMode.ScreenSpaceOverlay;
                _overlayCanvas.sortingOrder = 5000; // very high so it draws above world UI
                go.AddComponent<UnityEngine.UI.CanvasScaler>();
                var raycaster = go.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                raycaster.enabled = false; // pass-through
            }

            var label = new GameObject("FloatLabelUI");
            label.transform.SetParent(_overlayCanvas.transform, false);
            _screenText = label.AddComponent<TextMeshProUGUI>();
            _screenText.alignment = TextAlignmentOptions.Center;
            _screenText.fontSize  = 15f;        // measured in screen px
            _screenText.raycastTarget = false;
            _screenText.gameObject.SetActive(false);
        }
    }
}
