// Stand-in for Unity (UnityEngine): Animation. Plain own code written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Legacy animation: named clips with playing states. Each Update advances the
    /// enabled states and samples the one with the most weight onto the transforms.</summary>
    public class Animation : Behaviour
    {
        // serialized, so copies of the object share the clips
        [SerializeField] List<string> names = new List<string>();
        [SerializeField] List<AnimationClip> clips = new List<AnimationClip>();
        Dictionary<string, AnimationState> states;

        [field: SerializeField] public AnimationCullingType cullingType { get; set; }

        Dictionary<string, AnimationState> States
        {
            get
            {
                if (states != null) return states;
                states = new Dictionary<string, AnimationState>();
                for (int i = 0; i < names.Count; i++) if (clips[i] != null) states[names[i]] = new AnimationState(clips[i], names[i]);
                return states;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null || newName == null) return;
            int i = names.IndexOf(newName);
            if (i >= 0) clips[i] = clip;
            else { names.Add(newName); clips.Add(clip); }
            States[newName] = new AnimationState(clip, newName);
        }

        public AnimationClip GetClip(string name)
        {
            int i = name == null ? -1 : names.IndexOf(name);
            return i >= 0 ? clips[i] : null;
        }

        /// <summary>The state of that clip, or null for an unknown clip.</summary>
        public AnimationState this[string name] => name != null && States.TryGetValue(name, out var s) ? s : null;

        /// <summary>Fades this clip in and every other out over fadeLength seconds.</summary>
        public void CrossFade(string animation, float fadeLength)
        {
            var target = this[animation];
            if (target == null) return;
            foreach (var s in States.Values) if (s != target) s.FadeTo(0f, fadeLength);
            if (!target.enabled) { target.enabled = true; target.time = 0f; }
            target.FadeTo(1f, fadeLength);
        }

        public void Stop()
        {
            foreach (var s in States.Values) { s.enabled = false; s.time = 0f; s.weight = 0f; s.FadeTo(0f, 0f); }
        }

        void Update()
        {
            if (states == null) return;
            AnimationState lead = null;
            foreach (var s in states.Values)
            {
                if (!s.enabled || !s.Advance(Time.deltaTime)) continue;
                if (lead == null || s.weight > lead.weight) lead = s;
            }
            // Only the enabled state with the most weight is sampled, so during a cross-fade the
            // pose jumps from one clip to the other once the incoming weight passes the outgoing
            // one; Unity instead blends all enabled states by their weights.
            if (lead != null) lead.clip.SampleAnimation(gameObject, lead.SampleTime);
        }
    }

    /// <summary>Curves on transform channels under relative paths.</summary>
    public class AnimationClip : Object
    {
        // ten channels per path: localPosition xyz, localRotation xyzw, localScale xyz
        static readonly string[] channels =
        {
            "localPosition.x", "localPosition.y", "localPosition.z",
            "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w",
            "localScale.x", "localScale.y", "localScale.z",
        };
        readonly Dictionary<string, AnimationCurve[]> tracks = new Dictionary<string, AnimationCurve[]>();
        float end;

        public AnimationClip() { }

        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        /// <summary>The time of the last key of any curve.</summary>
        public float length => end;

        /// <summary>Sets (or with a null curve removes) the curve of a Transform channel; the
        /// "m_LocalPosition.x" spelling works too.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // A curve for any type but Transform, or for a property outside the ten channels, is
            // silently dropped in this stub, unlike Unity, whose legacy clips also animate
            // properties of other components.
            if (type != typeof(Transform) || propertyName == null) return;
            string prop = propertyName.StartsWith("m_") ? char.ToLowerInvariant(propertyName[2]) + propertyName.Substring(3) : propertyName;
            int ch = Array.IndexOf(channels, prop);
            if (ch < 0) return;
            string path = relativePath ?? "";
            if (!tracks.TryGetValue(path, out var track)) tracks[path] = track = new AnimationCurve[channels.Length];
            track[ch] = curve;
            end = 0f;
            foreach (var t in tracks.Values)
                foreach (var c in t)
                    if (c != null && c.Keys.Length > 0) end = Math.Max(end, c.Keys[c.Keys.Length - 1].time);
        }

        /// <summary>Puts each path's rotation keys on one time line and flips the sign of a key
        /// that points away from the key before, so the rotation takes the short way between keys.
        /// Rebuilt curves run straight between keys.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var track in tracks.Values)
            {
                if (track[3] == null || track[4] == null || track[5] == null || track[6] == null) continue;
                var times = new SortedSet<float>();
                for (int c = 3; c < 7; c++) foreach (var k in track[c].Keys) times.Add(k.time);
                var at = new List<float>(times);
                var q = new float[4, at.Count];
                bool changed = false;
                for (int c = 0; c < 4; c++)
                {
                    if (track[c + 3].Keys.Length != at.Count) changed = true;
                    for (int i = 0; i < at.Count; i++) q[c, i] = track[c + 3].Evaluate(at[i]);
                }
                for (int i = 1; i < at.Count; i++)
                {
                    if (q[0, i] * q[0, i - 1] + q[1, i] * q[1, i - 1] + q[2, i] * q[2, i - 1] + q[3, i] * q[3, i - 1] >= 0f) continue;
                    for (int c = 0; c < 4; c++) q[c, i] = -q[c, i];
                    changed = true;
                }
                if (!changed) continue;
                for (int c = 0; c < 4; c++)
                {
                    var keys = new Keyframe[at.Count];
                    for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe(at[i], q[c, i]);
                    for (int i = 0; i < keys.Length; i++)
                    {
                        if (i > 0) keys[i].inTangent = Slope(keys[i - 1], keys[i]);
                        if (i + 1 < keys.Length) keys[i].outTangent = Slope(keys[i], keys[i + 1]);
                    }
                    track[c + 3] = new AnimationCurve(keys);
                }
            }
        }

        static float Slope(Keyframe a, Keyframe b) => b.time > a.time ? (b.value - a.value) / (b.time - a.time) : 0f;

        /// <summary>Sets the channels of the transforms found by their paths under go to the
        /// curves' values at time.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (!go) return;
            foreach (var kv in tracks)
            {
                var t = kv.Key.Length == 0 ? go.transform : go.transform.Find(kv.Key);
                if (t is null) continue;
                var c = kv.Value;
                if (c[0] != null || c[1] != null || c[2] != null)
                {
                    var p = t.localPosition;
                    t.localPosition = new Vector3(At(c[0], time, p.x), At(c[1], time, p.y), At(c[2], time, p.z));
                }
                if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
                {
                    var r = t.localRotation;
                    t.localRotation = new Quaternion(At(c[3], time, r.x), At(c[4], time, r.y), At(c[5], time, r.z), At(c[6], time, r.w));
                }
                if (c[7] != null || c[8] != null || c[9] != null)
                {
                    var s = t.localScale;
                    t.localScale = new Vector3(At(c[7], time, s.x), At(c[8], time, s.y), At(c[9], time, s.z));
                }
            }
        }

        static float At(AnimationCurve c, float time, float current) => c != null ? c.Evaluate(time) : current;
    }

    public enum AnimationCullingType
    {
        AlwaysAnimate = 0,
    }

    /// <summary>A clip's playback in an Animation: time, speed, weight and wrap mode.</summary>
    public class AnimationState : TrackedReference
    {
        float targetWeight, fadeRate;

        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
            wrapMode = clip.wrapMode;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float length => clip.length;
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float weight { get; set; }
        public WrapMode wrapMode { get; set; }

        internal void FadeTo(float target, float fadeLength)
        {
            targetWeight = target;
            fadeRate = fadeLength > 0f ? 1f / fadeLength : float.MaxValue;
            if (fadeLength <= 0f) { weight = target; if (target == 0f) enabled = false; }
        }

        /// <summary>Moves time and weight on by dt; false once the state has stopped (faded out, or
        /// at the end of a clip that neither loops nor clamps).</summary>
        internal bool Advance(float dt)
        {
            time += speed * dt;
            weight = Mathf.MoveTowards(weight, targetWeight, fadeRate * dt);
            if (targetWeight == 0f && weight <= 0f) { enabled = false; return false; }
            if (wrapMode != WrapMode.Loop && wrapMode != WrapMode.ClampForever && time >= length) { enabled = false; time = 0f; return false; }
            return true;
        }

        internal float SampleTime => wrapMode == WrapMode.Loop ? (length > 0f ? Mathf.Repeat(time, length) : 0f) : Mathf.Clamp(time, 0f, length);
    }

    public class Animator : Behaviour
    {
        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
    }
    public class RuntimeAnimatorController : Object
    {
    }

    public enum WrapMode
    {
        ClampForever = 8,
        Loop = 2,
    }
}
