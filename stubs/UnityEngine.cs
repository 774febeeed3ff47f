// Stand-in for the Unity engine's core: objects, GameObjects with components and a Transform
// tree, the frame loop, keys, the screen and the cursor, and the math types the plug-in uses.
// The real engine can't be had here. The host drives it through EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Unity's HideFlags has many more members than these two.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public class Object
    {
        // Every live object in creation order: the frame loop, the Find calls and Resources read it.
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;
        private readonly int m_id;
        internal bool m_destroyed;

        public Object()
        {
            m_id = ++s_nextId;
            s_live.Add(this);
        }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_id; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>
        /// Unity defers destruction to the end of the current frame, so a destroyed object still
        /// compares non-null until then; here the object and its children are destroyed at once and
        /// compare equal to null straight away.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        /// <summary>
        /// This stub has no active state, so every live object can be found; Unity skips objects on
        /// inactive GameObjects unless told otherwise.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Object obj in s_live) if (obj is T found) return found;
            return null;
        }

        /// <summary>Copies a GameObject with its children and components. Serialized fields are
        /// copied by value: [Serializable] classes, arrays and lists get copies of their own, and
        /// references to objects inside the copied tree point at their copies.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject;
            // Unity's Instantiate can also copy a single component (together with its GameObject)
            // or an asset; this stub throws for anything but a GameObject.
            if (source == null) throw new NotSupportedException("The stand-in only copies GameObjects.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, null, map);
            var behaviours = new List<MonoBehaviour>();
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component) || pair.Key is Transform) continue;
                CopyFields(pair.Key, pair.Value, map);
                if (pair.Value is MonoBehaviour behaviour) behaviours.Add(behaviour);
            }
            foreach (MonoBehaviour behaviour in behaviours) EngineLoop.Call(behaviour, "Awake");
            copy.name = source.name + "(Clone)";
            return copy as T;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            if (source.transform is RectTransform) copy.AddComponent<RectTransform>();
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component component in source.m_components)
            {
                if (!(component is Transform)) map[component] = copy.Attach(component.GetType());
            }
            for (int i = 0; i < source.transform.childCount; i++)
            {
                CopyTree(source.transform.GetChild(i).gameObject, copy.transform, map);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly) continue;
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) continue;
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null || value is string) return value;
            if (value is Object obj) return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            Type type = value.GetType();
            if (type.IsValueType) return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        public override bool Equals(object other) { return other is Object obj ? this == obj : other == null && m_destroyed; }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object obj in Object.s_live) if (obj is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Attach(typeof(Transform));
        }

        public int layer { get; set; }
        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds the component (and any RectTransform it requires) and runs its Awake.</summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            if (type == typeof(RectTransform))
            {
                if (m_transform is RectTransform existing) return existing;
                // A RectTransform takes the place of the plain Transform, keeping its links.
                var rect = (RectTransform)Attach(type);
                m_components.Remove(rect);
                m_components[m_components.IndexOf(m_transform)] = rect;
                m_transform.MoveTo(rect);
                m_transform.m_destroyed = true;
                s_live.Remove(m_transform);
                m_transform = rect;
                return rect;
            }
            Component component = Attach(type);
            if (component is MonoBehaviour) EngineLoop.Call(component, "Awake");
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components) if (type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// includeInactive has no effect here because this stub has no inactive GameObjects; in
        /// Unity, inactive children are skipped unless it is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, List<T> found) where T : Component
        {
            foreach (Component component in node.gameObject.m_components) if (component is T t) found.Add(t);
            for (int i = 0; i < node.childCount; i++) Collect(node.GetChild(i), found);
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal override void OnDestroyed()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            foreach (Component component in m_components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }

        // A component carries its GameObject's name.
        public override string name
        {
            get { return m_gameObject != null ? m_gameObject.name : base.name; }
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() where T : Component { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() where T : Component { return m_gameObject.GetComponentInParent<T>(); }

        internal override void OnDestroyed()
        {
            if (this is MonoBehaviour) EngineLoop.Call(this, "OnDestroy");
            m_gameObject?.m_components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this runs no OnEnable or OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform m_parent;
        private List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return m_parent; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index) { return m_children[index]; }

        /// <summary>The stand-in keeps only local values, so the local position, rotation and
        /// scale stay as they are either way.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scaled = new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);
            Vector3 local = localRotation * scaled + localPosition;
            return m_parent != null ? m_parent.TransformPoint(local) : local;
        }

        // Hands this transform's place in the tree and its local values to its replacement.
        internal void MoveTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
            other.m_parent = m_parent;
            other.m_children = m_children;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(this)] = other;
            foreach (Transform child in m_children) child.m_parent = other;
            m_children = new List<Transform>();
            m_parent = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    /// <summary>The host's side of the engine: it steps frames and presses keys.</summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_magic = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: Update, then OnGUI once with the event the host placed (a repaint
        /// when none), on every live, enabled behaviour in creation order.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            var behaviours = new List<MonoBehaviour>();
            foreach (Object obj in Object.s_live) if (obj is MonoBehaviour behaviour) behaviours.Add(behaviour);
            foreach (MonoBehaviour behaviour in behaviours) if (Alive(behaviour)) Call(behaviour, "Update");
            GUI.Drawn.Clear();
            if (Event.current == null) Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour behaviour in behaviours) if (Alive(behaviour)) Call(behaviour, "OnGUI");
            Event.current = null;
        }

        public static void Press(KeyCode key) { Input.Press(key); }
        public static void Release(KeyCode key) { Input.Release(key); }

        private static bool Alive(MonoBehaviour behaviour) { return behaviour != null && behaviour.enabled; }

        internal static void Call(Component target, string method)
        {
            Type type = target.GetType();
            if (!s_magic.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_magic[(type, method)] = info;
            }
            try
            {
                info?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                // The engine logs an exception in a behaviour's message and goes on with the frame.
                System.Console.WriteLine("[Error  : Unity] " + ex.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }

        // True only during the frame after the key went down.
        public static bool GetKeyDown(KeyCode key) { return s_downFrame.TryGetValue(key, out int frame) && frame == Time.frameCount; }

        internal static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_downFrame[key] = Time.frameCount + 1;
        }

        internal static void Release(KeyCode key) { s_held.Remove(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed defaults that the host may overwrite; in Unity, Screen.width and
        /// Screen.height are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Sqrt(float value) { return (float)Math.Sqrt(value); }
        public static int CeilToInt(float value) { return (int)Math.Ceiling(value); }
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // The engine's order: Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
        public override string ToString() { return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")"; }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public bool Contains(Vector2 point) { return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax; }
        public override string ToString() { return "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")"; }
    }

    /// <summary>Only the 2D scale and offset part, which is all GUI.matrix is used for here.</summary>
    public struct Matrix4x4
    {
        public float m00;
        public float m11;
        public float m03;
        public float m13;
        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1f, m11 = 1f }; } }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return new Matrix4x4 { m00 = a.m00 * b.m00, m11 = a.m11 * b.m11, m03 = a.m00 * b.m03 + a.m03, m13 = a.m11 * b.m13 + a.m13 };
        }
    }
}
