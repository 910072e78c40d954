// Stand-in for the Unity engine: a plain object and component model, the vector maths that the
// plug-in calls, and a fixed-step loop that calls FixedUpdate the way the engine does. It renders
// nothing and has no physics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID() { return _id; }

        /// <summary>Destroys a GameObject with its components, at once rather than at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            // Passing a component here destroys its whole GameObject, unlike Unity, where Destroy
            // on a component removes only that component.
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            foreach (var component in go.components.ToArray())
            {
                EngineLoop.Send(component, "OnDestroy");
                EngineLoop.live.Remove(component);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds the component and runs its Awake when it declares one.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            EngineLoop.live.Add(component);
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() where T : class { return components.OfType<T>().ToArray(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T[] GetComponents<T>() where T : class { return gameObject.GetComponents<T>(); }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component { }

    /// <summary>The engine's fixed-step loop.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Component> live = new List<Component>();
        private static long _frames;

        /// <summary>Advances Time.time by one fixed step and calls FixedUpdate on every live component that declares one.</summary>
        public static void Step()
        {
            _frames++;
            Time.time = _frames * Time.fixedDeltaTime;
            foreach (var component in live.ToArray())
            {
                if (live.Contains(component)) Send(component, "FixedUpdate");
            }
        }

        internal static void Send(Component component, string message)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// A constant in this stub. In Unity, fixedDeltaTime is a settable property whose default
        /// is 0.02.
        /// </summary>
        public const float fixedDeltaTime = 0.02f;

        public static float time { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public void Normalize() { this = normalized; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        /// <summary>The unsigned angle in degrees between two directions.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            double denominator = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15) return 0f;
            double dot = (from.x * to.x + from.y * to.y + from.z * to.z) / denominator;
            return (float)(Math.Acos(Math.Clamp(dot, -1.0, 1.0)) * 180.0 / Math.PI);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        /// <summary>A rotation of angle degrees about axis.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360.0;
            Vector3 a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion { x = a.x, y = a.y, z = a.z, w = (float)Math.Cos(half) };
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, so value and Range never reach their upper end here, unlike
        /// Unity, whose Random.value and float Range include it.
        /// </summary>
        public static float value { get { return (float)_random.NextDouble(); } }

        public static float Range(float min, float max) { return min + (max - min) * value; }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unlike Unity's NetworkServer, whose active is read-only, this one has a public setter and
    /// starts true, so code can switch between host and client by assignment.
    /// </summary>
    public static class NetworkServer
    {
        /// <summary>True on the host (the server), false on a client.</summary>
        public static bool active { get; set; } = true;
    }
}
