// Stand-in for the Unity engine (not the real one): objects, components, transforms, a little math,
// box colliders with ray casts, audio clips held in memory, and a frame loop (Engine.Frame) that
// calls Awake, Start (also as a coroutine) and Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum QueryTriggerInteraction { Ignore = 1 }
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    /// <summary>The stand-in's frame loop: the example host and the tests drive it.</summary>
    public static class Engine
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<Component> starting = new List<Component>();
        static readonly List<Coroutine> running = new List<Coroutine>();
        /// <summary>Runs on the main thread at the start of every frame (network and web request pumps).</summary>
        public static event Action Ticks;
        public static bool Busy => running.Count > 0 || starting.Count > 0;

        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                if (m.Invoke(target, null) is IEnumerator e && target is MonoBehaviour b) b.StartCoroutine(e);
                return;
            }
        }

        internal static void Added(Component c) { Call(c, "Awake"); starting.Add(c); }
        internal static void Run(Coroutine c) => running.Add(c);

        public static void Frame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = now - Time.unscaledTime;
            Time.unscaledTime = now;
            Ticks?.Invoke();
            var start = starting.ToArray();
            starting.Clear();
            foreach (var c in start) if (c != null) Call(c, "Start");
            // Components whose Start ran this frame get no Update until the next frame, whereas
            // Unity calls Start and then Update in the same frame; there is also no enabled flag,
            // so every component with an Update method gets it.
            foreach (var c in Objects.ToArray().SelectMany(o => o.components.ToArray())) if (c != null && !start.Contains(c)) Call(c, "Update");
            foreach (var c in running.ToArray()) if (!c.Step()) running.Remove(c);
        }
    }

    public class Coroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object wait;
        internal Coroutine(IEnumerator e) => stack.Push(e);

        internal bool Step()
        {
            if (wait is AsyncOperation op && !op.isDone) return true;
            wait = null;
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                var y = stack.Peek().Current;
                if (y is IEnumerator e) { stack.Push(e); continue; }
                wait = y;
                return true;
            }
            return false;
        }
    }

    public class AsyncOperation { public virtual bool isDone => true; }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   :   Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning:   Unity Log] " + message);
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            if (o is null) return;
            // Destruction takes effect at once, so the object compares equal to null straight
            // away; Unity defers it until after the current frame's Update loop.
            o.destroyed = true;
            // Child objects stay alive and stay in Engine.Objects, while Unity destroys a game
            // object's whole hierarchy; no OnDestroy is called here either.
            if (o is GameObject g) { Engine.Objects.Remove(g); g.components.ForEach(c => c.destroyed = true); }
            if (o is Component c2) c2.gameObject.components.Remove(c2);
        }

        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Objects.SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name => gameObject.name;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent) if (t.GetComponent<T>() is T found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine's first step waits for the end of the next Engine.Frame, whereas Unity
            // runs it up to its first yield inside StartCoroutine.
            var c = new Coroutine(routine);
            Engine.Run(c);
            return c;
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent
        {
            get => _parent;
            // Setting parent keeps the local position and rotation, so the world pose moves with
            // the new parent; Unity's parent setter keeps the world pose instead.
            set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        Quaternion(N.Quaternion q) => this.q = q;
        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        const float Rad = (float)(Math.PI / 180);
        /// <summary>Rotates z degrees around z, then x around x, then y around y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Rad, x * Rad, z * Rad));
        public static Quaternion Inverse(Quaternion r) => new Quaternion(N.Quaternion.Inverse(r.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.q * b.q);

        public static Vector3 operator *(Quaternion r, Vector3 v)
        {
            var o = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), r.q);
            return new Vector3(o.X, o.Y, o.Z);
        }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "VehicleGhost" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public class Collider : Component { public bool isTrigger; }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
    }

    public struct RaycastHit
    {
        public float distance;
        public Vector3 point;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Every box collider the ray enters within maxDistance (a ray that starts inside one misses it).</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if ((box.isTrigger && triggers == QueryTriggerInteraction.Ignore) || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var t = box.transform;
                // The direction is not normalized, so distance and maxDistance count in lengths of
                // direction, while Unity normalizes it and measures in world units; for example, a
                // direction of (0, 0, 2) toward a box face 4 units ahead gives distance 2.
                Vector3 o = t.InverseTransformPoint(origin), d = t.InverseTransformPoint(origin + direction) - o;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, lo = { box.center.x - box.size.x / 2, box.center.y - box.size.y / 2, box.center.z - box.size.z / 2 };
                float[] hi = { lo[0] + box.size.x, lo[1] + box.size.y, lo[2] + box.size.z };
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ds[i]) < 1e-9f) { if (os[i] < lo[i] || os[i] > hi[i]) far = -1; continue; }
                    float a = (lo[i] - os[i]) / ds[i], b = (hi[i] - os[i]) / ds[i];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near >= 0 && near <= far && near <= maxDistance)
                    hits.Add(new RaycastHit { distance = near, point = origin + direction * near, collider = box });
            }
            return hits.ToArray();
        }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        internal static AudioClip Of(float[] interleaved, int channels, int frequency) =>
            new AudioClip { data = interleaved, channels = channels, frequency = frequency, samples = interleaved.Length / channels };

        /// <summary>Fills the buffer from a sample offset, wrapping round the clip's end.</summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = data == null ? 0 : data[(offsetSamples * channels + i) % data.Length];
            return true;
        }

        public bool SetData(float[] buffer, int offsetSamples)
        {
            if (data == null) data = new float[samples * channels];
            for (int i = 0; i < buffer.Length; i++) data[(offsetSamples * channels + i) % data.Length] = buffer[i];
            return true;
        }
    }

    /// <summary>Plays a clip as a loop: its time moves on with each frame.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float time, volume = 1;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        void Update()
        {
            // Time advances by the frame's deltaTime and always wraps at the clip's end; Unity
            // plays on its audio clock and stops at the end unless loop is set, a field this class
            // lacks.
            if (isPlaying && clip != null) time = (time + Time.deltaTime) % clip.length;
        }
    }
}
