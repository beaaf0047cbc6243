// Stand-in for the Unity engine: objects, components, transforms, frames and audio, with only the
// members MonsterSounds calls plus a frame runner (MonoBehaviour.RunFrame) for the host's part.
// AudioSource plays nothing; PlayOneShot writes a console line instead.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which finishes it after the current
        /// frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destroying a GameObject here only removes its components other than the Transform
            // and leaves the object itself, unlike Unity, which destroys the object too.
            if (obj is GameObject go)
                foreach (var c in go.Components.Skip(1).ToArray())
                    Destroy(c);
            else if (obj is Component c && c.gameObject.Components.Remove(c) && c is MonoBehaviour b)
            {
                MonoBehaviour.Live.Remove(b);
                b.Send("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.Live.Add(b);
                // Only Awake is sent, and no frame ever sends OnEnable or Start, unlike Unity,
                // which calls Start before a behaviour's first Update.
                b.Send("Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        // Runs the coroutine through at once; whatever it yields is taken as already done.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner)
                    StartCoroutine(inner);
        }

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        // One frame, as the engine runs it: the clock moves on and every live behaviour gets Update.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in Live.ToArray())
                if (Live.Contains(b))
                    b.Send("Update");
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        public Vector3 localPosition;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            _parent = parent;
            if (worldPositionStays)
                position = world;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
        public static int Range(int min, int max) => Source.Next(min, max);
    }

    public enum AudioType { UNKNOWN, AIFF, MPEG, OGGVORBIS, WAV }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Component
    {
        private float _playingUntil = float.NegativeInfinity;
        public bool playOnAwake;
        public float spatialBlend, dopplerLevel, minDistance, maxDistance, pitch = 1f;
        public AudioRolloffMode rolloffMode;

        public bool isPlaying => Time.time < _playingUntil;

        public void Stop() => _playingUntil = float.NegativeInfinity;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Console.WriteLine($"[audio {Time.time:0.00}s] {name} plays '{clip.name}' at volume {volumeScale:0.00}, pitch {pitch:0.00}");
            _playingUntil = Time.time + clip.length;
        }
    }
}
