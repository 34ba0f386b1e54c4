// Stand-in for UnityEngine's Debug, Application, Input, Random, Rect, Bounds, Ray and attributes
// (engine not available here): plain holders and maths; logs go to Application's listeners (the console while
// there are none), keys are set by the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// Warnings and errors reach the listeners with an empty stack trace in this stub, whereas
        /// Unity fills it in according to its stack trace logging settings. With no listener, the
        /// text goes to standard error instead of Unity's log.
        /// </summary>
        static void Write(LogType type, string msg, string stack = "")
        {
            if (!Application.Raise(msg, stack, type)) Console.Error.WriteLine(msg);
        }
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        // Every Debug log and every exception caught in an engine callback is reported here (to the console while
        // nobody listens).
        public static event LogCallback logMessageReceived;
        internal static bool Raise(string msg, string stack, LogType type)
        {
            LogCallback listeners = logMessageReceived;
            listeners?.Invoke(msg, stack, type);
            return listeners != null;
        }
        /// <summary>
        /// This is a fixed value in this stub, unlike Unity, which reports true when the player was
        /// started with the -batchmode command-line option.
        /// </summary>
        public static bool isBatchMode => false;   // a player's game, not a headless server
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    // Keyboard state set by the host (SetKey); each Time.Step takes a snapshot, so GetKeyDown holds for
    // exactly the frame the change was first seen in.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_cur = new HashSet<KeyCode>(), s_prev = new HashSet<KeyCode>();
        public static void SetKey(KeyCode key, bool down) { if (down) s_held.Add(key); else s_held.Remove(key); }
        public static bool GetKeyDown(KeyCode key) => s_cur.Contains(key) && !s_prev.Contains(key);
        internal static void NextFrame() { s_prev = s_cur; s_cur = new HashSet<KeyCode>(s_held); }
        internal static void ResetState() { s_held.Clear(); s_cur.Clear(); s_prev.Clear(); }
    }

    // xorshift128 generator with a fixed seed.
    public sealed class Random
    {
        /// <summary>
        /// The state always starts from these fixed values, so every run draws the same sequence,
        /// unlike Unity, which seeds its generator afresh at startup.
        /// </summary>
        static uint s0 = 123456789, s1 = 362436069, s2 = 521288629, s3 = 88675123;
        Random() { }
        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }
        // Uniform in [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        // Uniform in [min, max): the upper bound is excluded.
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            long span = (long)max - min;
            return span > 0 ? (int)(min + Next() % span) : (int)(max + 1 + Next() % (-span));
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do v = insideUnitSphere; while (v.sqrMagnitude < 1e-4f);
                return v.normalized;
            }
        }
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void SetMinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public bool Contains(Vector3 p)
            => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
    }

    [Serializable]
    public struct Ray
    {
        Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
