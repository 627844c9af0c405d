// Stand-in for the Unity engine that hosts KSP: only the members the mod calls, doing their plain work
// (no rendering), plus the frame loop and the scene's object list that KSP's part (FlightScene.cs) drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every live GameObject of the scene.</summary>
        internal static readonly List<GameObject> live = new List<GameObject>();

        public string name;

        public static T FindObjectOfType<T>() where T : Object
        {
            return ActiveComponents<T>().FirstOrDefault();
        }

        /// <summary>The components of type T on the scene's active objects.</summary>
        internal static IEnumerable<T> ActiveComponents<T>()
        {
            return live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>();
        }

        /// <summary>Clones the object with its components and children under the parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject clone = original.Clone();
            clone.transform.SetParent(parent, false);
            return clone;
        }

        /// <summary>Removes a component, or an object with its children, calling OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub, while Unity defers Destroy until the end
            // of the current frame, so the object and its components stay reachable until then.
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray()) b.Send("OnDestroy");
                go.transform.SetParent(null, false);
                live.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                (c as MonoBehaviour)?.Send("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public Transform transform => (Transform)components.Find(c => c is Transform);

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component; a RectTransform replaces the Transform, keeping its parent and children.</summary>
        public Component AddComponent(Type type)
        {
            // In this stub AddComponent never calls Awake or OnEnable on the new behaviour,
            // whereas Unity calls them at once on an active object; here the first message a
            // behaviour gets is Start, from RunFrame.
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Transform old = transform;
            if (c is Transform t && old != null)
            {
                t.parent = old.parent;
                t.children = old.children;
                foreach (Transform child in t.children) child.parent = t;
                if (t.parent != null) t.parent.children[t.parent.children.IndexOf(old)] = t;
                components[components.IndexOf(old)] = t;
            }
            else
            {
                components.Add(c);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T[] GetComponentsInChildren<T>()
        {
            // This stub includes components on inactive children, while Unity's
            // GetComponentsInChildren without includeInactive leaves them out.
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        public void SetActive(bool value)
        {
            // This stub only flips the flag, whereas Unity also sends OnEnable or OnDisable to the
            // behaviours whose active state changes.
            activeSelf = value;
        }

        internal GameObject Clone()
        {
            GameObject copy = new GameObject(name + "(Clone)") { activeSelf = activeSelf };
            copy.components.Clear();
            foreach (Component c in components) copy.components.Add(c.CloneFor(copy));
            foreach (Transform child in transform.children) child.gameObject.Clone().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }
        public Quaternion localRotation;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }

        internal override Component CloneFor(GameObject owner)
        {
            Transform copy = (Transform)base.CloneFor(owner);
            copy.parent = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchorMin, anchorMax, pivot, anchoredPosition, offsetMin, offsetMax;
    }

    public class MonoBehaviour : Component
    {
        private bool started;

        /// <summary>One frame of the engine: Start on each behaviour's first frame, then Update, on active objects.</summary>
        internal static void RunFrame()
        {
            foreach (MonoBehaviour b in ActiveComponents<MonoBehaviour>().ToArray())
            {
                if (!b.started)
                {
                    b.started = true;
                    b.Send("Start");
                }
                b.Send("Update");
            }
        }

        /// <summary>Calls the behaviour's message method by name, as Unity does, where it has one.</summary>
        internal void Send(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class Canvas : Component
    {
        public float scaleFactor = 1f;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => string.Format("({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    /// <summary>A rotation, kept as the angle and axis it was made from.</summary>
    public struct Quaternion
    {
        public float angle;
        public Vector3 axis;

        public static Quaternion AngleAxis(float angle, Vector3 axis) => new Quaternion { angle = angle, axis = axis };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color red => new Color(1f, 0f, 0f);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter
    }

    public class Texture2D : Object
    {
        public readonly int width, height;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        /// <summary>Uploads the pixels to the GPU in Unity; there is none here.</summary>
        public void Apply()
        {
        }
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            return new T { name = path };
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("WARNING " + message);
    }
}
