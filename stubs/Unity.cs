// Stand-in for the Unity engine's core (UnityEngine): objects, components and their lifetime, input
// and time, written from HearthSort's calls. It renders nothing; the host's frame loop (World.cs)
// drives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public static implicit operator bool(Object o) => o is { destroyed: false };
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at once: a GameObject with its children and their components.</summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                go.transform.parent?.children.Remove(go.transform);
                GameObject.all.Remove(go);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour { awake: true } behaviour) behaviour.Call("OnDestroy");
            }
            o.destroyed = true;
        }

        /// <summary>Copies the object with its children and components, then wakes the copy.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null, bool worldPositionStays = false)
        {
            var copies = new Dictionary<Object, Object>();
            var copy = Copy(original, parent, copies);
            foreach (var component in copies.Values.OfType<Component>())
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(component) is Object value && copies.TryGetValue(value, out var mapped))
                            field.SetValue(component, mapped);
            copy.Wake();
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            // The copy keeps the original's name unchanged, unlike Unity, whose Instantiate
            // appends "(Clone)" to it.
            var copy = new GameObject(original.name, true); copy.SetActive(original.activeSelf);
            copies[original] = copy;
            foreach (var component in original.components)
            {
                // A shallow field copy, so a list or other reference held in a field is shared
                // between original and copy. Unity instead copies serialized fields by value and
                // leaves non-serialized private fields at their defaults.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) { behaviour.awake = false; MonoBehaviour.live.Add(behaviour); }
                if (clone is Transform t) { t.children = new List<Transform>(); t.parent = parent; parent?.children.Add(t); copy.transform = t; }
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (var child in original.transform.children) Copy(child.gameObject, copy.transform, copies);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; internal set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>An object with no components yet, not even a Transform: a copy fills it.</summary>
        internal GameObject(string name, bool copy) { this.name = name; all.Add(this); }
        public GameObject(string name) : this(name, new Type[0]) { }
        /// <summary>A RectTransform in the list takes the Transform's place.</summary>
        public GameObject(string name, params Type[] types) : this(name, true)
        {
            transform = (Transform)Activator.CreateInstance(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            transform.gameObject = this; components.Add(transform);
            foreach (var type in types.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }
        /// <summary>
        /// Only the flag changes. Activating an object here never calls Awake on components that
        /// were added while it was inactive, unlike Unity. Such components stay asleep until a
        /// later Instantiate or AddComponent wakes them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this; components.Add(component);
            if (component is MonoBehaviour behaviour) { MonoBehaviour.live.Add(behaviour); if (activeInHierarchy) behaviour.Wake(); }
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            return own != null ? own : transform.children.Select(c => c.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
        }
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray()) behaviour.Wake();
            foreach (var child in transform.children.ToArray()) child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    /// <summary>
    /// Setting enabled only stores the flag, with no OnEnable or OnDisable call as in Unity. The
    /// host's frame loop reads it to decide whether to call Update.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    /// <summary>
    /// Awake, Update and OnDestroy are found by name, whatever their access, as the engine does.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal bool awake;
        internal void Wake() { if (awake) return; awake = true; Call("Awake"); }
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var type = GetType(); info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = info;
            }
            try { info?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Transform parent { get; internal set; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// worldPositionStays is ignored. position is a plain stored value with no link to the
        /// parent, whereas in Unity it is the world position computed through the parent chain.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true) { parent?.children.Remove(this); parent = value; value?.children.Add(this); }
        /// <summary>
        /// Only a direct child whose name matches exactly is found, unlike Unity, which also
        /// accepts a slash-separated path such as "a/b".
        /// </summary>
        public Transform Find(string child) => children.FirstOrDefault(c => c.gameObject.name == child);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>The offsets move the corners relative to the anchors, as the engine's do.</summary>
        public Vector2 offsetMin { get => anchoredPosition - sizeDelta * pivot; set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += d * (Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + sizeDelta * (Vector2.one - pivot); set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += d * pivot; } }
        public Rect rect
        {
            get
            {
                var outer = parent is RectTransform r ? r.rect : new Rect(0, 0, 0, 0);
                var size = sizeDelta + (anchorMax - anchorMin) * new Vector2(outer.width, outer.height);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public enum KeyCode { Escape, F8 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new();
        /// <summary>True during the frame for which the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public sealed class Sprite : Object { }
    public sealed class Font : Object { }
    public sealed class Material : Object { }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}
