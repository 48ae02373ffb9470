// Stand-in for Unity's engine API (Input System: keyboard, mouse, touch types), written for this project; not Unity's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl { }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    /// <summary>Always present; the host presses its buttons and moves it.</summary>
    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        /// <summary>Keeps the value the host set until it sets another.</summary>
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    /// <summary>Always present; the host presses its keys (FindKey).</summary>
    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();

        readonly Dictionary<string, KeyControl> m_Keys = new Dictionary<string, KeyControl>(StringComparer.OrdinalIgnoreCase);

        Keyboard()
        {
            foreach (var p in GetType().GetProperties())
                if (p.PropertyType == typeof(KeyControl)) p.GetValue(this);
        }

        KeyControl K([CallerMemberName] string property = null)
        {
            var key = property.Substring(0, property.Length - 3);
            if (!m_Keys.TryGetValue(key, out var control)) m_Keys[key] = control = new KeyControl();
            return control;
        }

        /// <summary>Stand-in only: the key named like its property without "Key" ("escape", "f10", "a", "leftArrow"…), case-insensitive, or null.</summary>
        public KeyControl FindKey(string name) => name != null && m_Keys.TryGetValue(name, out var k) ? k : null;

        /// <summary>
        /// Only these thirteen keys exist in this stub, so FindKey gives null for any other name;
        /// Unity's Keyboard has a control for every key.
        /// </summary>
        public KeyControl aKey => K(); public KeyControl cKey => K(); public KeyControl dKey => K();
        public KeyControl sKey => K(); public KeyControl wKey => K();
        public KeyControl escapeKey => K(); public KeyControl backquoteKey => K(); public KeyControl f10Key => K(); public KeyControl f12Key => K();
        public KeyControl leftArrowKey => K(); public KeyControl rightArrowKey => K(); public KeyControl upArrowKey => K(); public KeyControl downArrowKey => K();
    }

    /// <summary>Declared so the scripts compile; current is always null here.</summary>
    public class Touchscreen : Pointer
    {
        public static Touchscreen current => null;

        public TouchControl primaryTouch { get; } = new TouchControl();
        public ReadOnlyArray<TouchControl> touches { get; } = new ReadOnlyArray<TouchControl>(new TouchControl[0]);
    }

    /// <summary>Per-frame edge state, latched by PlayerLoop.RunFrame.</summary>
    internal static class InputState
    {
        internal static void BeginFrame()
        {
            foreach (var b in ButtonControl.s_All) b.Latch();
        }

        internal static void Reset()
        {
            foreach (var b in ButtonControl.s_All) b.Release();
            Mouse.current.position.SetValue(Vector2.zero);
            Mouse.current.scroll.SetValue(Vector2.zero);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal static readonly List<ButtonControl> s_All = new List<ButtonControl>();

        bool m_Held, m_Now;

        public ButtonControl() { s_All.Add(this); }

        public bool isPressed => m_Now;
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        public override float ReadValue() => m_Now ? 1f : 0f;

        /// <summary>Stand-in only: holds or releases the button; the frame edges follow at the next RunFrame.</summary>
        public void SetPressed(bool pressed) => m_Held = pressed;

        internal void Latch()
        {
            wasPressedThisFrame = m_Held && !m_Now;
            wasReleasedThisFrame = !m_Held && m_Now;
            m_Now = m_Held;
        }

        internal void Release() { m_Held = m_Now = wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 m_Value;
        public override Vector2 ReadValue() => m_Value;
        /// <summary>Stand-in only: sets the value read from now on.</summary>
        public void SetValue(Vector2 value) => m_Value = value;
    }

    public class IntegerControl : InputControl<int>
    {
        /// <summary>
        /// Always 0 here; in Unity this reads the id of the touch.
        /// </summary>
        public override int ReadValue() => 0;
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        /// <summary>
        /// Always None here; in Unity this reads the touch's current phase.
        /// </summary>
        public override TouchPhase ReadValue() => TouchPhase.None;
    }

    public class TouchPressControl : ButtonControl { }

    public class TouchControl : InputControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public IntegerControl touchId { get; } = new IntegerControl();
        public Vector2Control position { get; } = new Vector2Control();
        public TouchPhaseControl phase { get; } = new TouchPhaseControl();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Offers only Count and an indexer; Unity's ReadOnlyArray also implements IReadOnlyList, so it
    /// works with foreach and LINQ.
    /// </summary>
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array; }
        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
    }
}
