// Stand-in for Unity's engine API (messages, frame loop, scenes, Time, Debug, Instantiate), written for this project; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Stand-in only: the frame loop and scene table that Unity runs, driven by the host and tests.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_ToDestroy = new List<Object>();
        static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        static string s_PendingScene;

        public static string ActiveScene { get; private set; }
        public static bool QuitRequested { get; internal set; }

        public static void RegisterScene(string name, Action build) => s_Scenes[name] = build;

        /// <summary>Immediate: destroys everything not kept by DontDestroyOnLoad, then runs the scene's builder.</summary>
        public static void LoadScene(string name)
        {
            if (!s_Scenes.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered.");
                return;
            }
            foreach (var go in s_Objects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null && !go.m_Keep) DestroyObject(go);
            ActiveScene = name;
            build();
        }

        internal static void QueueScene(string name) => s_PendingScene = name;

        /// <summary>
        /// A frame here sends Start, Update, coroutine steps and LateUpdate, with no FixedUpdate.
        /// Unity also calls FixedUpdate on its fixed timestep.
        /// </summary>
        public static void RunFrame(float unscaledDelta)
        {
            InputSystem.InputState.BeginFrame();
            Time.Advance(unscaledDelta);
            FlushDestroys();

            var behaviours = s_Behaviours.ToArray();
            foreach (var b in behaviours)
            {
                if (!b.m_Live || b.m_Started) continue;
                b.m_Started = true;
                if (Send(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
            }
            foreach (var b in behaviours)
                if (b.m_Live && b.m_Started) Call(b, Bind(b).m_Update, "Update");

            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_StepFrame >= Time.frameCount) continue;
                if (co.m_WaitFor != null && !co.m_WaitFor.m_Done) continue;
                co.m_WaitFor = null;
                Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);

            foreach (var b in behaviours)
                if (b.m_Live && b.m_Started) Call(b, Bind(b).m_LateUpdate, "LateUpdate");

            FlushDestroys();
            var scene = s_PendingScene;
            s_PendingScene = null;
            if (scene != null) LoadScene(scene);
        }

        /// <summary>Every live GameObject in creation order, inactive ones too.</summary>
        public static IEnumerable<GameObject> AllGameObjects() => s_Objects.Where(g => !g.m_Destroyed).ToArray();

        /// <summary>For tests: destroys everything (DontDestroyOnLoad too), clears pending work, resets Time and input.</summary>
        public static void Reset()
        {
            foreach (var go in s_Objects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyObject(go);
            foreach (var go in s_Objects.ToArray()) MarkDestroyed(go);
            s_Objects.Clear(); s_Behaviours.Clear(); s_Coroutines.Clear(); s_ToDestroy.Clear();
            s_PendingScene = ActiveScene = null;
            QuitRequested = false;
            Time.Reset();
            InputSystem.InputState.Reset();
        }

        /// <summary>The first active and enabled component of a list kept by its type (destroyed ones are dropped).</summary>
        internal static T FirstLive<T>(List<T> all) where T : Component
        {
            all.RemoveAll(c => c.m_Destroyed);
            foreach (var c in all)
                if (c.m_Live) return c;
            return null;
        }

        // ---- messages ----

        static MethodInfo FindMessage(Type type, string message)
        {
            if (s_Messages.TryGetValue((type, message), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_Messages[(type, message)] = m;
        }

        /// <summary>Calls a message method if the object has one; an exception is logged and swallowed.</summary>
        internal static object Send(Object target, string message)
        {
            var m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogCaught(e, message, target); return null; }
        }

        static MonoBehaviour Bind(MonoBehaviour b)
        {
            if (b.m_Bound) return b;
            b.m_Bound = true;
            b.m_Update = MakeAction(b, "Update");
            b.m_LateUpdate = MakeAction(b, "LateUpdate");
            return b;
        }

        static Action MakeAction(MonoBehaviour b, string message)
        {
            var m = FindMessage(b.GetType(), message);
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)m.CreateDelegate(typeof(Action), b);
            return () => m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        static void Call(MonoBehaviour b, Action action, string message)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception e) { Debug.LogCaught(e, message, b); }
        }

        // ---- activation ----

        internal static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) s_Behaviours.Add(mb);
            if (go.activeInHierarchy) Enliven(c);
        }

        static void Enliven(Component c)
        {
            if (c.m_Destroyed) return;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Send(c, "Awake");
            }
            if (c.m_Destroyed || c.m_Live || !c.EnabledFlag || !c.m_GameObject.activeInHierarchy) return;
            c.m_Live = true;
            Send(c, "OnEnable");
        }

        static void Deaden(Component c)
        {
            if (!c.m_Live) return;
            c.m_Live = false;
            Send(c, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) Enliven(b); else Deaden(b);
        }

        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now && !wasActive) Activate(go);
            else if (!now && wasActive) Deactivate(go);
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Enliven(c);
            }
            foreach (var child in go.transform.m_Children.ToArray())
            {
                if (!go.activeInHierarchy) return;
                var cg = child.m_GameObject;
                if (child.m_Parent == go.transform && cg.m_ActiveSelf && !cg.m_Destroyed) Activate(cg);
            }
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                Deaden(c);
                if (c is MonoBehaviour mb) StopCoroutines(mb);
            }
            foreach (var child in go.transform.m_Children.ToArray()) Deactivate(child.m_GameObject);
        }

        internal static void Reparent(Transform t, Transform parent, bool worldPositionStays)
        {
            if ((object)parent != null && parent.m_Destroyed) parent = null;
            if (ReferenceEquals(t.m_Parent, parent)) return;
            if (parent != null && parent.IsChildOf(t))
            {
                Debug.LogError($"Cannot make '{t.name}' a child of its own descendant '{parent.name}'.");
                return;
            }
            var go = t.m_GameObject;
            bool was = go.activeInHierarchy;
            var world = t.position;
            t.m_Parent?.m_Children.Remove(t);
            t.m_Parent = parent;
            parent?.m_Children.Add(t);
            if (worldPositionStays) t.position = world;
            HierarchyChanged(go, was);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner);
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_Coroutines)
                if (ReferenceEquals(co.m_Owner, owner)) co.m_Done = true;
        }

        /// <summary>Runs a coroutine up to its next yield; a yielded IEnumerator runs inside, a yielded Coroutine is waited for.</summary>
        static void Step(Coroutine co)
        {
            co.m_StepFrame = Time.frameCount;
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    co.m_Done = true;
                    Debug.LogCaught(e, CoroutineName(top), co.m_Owner);
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) Finish(co);
                    continue;
                }
                if (top.Current is IEnumerator inner) { co.m_Stack.Push(inner); continue; }
                // Any other yielded value, whether null or an object such as a wait instruction,
                // only makes the coroutine resume on a later frame. Unity instead honours yield
                // instructions such as WaitForSeconds, which waits for scaled time to pass.
                co.m_WaitFor = top.Current as Coroutine;
                return;
            }
        }

        /// <summary>Ends a coroutine and resumes at once those that yielded it.</summary>
        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            foreach (var waiting in s_Coroutines.ToArray())
                if (waiting.m_WaitFor == co && !waiting.m_Done)
                {
                    waiting.m_WaitFor = null;
                    Step(waiting);
                }
        }

        static string CoroutineName(IEnumerator e)
        {
            var n = e.GetType().Name;
            int a = n.IndexOf('<'), b = n.IndexOf('>');
            return a >= 0 && b > a ? n.Substring(a + 1, b - a - 1) : n;
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj)
        {
            if (!obj || s_ToDestroy.Contains(obj)) return;
            s_ToDestroy.Add(obj);
        }

        static void FlushDestroys()
        {
            while (s_ToDestroy.Count > 0)
            {
                var batch = s_ToDestroy.ToArray();
                s_ToDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (!o) return;
            switch (o)
            {
                case GameObject go:
                    DestroyObject(go);
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the transform of '{t.name}' is not allowed; destroy the GameObject instead.");
                    break;
                case Component c:
                    Deaden(c);
                    if (c is MonoBehaviour mb) StopCoroutines(mb);
                    if (c.m_Awoken) Send(c, "OnDestroy");
                    c.m_GameObject.m_Components.Remove(c);
                    Forget(c);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default:
                    o.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            var all = new List<GameObject>();
            Collect(go, all);
            Deactivate(go);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c.m_Awoken && !c.m_Destroyed) Send(c, "OnDestroy");
            go.transform.m_Parent?.m_Children.Remove(go.transform);
            foreach (var g in all) MarkDestroyed(g);
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (var child in go.transform.m_Children) Collect(child.m_GameObject, all);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.m_Destroyed = true;
            s_Objects.Remove(go);
            foreach (var c in go.m_Components) Forget(c);
        }

        static void Forget(Component c)
        {
            c.m_Destroyed = true;
            c.m_Live = false;
            if (c is MonoBehaviour mb)
            {
                s_Behaviours.Remove(mb);
                StopCoroutines(mb);
            }
        }
    }

    /// <summary>Instantiate: clones a GameObject hierarchy and remaps references that point inside it.</summary>
    static class Cloner
    {
        static readonly Type[] s_EngineBases =
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform) };
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and components can be cloned in this stub. Unity's Instantiate also
            // clones other Objects, such as ScriptableObject assets.
            if (src == null) throw new ArgumentException($"Instantiate: {original.GetType().Name} cannot be cloned by this stand-in.");

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CloneTree(src, null, false, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);

            var rt = root.transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            else rt.m_LocalPosition = src.transform.position;

            root.m_ActiveSelf = src.m_ActiveSelf;
            if (root.activeInHierarchy) PlayerLoop.Activate(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, bool active, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, active, parent) { layer = src.layer };
            map[src] = go;
            map[src.transform] = go.transform;
            var st = (RectTransform)src.transform;
            var dt = (RectTransform)go.transform;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_SizeDelta = st.m_SizeDelta;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                PlayerLoop.Attach(go, copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.m_Children)
                if (!child.m_Destroyed) CloneTree(child.m_GameObject, go.transform, child.m_GameObject.m_ActiveSelf, map);
            return go;
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && Array.IndexOf(s_EngineBases, t) < 0; t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_Fields[type] = list.ToArray();
        }

        /// <summary>Serialized fields are deep-copied; other fields copy plain values and Object references;
        /// other non-serialized references (runtime lists, events, delegates) keep the clone's own initial value.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(from.GetType()))
            {
                var ft = f.FieldType;
                // Value-type fields, strings and Object references are copied even when they are
                // not serialized. Unity's Instantiate copies only serialized data, so a
                // non-serialized field on a Unity clone keeps its default value.
                bool copy = (Serial.IsSerialized(f) && Serial.Storable(ft, true)) || ft.IsValueType || ft == typeof(string)
                            || typeof(Object).IsAssignableFrom(ft) || Serial.IsObjectCollection(ft);
                if (copy) f.SetValue(to, CloneValue(f.GetValue(from), map, 0));
            }
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var r) ? r : o;
                case string _: return v;
                case Array a:
                {
                    var copy = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsPrimitive)
                        for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map, depth), i);
                    return copy;
                }
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) list.Add(CloneValue(item, map, depth));
                return list;
            }
            if (type.IsValueType || depth >= 10 || !Serial.IsSerializableClass(type)) return v;
            var clone = RuntimeHelpers.GetUninitializedObject(type);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, CloneValue(f.GetValue(v), map, depth + 1));
            return clone;
        }
    }

    public static class Time
    {
        static double s_Time, s_Unscaled;
        static float s_TimeScale = 1f;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_Time;
        public static float unscaledTime => (float)s_Unscaled;
        public static int frameCount { get; private set; }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0f, value); }

        internal static void Advance(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            // No cap is applied here, so a long frame gives an equally long deltaTime. Unity
            // clamps deltaTime to Time.maximumDeltaTime.
            deltaTime = unscaled * s_TimeScale;
            s_Time += deltaTime;
            s_Unscaled += unscaled;
        }

        internal static void Reset()
        {
            s_Time = s_Unscaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            s_TimeScale = 1f;
        }
    }

    /// <summary>Writes to the console with a "[log] ", "[warning] " or "[error] " prefix.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("log", message);
        public static void LogWarning(object message) => Write("warning", message);
        public static void LogError(object message) => Write("error", message);

        /// <summary>
        /// Messages go to standard output as plain prefixed lines. Unity sends them to its Console
        /// window and player log, each with a stack trace.
        /// </summary>
        static void Write(string kind, object message) => Console.Out.WriteLine($"[{kind}] {message ?? "Null"}");

        internal static void LogCaught(Exception e, string method, Object target)
        {
            string where = target is Component c && c.m_GameObject != null
                ? $"{target.GetType().Name}.{method} on '{c.m_GameObject.name}'"
                : $"{target.GetType().Name}.{method}";
            var frame = e.StackTrace?.Split('\n')[0].Trim();
            // Only the first line of the exception's stack trace is printed. Unity logs the full
            // trace with the exception.
            Write("error", $"{e.GetType().Name}: {e.Message} (in {where}){(string.IsNullOrEmpty(frame) ? "" : " " + frame)}");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Queues the load for the end of the current (or next) frame.</summary>
        public static void LoadScene(string sceneName) => PlayerLoop.QueueScene(sceneName);
    }
}
