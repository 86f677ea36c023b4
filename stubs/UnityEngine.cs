/*
 * Stand-in for the host's UnityEngine (not the real engine): components on game objects, the
 * clock that the host advances each frame, vectors and the engine log, which reaches BepInEx's
 * log listeners as the "Unity Log" source. Only the members that src/ and the host call.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public T AddComponent<T>(T c) where T : Component { c.gameObject = this; _components.Add(c); return c; }
        public T GetComponent<T>() where T : class
        {
            foreach (var c in _components) if (c is T t) return t;
            return null;
        }
    }

    /// <summary>Game and real time in seconds; the host moves them forward with Advance each frame.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static void Advance(float seconds) { time += seconds; realtimeSinceStartup += seconds; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b)
            => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Debug
    {
        private static readonly BepInEx.Logging.ManualLogSource UnityLog = new BepInEx.Logging.ManualLogSource("Unity Log");
        public static void Log(object message) => UnityLog.LogInfo(message);
    }
}
