// Stand-in for UnityEngine's player loop, Time and coroutines (engine not available here): Time.Step(dt) runs one
// frame (Start, FixedUpdate, Update, coroutines, LateUpdate, due Destroy()s) over the live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }

        // Advances the clock by dt and runs one frame.
        public static void Step(float dt) => Engine.Step(dt);
        // For tests: clock back to 0, keys released, coroutines stopped and every GameObject destroyed except those
        // kept by DontDestroyOnLoad (like a fresh scene: the loaded prefabs, ScriptableObjects, meshes... stay).
        public static void Reset() => Engine.Reset();
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_frame;
        internal Coroutine m_waitFor;
    }

    internal static class Engine
    {
        internal static readonly List<Component> s_components = new List<Component>();
        static double s_clock;
        static readonly List<KeyValuePair<Object, float>> s_destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        sealed class Hooks
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
            public int order;
        }
        static readonly Dictionary<Type, Hooks> s_hooks = new Dictionary<Type, Hooks>();

        static Hooks HooksOf(Type t)
        {
            if (s_hooks.TryGetValue(t, out Hooks h)) return h;
            h = new Hooks
            {
                Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
                FixedUpdate = Find(t, "FixedUpdate"), Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"),
                OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
            };
            var eo = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            if (eo != null) h.order = eo.order;
            return s_hooks[t] = h;
        }

        // Most derived parameterless instance method of that name, any access level (like Unity's message lookup).
        static MethodInfo Find(Type t, string name)
        {
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, F, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static object Invoke(Object target, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
        internal static void Call(Object o, string name) => Invoke(o, Find(o.GetType(), name));

        internal static bool InActiveScene(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.m_go != null && c.m_go.activeInHierarchy;
            return true;
        }

        // Brings a component's Awake/OnEnable/OnDisable state in line with its object's activity and enabled flag.
        internal static void Refresh(Component c)
        {
            if (c.m_destroyed || c.m_go == null) return;
            Hooks h = HooksOf(c.GetType());
            bool active = c.m_go.activeInHierarchy;
            if (active && !c.m_awoken)
            {
                c.m_awoken = true;
                Invoke(c, h.Awake);
                if (c.m_destroyed || c.m_dying) return;
                active = c.m_go.activeInHierarchy;
            }
            bool want = active && c.WantsEnabled;
            if (want && !c.m_enabledCalled) { c.m_enabledCalled = true; Invoke(c, h.OnEnable); }
            else if (!want && c.m_enabledCalled) { c.m_enabledCalled = false; Invoke(c, h.OnDisable); }
            if (!active && c is MonoBehaviour mb) StopCoroutines(mb);
        }

        internal static void RefreshTree(GameObject g)
        {
            foreach (Component c in g.m_components.ToArray()) Refresh(c);
            foreach (Transform ch in g.m_transform.m_children.ToArray()) RefreshTree(ch.m_go);
        }

        internal static void ScheduleDestroy(Object o, float delay)
            => s_destroyQueue.Add(new KeyValuePair<Object, float>(o, Time.time + Math.Max(0f, delay)));

        static void Gather(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform ch in g.m_transform.m_children) Gather(ch.m_go, into);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed || o.m_dying) return;
            if (o is GameObject g)
            {
                var all = new List<GameObject>();
                Gather(g, all);
                foreach (GameObject x in all) x.m_dying = true;
                foreach (GameObject x in all)
                    foreach (Component c in x.m_components.ToArray())
                        if (c.m_enabledCalled) { c.m_enabledCalled = false; Invoke(c, HooksOf(c.GetType()).OnDisable); }
                foreach (GameObject x in all)
                    foreach (Component c in x.m_components.ToArray())
                        if (c.m_awoken && !c.m_destroyed) { c.m_dying = true; Invoke(c, HooksOf(c.GetType()).OnDestroy); }
                foreach (GameObject x in all)
                {
                    foreach (Component c in x.m_components)
                    {
                        if (c is MonoBehaviour mb) StopCoroutines(mb);
                        c.m_destroyed = true;
                    }
                    x.m_destroyed = true;
                }
                Transform p = g.m_transform.m_parent;
                if (p != null) p.m_children.Remove(g.m_transform);
            }
            else if (o is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead.");
            }
            else if (o is Component c)
            {
                c.m_dying = true;
                Hooks h = HooksOf(c.GetType());
                if (c.m_enabledCalled) { c.m_enabledCalled = false; Invoke(c, h.OnDisable); }
                if (c.m_awoken) Invoke(c, h.OnDestroy);
                if (c is MonoBehaviour mb) StopCoroutines(mb);
                c.m_destroyed = true;
                c.m_go?.m_components.Remove(c);
            }
            else
            {
                o.m_dying = true;
                if (o is ScriptableObject) { Call(o, "OnDisable"); Call(o, "OnDestroy"); }
                o.m_destroyed = true;
            }
        }

        static List<Component> Snapshot()
        {
            var l = new List<Component>(s_components.Count);
            foreach (Component c in s_components) if (!c.m_destroyed) l.Add(c);
            // stable sort by DefaultExecutionOrder
            var keyed = new List<KeyValuePair<int, int>>(l.Count);
            for (int i = 0; i < l.Count; i++) keyed.Add(new KeyValuePair<int, int>(HooksOf(l[i].GetType()).order, i));
            keyed.Sort((a, b) => a.Key != b.Key ? a.Key.CompareTo(b.Key) : a.Value.CompareTo(b.Value));
            var r = new List<Component>(l.Count);
            foreach (var k in keyed) r.Add(l[k.Value]);
            return r;
        }

        static bool Running(Component c) => !c.m_destroyed && c.m_enabledCalled;

        // Runs pending Start()s (a behaviour's Start always precedes its first update), then the given message.
        static void Phase(Func<Hooks, MethodInfo> pick)
        {
            List<Component> comps = Snapshot();
            foreach (Component c in comps)
            {
                if (c.m_started || !Running(c)) continue;
                c.m_started = true;
                if (Invoke(c, HooksOf(c.GetType()).Start) is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            foreach (Component c in comps)
                if (c.m_started && Running(c)) Invoke(c, pick(HooksOf(c.GetType())));
        }

        internal static void Step(float dt)
        {
            Time.deltaTime = dt;
            // FixedUpdate runs exactly once per Step here, and fixedDeltaTime is overwritten with
            // dt. Unity runs FixedUpdate zero or more times per frame on its own fixed timestep,
            // and a value the caller sets for fixedDeltaTime stays in force.
            Time.fixedDeltaTime = dt;
            // Like the engine, the clock is kept in double precision and read as float.
            s_clock += dt;
            // All four clocks get the same running sum of dt, and there is no time scale. In
            // Unity, realtimeSinceStartup follows the wall clock, and time and deltaTime follow
            // Time.timeScale while the unscaled values do not.
            Time.time = Time.fixedTime = Time.unscaledTime = Time.realtimeSinceStartup = (float)s_clock;
            Time.frameCount++;
            Input.NextFrame();
            Phase(h => h.FixedUpdate);
            Phase(h => h.Update);
            RunCoroutines();
            Phase(h => h.LateUpdate);
            ProcessDestroys();
            Cleanup();
        }

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_destroyQueue.Count; i++)
                {
                    if (s_destroyQueue[i].Value > Time.time + 1e-5f) continue;
                    due.Add(s_destroyQueue[i].Key);
                    s_destroyQueue.RemoveAt(i--);
                }
                if (due.Count == 0) break;
                foreach (Object o in due) if (!o.m_destroyed) DestroyNow(o);
            }
        }

        static void Cleanup()
        {
            Object.s_live.RemoveAll(o => o.m_destroyed);
            s_components.RemoveAll(c => c.m_destroyed);
            s_coroutines.RemoveAll(c => c.m_done);
            s_destroyQueue.RemoveAll(p => p.Key.m_destroyed);
        }

        internal static void Reset()
        {
            foreach (Object o in Object.s_live.ToArray())
                if (!o.m_destroyed && o is GameObject g && g.m_transform.m_parent == null && !g.m_dontDestroyOnLoad) DestroyNow(g);
            foreach (Coroutine c in s_coroutines) c.m_done = true;
            s_destroyQueue.Clear();
            Cleanup();
            Time.time = Time.fixedTime = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            s_clock = 0d;
            Time.deltaTime = Time.fixedDeltaTime = 0.02f;
            Time.frameCount = 0;
            Input.ResetState();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines) if (ReferenceEquals(c.m_owner, owner)) c.m_done = true;
        }

        // Runs the coroutine until its next wait (null: next frame, another Coroutine); a yielded
        // IEnumerator runs nested, right away.
        static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0) { co.m_done = true; return; }
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.m_done = true; return; }
                if (co.m_done) return;
                if (!moved) { co.m_stack.Pop(); continue; }
                object y = top.Current;
                co.m_frame = Time.frameCount;
                co.m_waitFor = null;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                if (y is Coroutine other) { if (other.m_done) continue; co.m_waitFor = other; }
                // Any other yielded value, a WaitForSeconds among them, only waits until the next
                // frame in this stub. Unity honours such instructions, for example by waiting the
                // given number of seconds.
                return;
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!co.m_owner || !co.m_owner.m_go.activeInHierarchy) { co.m_done = true; continue; }
                if (co.m_frame >= Time.frameCount) continue;
                if (co.m_waitFor != null && !co.m_waitFor.m_done) continue;
                Advance(co);
            }
        }
    }
}
