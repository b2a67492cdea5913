// Stand-in for Unity's engine core (UnityEngine.dll): objects, components, clock, screen, cursor, keyboard and math types, with only the members the plugin and the console host use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private static int nextId;
        private readonly int id = ++nextId;
        private bool destroyed;
        public Object() { live.Add(this); }
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static Object[] FindObjectsOfType(Type type) => live.Where(o => type.IsInstanceOfType(o)).ToArray();
        /// <summary>
        /// Destroys at once and takes a GameObject's components with it, whereas Unity only marks
        /// the object and destroys it after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            o.destroyed = true; live.Remove(o);
            if (o is GameObject g) foreach (var c in g.components.ToArray()) Destroy(c);
        }
        /// <summary>Host only: forgets every object, as a new game process would start.</summary>
        public static void DestroyAll() { foreach (var o in live.ToArray()) Destroy(o); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; AddComponent(typeof(Transform)); }
        public Transform transform => (Transform)components[0];
        public Component AddComponent(Type type) { var c = (Component)Activator.CreateInstance(type, true); c.gameObject = this; components.Add(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component { public Vector3 position; }
    public class MonoBehaviour : Component { }

    /// <summary>
    /// Settable and never advances on its own, whereas Unity's unscaledTime is read-only and
    /// advances every frame.
    /// </summary>
    public static class Time { public static float unscaledTime { get; set; } }
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked; public static bool visible { get; set; } }
    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public static class Input
    {
        /// <summary>Host only: the keys that went down this frame.</summary>
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Mathf
    {
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } public static Vector2 zero => new Vector2(0, 0); }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }
    public struct Matrix4x4
    {
        public float m00, m11, m22;
        public static Matrix4x4 identity => Scale(new Vector3(1, 1, 1));
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z };
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp(t, 0, 1); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
    }
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// Each channel is truncated, so 0.5 gives 127, whereas Unity rounds it to 128.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32((byte)(Mathf.Clamp(c.r, 0, 1) * 255), (byte)(Mathf.Clamp(c.g, 0, 1) * 255), (byte)(Mathf.Clamp(c.b, 0, 1) * 255), (byte)(Mathf.Clamp(c.a, 0, 1) * 255));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct SceneHandle : IEquatable<SceneHandle>
    {
        private int value;
        public static explicit operator int(SceneHandle h) => h.value;
        public static explicit operator SceneHandle(int v) => new SceneHandle { value = v };
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;
        public bool Equals(SceneHandle other) => value == other.value;
        public override bool Equals(object obj) => obj is SceneHandle h && Equals(h);
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }
    public struct Scene { public SceneHandle handle; public string name; }
    public static class SceneManager
    {
        private static Scene active;
        private static int loaded;
        public static Scene GetActiveScene() => active;
        /// <summary>Each load is a new scene with a new handle, as in the engine.</summary>
        public static void LoadScene(string name) { active = new Scene { name = name, handle = (SceneHandle)(++loaded) }; }
    }
}
