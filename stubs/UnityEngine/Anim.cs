// Stand-in for UnityEngine's animation types (engine not available here): AnimationCurve evaluates for real,
// Gradient only takes its keys; legacy Animation keeps clips and states, advances them with Time and poses transforms from the clips'
// Transform curves; Animator is plain data.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this()
        { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set { m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone(); Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time)); }
        }
        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];

        // Cubic Hermite between neighbouring keys using their out/in tangents; clamped outside the keys.
        public float Evaluate(float time)
        {
            int n = m_Keys.Length;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float t0 = m_Keys[0].time, t1 = m_Keys[n - 1].time;
            if (time <= t0) return m_Keys[0].value;
            if (time >= t1) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }

        /// <summary>
        /// With equal start and end times this stub still makes two keys (length 2), where Unity
        /// returns a curve with a single key; both evaluate to valueStart.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    public struct GradientColorKey
    {
        /// <summary>
        /// The arguments are discarded in this stub, while Unity's key keeps its color and time.
        /// </summary>
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        /// <summary>
        /// The keys are thrown away in this stub, while Unity's Gradient stores them for Evaluate
        /// and for its colorKeys and alphaKeys.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public sealed class AnimationClip : Object
    {
        internal struct Binding { public string path, property; public Type type; public AnimationCurve curve; }
        internal readonly List<Binding> curves = new List<Binding>();

        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public float length
        {
            get { float l = 0f; foreach (var b in curves) if (b.curve.length > 0) l = Mathf.Max(l, b.curve[b.curve.length - 1].time); return l; }
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(b => b.path == relativePath && b.type == type && b.property == propertyName);
            if (curve != null) curves.Add(new Binding { path = relativePath, type = type, property = propertyName, curve = curve });
        }

        // Flips the sign of rotation keys whose quaternion points away from the previous key.
        public void EnsureQuaternionContinuity()
        {
            var paths = new HashSet<string>();
            foreach (var b in curves) if (b.property.StartsWith("localRotation.")) paths.Add(b.path);
            foreach (var p in paths)
            {
                var q = new AnimationCurve[4];
                foreach (var b in curves) if (b.path == p && b.property.StartsWith("localRotation.")) q["xyzw".IndexOf(b.property[14])] = b.curve;
                if (Array.Exists(q, c => c == null) || q[0].length != q[1].length || q[0].length != q[2].length || q[0].length != q[3].length) continue;
                var k = new Keyframe[4][];
                for (int c = 0; c < 4; c++) k[c] = q[c].keys;
                for (int i = 1; i < k[0].Length; i++)
                {
                    float dot = 0f;
                    for (int c = 0; c < 4; c++) dot += k[c][i].value * k[c][i - 1].value;
                    if (dot < 0f)
                        for (int c = 0; c < 4; c++) k[c][i] = new Keyframe(k[c][i].time, -k[c][i].value, -k[c][i].inTangent, -k[c][i].outTangent);
                }
                for (int c = 0; c < 4; c++) q[c].keys = k[c];
            }
        }

        // Reads the Transform curves at a time into local position / rotation / scale per path.
        internal void Read(float time, Dictionary<string, float> into, float weight)
        {
            foreach (var b in curves)
                if (b.type == typeof(Transform))
                {
                    string key = b.path + "|" + b.property;
                    into.TryGetValue(key, out float v);
                    into[key] = v + b.curve.Evaluate(time) * weight;
                }
        }

        internal static void Apply(GameObject root, Dictionary<string, float> values)
        {
            var byPath = new Dictionary<string, Dictionary<string, float>>();
            foreach (var kv in values)
            {
                int bar = kv.Key.IndexOf('|');
                string path = kv.Key.Substring(0, bar);
                if (!byPath.TryGetValue(path, out var props)) byPath[path] = props = new Dictionary<string, float>();
                props[kv.Key.Substring(bar + 1)] = kv.Value;
            }
            foreach (var kv in byPath)
            {
                Transform t = string.IsNullOrEmpty(kv.Key) ? root.transform : root.transform.Find(kv.Key);
                if (!t) continue;
                var p = kv.Value;
                float F(string n, float d) => p.TryGetValue(n, out float v) ? v : d;
                Vector3 lp = t.localPosition, ls = t.localScale; Quaternion lr = t.localRotation;
                t.localPosition = new Vector3(F("localPosition.x", lp.x), F("localPosition.y", lp.y), F("localPosition.z", lp.z));
                t.localScale = new Vector3(F("localScale.x", ls.x), F("localScale.y", ls.y), F("localScale.z", ls.z));
                if (p.ContainsKey("localRotation.x") || p.ContainsKey("localRotation.w"))
                {
                    var q = new Quaternion(F("localRotation.x", lr.x), F("localRotation.y", lr.y), F("localRotation.z", lr.z), F("localRotation.w", lr.w));
                    float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
                    t.localRotation = m > 1e-6f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// This stub samples only Transform curves, while Unity's SampleAnimation also applies
        /// every other property the clip has curves for.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            var v = new Dictionary<string, float>();
            Read(time, v, 1f);
            Apply(go, v);
        }
    }

    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip ? clip.length : 0f;
        public static implicit operator bool(AnimationState s) => s is object;
    }

    public sealed class Animation : Behaviour, IEnumerable<AnimationState>
    {
        List<AnimationState> states = new List<AnimationState>();

        public AnimationClip clip { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public AnimationClip GetClip(string name) => this[name]?.clip;

        void Awake() => states = states.ConvertAll(s => new AnimationState
        { clip = s.clip, name = s.name, enabled = s.enabled, time = s.time, speed = s.speed, weight = s.weight, layer = s.layer, wrapMode = s.wrapMode });

        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { clip = clip, name = newName, wrapMode = clip ? clip.wrapMode : WrapMode.Default });
            if (!this.clip) this.clip = clip;
        }

        static void Halt(AnimationState s) { s.enabled = false; s.time = 0f; s.weight = 0f; }
        public void Stop() { foreach (var s in states) Halt(s); }

        // Poses the transforms from every enabled state, blended by weight.
        public void Sample()
        {
            var v = new Dictionary<string, float>();
            float total = 0f;
            foreach (var s in states) if (s.enabled && s.weight > 0f && s.clip) total += s.weight;
            if (total <= 0f) return;
            foreach (var s in states)
                if (s.enabled && s.weight > 0f && s.clip) s.clip.Read(WrappedTime(s), v, s.weight / total);
            AnimationClip.Apply(gameObject, v);
        }

        float WrappedTime(AnimationState s)
        {
            float len = s.length;
            WrapMode w = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
            if (len <= 0f) return 0f;
            return w == WrapMode.Loop ? Mathf.Repeat(s.time, len) : w == WrapMode.PingPong ? Mathf.PingPong(s.time, len) : Mathf.Min(s.time, len);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            foreach (var s in states)
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                WrapMode w = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                if ((w == WrapMode.Once || w == WrapMode.Default) && s.time >= s.length) { Sample(); Halt(s); }
            }
            Sample();
        }

        public IEnumerator<AnimationState> GetEnumerator() => states.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RuntimeAnimatorController : Object
    {
    }

    /// <summary>
    /// In this stub the Animator only holds its two properties and never poses anything, while
    /// Unity's Animator drives the model each frame through its controller's state machine.
    /// </summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
    }
}
