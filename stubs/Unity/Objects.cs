// Stand-in for Unity's engine API (object model: Object, GameObject, components, transforms), written for this project; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        static int s_NextId;
        readonly int m_Id = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_Id;

        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Dead(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Only these two overloads exist here; Unity also takes a position and rotation, or an
        /// instantiateInWorldSpace flag.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent);

        /// <summary>Destroys at the end of the frame (OnDisable, OnDestroy; children too).</summary>
        public static void Destroy(Object obj) => PlayerLoop.QueueDestroy(obj);

        /// <summary>
        /// Only sets a keep flag on the root; Unity also moves the object into the separate
        /// DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if (go.transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_Keep = true;
        }

        /// <summary>First object of the type on an active GameObject, in creation order.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var go in PlayerLoop.s_Objects)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (go is T g) return g;
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && c is T t) return t;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Keep;

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// A plain stored int here; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true, null) { }

        internal GameObject(string name, bool active, Transform parent)
        {
            this.name = name;
            m_ActiveSelf = active;
            transform = new RectTransform { m_GameObject = this };
            m_Components.Add(transform);
            if (parent != null) { transform.m_Parent = parent; parent.m_Children.Add(transform); }
            PlayerLoop.s_Objects.Add(this);
        }

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy =>
            !m_Destroyed && m_ActiveSelf && (transform.m_Parent == null || transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            PlayerLoop.HierarchyChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            PlayerLoop.Attach(this, c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own is not null) return own;
            foreach (var child in transform.m_Children.ToArray())
            {
                var found = child.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found is not null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.m_Children) Collect(child.m_GameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var found = t.m_GameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_Live, m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        internal virtual bool EnabledFlag => true;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                PlayerLoop.EnabledChanged(this);
            }
        }

        internal override bool EnabledFlag => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal Action m_Update, m_LateUpdate;
        internal bool m_Bound;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        /// <summary>
        /// Only marks the handle done; this stub has no StopCoroutine by name or by IEnumerator and
        /// no StopAllCoroutines, all of which Unity's MonoBehaviour provides.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_Done = true; }
    }

    /// <summary>Handle of a running coroutine; a stack of IEnumerators (nested ones run inside).</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal int m_StepFrame;
        internal Coroutine m_WaitFor;

        internal Coroutine(MonoBehaviour owner) { m_Owner = owner; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = Make(type);
            Wake(so);
            return so;
        }

        internal static ScriptableObject Make(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);

        internal static void Wake(ScriptableObject so)
        {
            PlayerLoop.Send(so, "Awake");
            PlayerLoop.Send(so, "OnEnable");
        }
    }

    /// <summary>Position in 2D/3D without rotation or scale effects: world position = parent position + localPosition.</summary>
    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.position + m_LocalPosition;
            set => m_LocalPosition = m_Parent == null ? value : value - m_Parent.position;
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays) => PlayerLoop.Reparent(this, parent, worldPositionStays);

        /// <summary>Direct child by name; "a/b" walks down a path.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_Children)
                    if (!c.m_Destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (var t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }
    }

    /// <summary>Every Transform here is a RectTransform; anchoredPosition is localPosition's x and y.</summary>
    public sealed class RectTransform : Transform
    {
        internal Vector2 m_SizeDelta;

        /// <summary>
        /// Unity measures anchoredPosition from the anchor reference point, so it matches
        /// localPosition's x and y only when the anchors sit at the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(m_LocalPosition.x, m_LocalPosition.y);
            set => m_LocalPosition = new Vector3(value.x, value.y, m_LocalPosition.z);
        }

        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        /// <summary>
        /// Assumes a centred pivot and treats sizeDelta as the full size; in Unity the rect depends
        /// on the pivot, and sizeDelta is the size only when the anchors meet at one point.
        /// </summary>
        public Rect rect => new Rect(-m_SizeDelta.x / 2f, -m_SizeDelta.y / 2f, m_SizeDelta.x, m_SizeDelta.y);
    }
}
