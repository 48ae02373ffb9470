/*
 * Moves and zooms a 2D camera from keyboard, mouse wheel, middle-mouse drag and two-finger touch,
 * and keeps the view inside a world rectangle. Each Update runs these handlers in order: touch
 * pinch and pan, wheel zoom, key pan, then drag pan. Each one writes the camera's position or
 * zoom, and ClampCamera runs last so the whole frame's movement is bounded. Zoom steps through a
 * PixelPerfectCamera's assetsPPU when one is found; otherwise it changes orthographicSize, or
 * field of view for a perspective camera on touch. Touch gesture state carries between frames in a
 * stored midpoint and finger distance.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.U2D;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Brarinix.UI
{
    public class CameraController2D : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private Camera cam;

        [Header("Pan")]
        [SerializeField] private float panSpeed = 12f;
        /// <summary>
        /// Multiplier on the drag delta; at 1 the world point grabbed with the middle button stays
        /// under the cursor.
        /// </summary>
        [SerializeField] private float dragPanSpeed = 1f;
        [SerializeField] private bool enableMiddleMouseDrag = true;

        [Header("Zoom")]
        [SerializeField] private float zoomSpeed = 2.5f;
        [SerializeField] private float minOrthoSize = 3f;
        [SerializeField] private float maxOrthoSize = 25f;
        [SerializeField] private bool enableTouchPinchZoom = true;
        /// <summary>
        /// Zoom change per screen pixel of finger-spread change, in ortho size or degrees of field
        /// of view; a 12 px spread change alters ortho size by 0.12.
        /// </summary>
        [SerializeField] private float touchPinchZoomSpeed = 0.01f;
        /// <summary>
        /// Screen pixels the finger distance must move away from the stored distance before a pinch
        /// counts.
        /// </summary>
        [SerializeField] private float touchPinchStepThreshold = 8f;
        [SerializeField] private bool enableTouchTwoFingerPan = true;
        [SerializeField] private float touchTwoFingerPanSpeed = 1f;
        /// <summary>
        /// A pinch wins over two-finger pan only when the spread change exceeds midpoint travel
        /// times this factor; with 1.25, a 10 px midpoint move needs more than 12.5 px of spread
        /// change.
        /// </summary>
        [SerializeField] private float touchPinchDominance = 1.25f;

        [Header("Pixel Perfect Zoom (PPU steps)")]
        [SerializeField] private PixelPerfectCamera ppc;
        [SerializeField] private int[] ppuSteps = { 8, 16, 32, 64 };
        [SerializeField] private int startStepIndex = 1; // default 16
        /// <summary>
        /// Current index into ppuSteps; every write is clamped to the array range before assetsPPU
        /// is read from it.
        /// </summary>
        private int _ppuIndex;

        [Header("Clamp (world-space)")]
        [SerializeField] private bool clampToBounds = true;
        [SerializeField] private Vector2 worldMin = new Vector2(-10f, -10f);
        [SerializeField] private Vector2 worldMax = new Vector2(10f, 10f);

        private Vector3 _dragStartWorld;
        private bool _dragging;
        private float _lastOrtho;
        /// <summary>
        /// -1 means no previous two-finger distance and NaN in x means no previous midpoint; both
        /// reset whenever fewer than two touches are active, so a new gesture never measures
        /// against an old one.
        /// </summary>
        private float _lastTouchPinchDistance = -1f;
        private Vector2 _lastTouchMidpoint = new Vector2(float.NaN, float.NaN);

        private void LateUpdate()
        {
            if (cam == null) return;
            _lastOrtho = cam.orthographicSize;
        }
        /// <summary>
        /// Falls back to the main camera and looks for a PixelPerfectCamera on it, so pixel-perfect
        /// zoom works without assigning ppc.
        /// </summary>
        private void Awake()
        {
            if (cam == null) cam = Camera.main;
            if (ppc == null && cam != null) ppc = cam.GetComponent<PixelPerfectCamera>();
        }
        private void Start()
        {
            if (cam == null) cam = Camera.main;
            cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minOrthoSize, maxOrthoSize);

            if (ppc != null)
            {
                // An out-of-range startStepIndex starts at the nearest end of ppuSteps.
                _ppuIndex = Mathf.Clamp(startStepIndex, 0, ppuSteps.Length - 1);
                ppc.assetsPPU = ppuSteps[_ppuIndex];
            }
        }

        private void Update()
        {
            if (cam == null) return;

            HandleTouchPinchZoom();
            HandleZoom();
            HandlePanKeys();
            HandleDragPan();

            // Clamping after every mover means no input can leave the view outside the bounds at
            // frame end.
            if (clampToBounds) ClampCamera();
        }

        // ---------------------------
        // Zoom: PPU steps when available
        // ---------------------------
        private void HandleZoom()
        {
            // The wheel is ignored during a two-finger gesture so it cannot also step the zoom.
            if (Touchscreen.current != null && CountActiveTouches(Touchscreen.current) >= 2)
                return;

            float scroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            if (Mathf.Abs(scroll) < 0.01f) return;

            // Only the sign of the scroll is used: one frame of scrolling moves one PPU step or
            // zoomSpeed of ortho size, however large the value.
            int dir = scroll > 0f ? +1 : -1;

            if (ppc != null)
            {
                _ppuIndex = Mathf.Clamp(_ppuIndex + dir, 0, ppuSteps.Length - 1);
                ppc.assetsPPU = ppuSteps[_ppuIndex];
            }
            else
            {
                cam.orthographicSize = Mathf.Clamp(cam.orthographicSize - dir * zoomSpeed, minOrthoSize, maxOrthoSize);
            }
        }

        private void HandleTouchPinchZoom()
        {
            if (!enableTouchPinchZoom) return;
            if (Touchscreen.current == null) return;

            if (!TryGetTwoActiveTouchPositions(Touchscreen.current, out Vector2 p0, out Vector2 p1))
            {
                _lastTouchPinchDistance = -1f;
                _lastTouchMidpoint = new Vector2(float.NaN, float.NaN);
                return;
            }

            // Midpoint travel measures pan and change in finger distance measures pinch; both are
            // zero on a gesture's first frame because no previous value exists.
            Vector2 midpoint = 0.5f * (p0 + p1);
            float midpointDelta = 0f;
            if (!float.IsNaN(_lastTouchMidpoint.x))
                midpointDelta = (midpoint - _lastTouchMidpoint).magnitude;

            float distance = Vector2.Distance(p0, p1);
            float pinchDelta = 0f;
            if (_lastTouchPinchDistance >= 0f)
                pinchDelta = distance - _lastTouchPinchDistance;

            // Example: distance goes from 200 to 212 while the midpoint moves 4 px; pinchDelta 12
            // passes the threshold of 8 and beats 4 × 1.25 = 5, so this frame zooms and does not
            // pan.
            bool hasMeaningfulPinch = Mathf.Abs(pinchDelta) >= touchPinchStepThreshold;

            // If finger spread does not dominate gesture motion, treat as two-finger pan.
            bool pinchDominates = midpointDelta <= 0.001f || Mathf.Abs(pinchDelta) > midpointDelta * touchPinchDominance;
            bool applyPinch = enableTouchPinchZoom && hasMeaningfulPinch && pinchDominates;

            if (enableTouchTwoFingerPan)
            {
                // Old and new midpoints are mapped to world space and the camera moves by their
                // difference, keeping the world point between the fingers under them.
                if (!float.IsNaN(_lastTouchMidpoint.x) && !applyPinch)
                {
                    Vector3 worldLastMidpoint = cam.ScreenToWorldPoint(
                        new Vector3(_lastTouchMidpoint.x, _lastTouchMidpoint.y, cam.nearClipPlane));
                    Vector3 worldCurrentMidpoint = cam.ScreenToWorldPoint(
                        new Vector3(midpoint.x, midpoint.y, cam.nearClipPlane));
                    Vector3 worldDelta = (worldLastMidpoint - worldCurrentMidpoint) * touchTwoFingerPanSpeed;
                    cam.transform.position += new Vector3(worldDelta.x, worldDelta.y, 0f);
                }

                // The midpoint is stored every frame, pinch frames included, so a later pan frame
                // measures only its own travel.
                _lastTouchMidpoint = midpoint;
            }
            else
            {
                _lastTouchMidpoint = new Vector2(float.NaN, float.NaN);
            }

            // A gesture's first frame only records the distance; nothing zooms.
            if (_lastTouchPinchDistance < 0f)
            {
                _lastTouchPinchDistance = distance;
                return;
            }

            if (hasMeaningfulPinch) // a slow pinch's small changes add up until they pass the threshold
                _lastTouchPinchDistance = distance;

            if (!applyPinch)
                return;

            if (ppc != null && ppuSteps != null && ppuSteps.Length > 0)
            {
                // Spreading the fingers steps one PPU entry up and pinching in steps one down, one
                // step per frame however far past the threshold.
                int dir = pinchDelta > 0f ? +1 : -1;
                _ppuIndex = Mathf.Clamp(_ppuIndex + dir, 0, ppuSteps.Length - 1);
                ppc.assetsPPU = ppuSteps[_ppuIndex];
                return;
            }

            // Spreading by 12 px with speed 0.01 lowers the size by 0.12, zooming in.
            if (cam.orthographic)
            {
                cam.orthographicSize = Mathf.Clamp(
                    cam.orthographicSize - pinchDelta * touchPinchZoomSpeed,
                    minOrthoSize, maxOrthoSize);
                return;
            }

            cam.fieldOfView = Mathf.Clamp(
                cam.fieldOfView - pinchDelta * touchPinchZoomSpeed,
                20f, 75f);
        }

        /// <summary>
        /// Ended, Canceled and None don't count, so a lifted finger leaves the gesture that same
        /// frame.
        /// </summary>
        private static bool IsTouchActive(TouchPhase phase)
        {
            return phase == TouchPhase.Began
                || phase == TouchPhase.Moved
                || phase == TouchPhase.Stationary;
        }

        private static int CountActiveTouches(Touchscreen ts)
        {
            if (ts == null)
                return 0;

            int activeCount = 0;
            var touches = ts.touches;
            for (int i = 0; i < touches.Count; i++)
            {
                if (IsTouchActive(touches[i].phase.ReadValue()))
                    activeCount++;
            }

            return activeCount;
        }

        /// <summary>
        /// Takes the first two active touches in the touchscreen's order and stops, ignoring
        /// further fingers; with fewer than two it returns false and both outputs stay default.
        /// </summary>
        private static bool TryGetTwoActiveTouchPositions(Touchscreen ts, out Vector2 p0, out Vector2 p1)
        {
            p0 = default;
            p1 = default;
            if (ts == null)
                return false;

            bool has0 = false;
            bool has1 = false;

            var touches = ts.touches;
            for (int i = 0; i < touches.Count; i++)
            {
                var touch = touches[i];
                if (!IsTouchActive(touch.phase.ReadValue()))
                    continue;

                if (!has0)
                {
                    p0 = touch.position.ReadValue();
                    has0 = true;
                }
                else if (!has1)
                {
                    p1 = touch.position.ReadValue();
                    has1 = true;
                    break;
                }
            }

            return has0 && has1;
        }

        // Keep pan speed feeling consistent while changing pixels-per-unit.
        private float ZoomScale()
        {
            // Example with steps 8, 16, 32, 64 and start index 1: at 64 PPU the scale is 64 / 16 =
            // 4, so key pan covers a quarter as many world units; at 8 it is 0.5 and pan doubles.
            if (ppc != null && ppuSteps != null && ppuSteps.Length > 0)
            {
                // Lower PPU => covers more overall distance. Normalize to startStep.
                return (float)ppuSteps[_ppuIndex] / ppuSteps[startStepIndex];
            }
            return 1f; // ortho-size path already covers more space; panning stays constant.
        }

        private void HandlePanKeys()
        {
            float h = 0f, v = 0f;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) h -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) h += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) v -= 1f;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) v += 1f;
            }

            if (Mathf.Abs(h) < 0.01f && Mathf.Abs(v) < 0.01f) return;

            // Multiplying by frame time makes panSpeed world units per second at the start step.
            float speed = panSpeed * Time.deltaTime * (1f / ZoomScale());
            cam.transform.position += new Vector3(h, v, 0f) * speed;
        }

        private void HandleDragPan()
        {
            if (!enableMiddleMouseDrag) return;
            if (Mouse.current == null) return;

            // The world point under the cursor at press is kept for the whole drag.
            if (Mouse.current.middleButton.wasPressedThisFrame)
            {
                _dragging = true;
                _dragStartWorld = cam.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            }

            if (Mouse.current.middleButton.wasReleasedThisFrame)
                _dragging = false;

            if (!_dragging) return;

            // The camera moves by how far the grabbed point has drifted from the cursor, which
            // puts that point back under the cursor, so the view follows the mouse without summing
            // deltas.
            var curWorld = cam.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            var delta = _dragStartWorld - curWorld;
            cam.transform.position += new Vector3(delta.x, delta.y, 0f) * dragPanSpeed;
        }

        private void ClampCamera()
        {
            // orthographicSize is half the view height in world units, and width follows from
            // aspect; size 5, aspect 1.6 and bounds -10..10 give halfW 8, limiting x to -2..2.
            float halfH = cam.orthographicSize;
            float halfW = halfH * cam.aspect;

            var p = cam.transform.position;

            p.x = Mathf.Clamp(p.x, worldMin.x + halfW, worldMax.x - halfW);
            p.y = Mathf.Clamp(p.y, worldMin.y + halfH, worldMax.y - halfH);

            cam.transform.position = p;
        }

        /// <summary>
        /// New bounds apply at the next clamp, which is the next Update when clampToBounds is on.
        /// </summary>
        public void SetBounds(Vector2 min, Vector2 max)
        {
            worldMin = min;
            worldMax = max;
        }

        // Snap to a world position (keeps z)
        public void SnapTo(Vector3 worldPos)
        {
            // z is kept so the camera stays at its depth in front of the scene.
            cam.transform.position = new Vector3(worldPos.x, worldPos.y, cam.transform.position.z);
            if (clampToBounds) ClampCamera();
        }
    }
}
