// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject
// (engine not available here): plain object model with Unity's lifecycle, driven by Time.Step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        static int s_nextId;
        internal int m_id;
        internal bool m_destroyed;
        internal bool m_dontDestroyOnLoad, m_dying;
        string m_name = "";

        public Object() { Register(); }
        internal Object CloneShallow() { var o = (Object)MemberwiseClone(); o.Register(); return o; }
        internal void Register() { m_id = --s_nextId; m_destroyed = m_dying = false; s_live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string v) => m_name = v ?? "";
        public int GetInstanceID() => m_id;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            // The allowDestroyingAssets argument is ignored, so any object is destroyed at once.
            // Unity refuses to destroy an asset unless this argument is true.
            if (!IsNull(obj)) Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
            else target.m_dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, true, position, rotation);

        // Live (not destroyed) objects of the type; components and GameObjects only when active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            foreach (Object o in s_live.ToArray())
                if (o is T t && !o.m_destroyed && Engine.InActiveScene(o)) r.Add(t);
            return r.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            base.SetName(name);
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
            Engine.s_components.Add(m_transform);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_transform;
        /// <summary>
        /// Any string is accepted as a tag in this stub. Unity's setter throws for a tag that is
        /// not defined in the project's tag list. The layer below likewise keeps any int, where
        /// Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.m_go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) return null;
            // Only the first type named by each RequireComponent attribute is added in this stub.
            // Unity also adds the second and third types the attribute names.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(rc.m_Type0)) AddComponent(rc.m_Type0);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true))
                foreach (Component o in m_components)
                    if (!o.m_destroyed && o.GetType() == type)
                    {
                        Debug.LogWarning("Can't add component '" + type.Name + "' to " + name + " because it doesn't allow multiple instances.");
                        return null;
                    }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_go = this;
            m_components.Add(c);
            Engine.s_components.Add(c);
            Engine.Refresh(c);
            return c;
        }

        internal static bool Match(Component c, Type t) => !c.m_destroyed && t.IsInstanceOfType(c);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (Match(c, type)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (Component c in m_components) if (Match(c, typeof(T))) l.Add((T)(object)c);
            return l.ToArray();
        }

        // The starting object is always searched; below it, objects that are not activeSelf (and their subtrees)
        // are skipped unless includeInactive.
        void Collect(Type type, bool includeInactive, List<Component> into, bool first, bool down)
        {
            foreach (Component c in m_components)
                if (Match(c, type)) { into.Add(c); if (first) return; }
            if (down)
            {
                foreach (Transform ch in m_transform.m_children.ToArray())
                {
                    if (!includeInactive && !ch.m_go.m_activeSelf) continue;
                    ch.m_go.Collect(type, includeInactive, into, first, true);
                    if (first && into.Count > 0) return;
                }
            }
            else
            {
                Transform p = m_transform.m_parent;
                if (p != null && (includeInactive || p.m_go.m_activeSelf)) p.m_go.Collect(type, includeInactive, into, first, false);
            }
        }
        T Find<T>(bool includeInactive, bool down)
        {
            var l = new List<Component>();
            Collect(typeof(T), includeInactive, l, true, down);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => Find<T>(includeInactive, true);
        public T GetComponentInParent<T>() => Find<T>(false, false);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<Component>();
            Collect(typeof(T), includeInactive, l, false, true);
            var r = new T[l.Count];
            for (int i = 0; i < r.Length; i++) r[i] = (T)(object)l[i];
            return r;
        }
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal bool m_awoken, m_enabledCalled, m_started;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        internal override string GetName() => m_go != null ? m_go.name : base.GetName();
        internal override void SetName(string v) { if (m_go != null) m_go.name = v; else base.SetName(v); }
        /// <summary>
        /// This stub only compares strings. Unity's CompareTag reports an error when given a tag
        /// that is not defined.
        /// </summary>
        public bool CompareTag(string t) => m_go.tag == t;
        // Whether the component wants callbacks (Behaviour: its enabled flag).
        internal virtual bool WantsEnabled => true;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (m_go != null && !m_destroyed) Engine.Refresh(this); }
        }
        public bool isActiveAndEnabled => m_enabled && m_go != null && m_go.activeInHierarchy;
        internal override bool WantsEnabled => m_enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_destroyed || !m_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            so.name = "";
            Engine.Call(so, "Awake");
            Engine.Call(so, "OnEnable");
            return so;
        }
    }
}
