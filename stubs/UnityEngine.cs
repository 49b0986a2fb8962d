// Stand-in for the Unity engine's core (UnityEngine): objects with Unity's null, game objects,
// components and their hierarchy, the maths types, keys, and the frame that the host calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    /// <summary>
    /// Unity's core is imitated in plain C#. Objects join a live list, and a destroyed one compares
    /// equal to null as in Unity, but nothing is rendered or simulated, and the host drives time
    /// through Engine.Frame. Behaviours get Awake, Update, LateUpdate and OnDestroy by reflection.
    /// Unlike Unity, Start, OnEnable, OnDisable and FixedUpdate are never sent.
    /// </summary>
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private int id = ++lastId;
        internal bool destroyed;

        public Object() { Engine.live.Add(this); }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name; }

        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            Engine.live.Add(copy);
            return copy;
        }

        /// <summary>
        /// Destroy acts at once here: OnDestroy runs and the object equals null immediately. Unity
        /// defers Destroy to the end of the frame, and only its DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj) { Engine.Destroy(obj); }
        public static void DestroyImmediate(Object obj) { Engine.Destroy(obj); }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            return Engine.Clone(original, parent, original.transform.position, original.transform.rotation);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return Engine.Clone(original, null, position, rotation);
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent, and only to behaviours not yet awake. Deactivating sends
            // nothing, where Unity sends OnDisable, and activating sends no OnEnable.
            if (activeInHierarchy) Engine.Wake(this);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return GetComponents<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());
                foreach (Transform child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling enabled sends no message here, unlike Unity's OnEnable and OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// Each position is a world value of its own. Moving a parent does not move its children,
        /// SetParent ignores worldPositionStays, and there is no local position, unlike Unity's
        /// hierarchy.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Size comes from offsetMax minus offsetMin alone. Anchors stretched from 0 to 1 with zero
        /// offsets give a width of 0 here, where Unity gives the parent's width.
        /// </summary>
        public Rect rect { get { return new Rect(0f, 0f, offsetMax.x - offsetMin.x, offsetMax.y - offsetMin.y); } }
    }

    /// <summary>The engine itself: every live object, Awake, OnDestroy, copies and the frame.</summary>
    public static class Engine
    {
        internal static readonly List<Object> live = new List<Object>();
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        // A message such as Update, private or not, declared on the behaviour's class or a base.
        private static void Send(MonoBehaviour target, string message)
        {
            string key = target.GetType().FullName + "." + message;
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = target.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(message + " of " + target.name + ": " + e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (c is MonoBehaviour mb && !mb.awake && !mb.destroyed) { mb.awake = true; Send(mb, "Awake"); }
        }

        internal static void Wake(GameObject go)
        {
            foreach (Component c in go.components.ToList()) Wake(c);
            foreach (Transform child in go.transform.children.ToList()) if (child.gameObject.activeSelf) Wake(child.gameObject);
        }

        internal static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                foreach (Component c in go.components.ToList()) Destroy(c);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb && mb.awake) Send(mb, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        internal static GameObject Clone(GameObject original, Transform parent, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Every copied field that points into the original points into the copy instead, and
            // serializable values (such as ItemData) are the copy's own.
            foreach (Object o in map.Values.ToList())
            {
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = f.GetValue(o);
                        // Unlike Unity, every field is carried over, private and non-serialized
                        // ones included. A serializable class value gets only a one-level copy,
                        // and an array field stays shared with the original, where Unity's
                        // Instantiate gives the copy its own.
                        if (value is Object u && map.TryGetValue(u, out Object mapped)) f.SetValue(o, mapped);
                        else if (value != null && !(value is Object) && f.FieldType.IsClass && f.FieldType.IsSerializable && !(value is string) && !f.FieldType.IsArray)
                            f.SetValue(o, MemberwiseCloneOf(value));
                    }
            }
            if (copy.activeInHierarchy) Wake(copy);
            return copy;
        }

        private static readonly MethodInfo cloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCloneOf(object value) { return cloneMethod.Invoke(value, null); }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = (GameObject)original.Copy();
            map[original] = go;
            go.components = new List<Component>();
            foreach (Component c in original.components)
            {
                var cc = (Component)c.Copy();
                cc.gameObject = go;
                if (cc is MonoBehaviour mb) mb.awake = false;
                go.components.Add(cc);
                map[c] = cc;
            }
            go.transform.children = new List<Transform>();
            foreach (Transform child in original.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.parent = null;
                childCopy.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>One frame: time passes, then Update and LateUpdate run on every live,
        /// enabled behaviour of an active object.</summary>
        public static void Frame(float seconds)
        {
            // There is no time scale, so time and unscaledTime always grow together.
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour mb in live.OfType<MonoBehaviour>().ToList())
                    if (!mb.destroyed && mb.awake && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, message);
            Input.down.Clear();
        }

        /// <summary>Destroys every object that is still alive (a new world starts clean).</summary>
        public static void Clear()
        {
            foreach (GameObject go in live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Destroy(go);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The keyboard: the host holds and presses keys.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        /// <summary>A tap: down for the next frame.</summary>
        public static void Press(KeyCode key) { down.Add(key); }

        public static void Hold(KeyCode key, bool on)
        {
            if (on && held.Add(key)) down.Add(key);
            if (!on) held.Remove(key);
        }
    }

    public enum KeyCode { None, Escape, W, LeftControl, RightControl }
    public enum CursorLockMode { None, Locked, Confined }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { RGBA32 = 4 }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8 }

    public static class LayerMask
    {
        /// <summary>
        /// Only "UI" gives a layer, 5; every other name gives -1 here, Default included, which
        /// Unity maps to 0.
        /// </summary>
        public static int NameToLayer(string layerName) { return layerName == "UI" ? 5 : -1; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Engine.live.OfType<T>().ToArray(); }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();
        public static int Range(int min, int max) { return random.Next(min, max); }
        /// <summary>
        /// Never returns max, whereas Unity's float Random.Range can return max.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static int Abs(int value) { return Math.Abs(value); }
        public static float Round(float value) { return (float)Math.Round(value); }
        public static int FloorToInt(float value) { return (int)Math.Floor(value); }
        public static int CeilToInt(float value) { return (int)Math.Ceiling(value); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Vector2i
    {
        public int x, y;
        public Vector2i(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public override string ToString() { return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        /// <summary>A turn about the vertical axis that faces the direction.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            // Only the turn about the vertical axis is kept, so a direction's upward or downward
            // slope is dropped, where Unity's LookRotation would also tilt toward it.
            double half = Math.Atan2(forward.x, forward.z) / 2.0;
            return new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public override string ToString() { return "RGBA(" + r.ToString("0.00") + ", " + g.ToString("0.00") + ", " + b.ToString("0.00") + ", " + a.ToString("0.00") + ")"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = new Vector3(Math.Min(min.x, other.min.x), Math.Min(min.y, other.min.y), Math.Min(min.z, other.min.z));
            Vector3 hi = new Vector3(Math.Max(max.x, other.max.x), Math.Max(max.y, other.max.y), Math.Max(max.z, other.max.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }

        public Vector3 ClosestPoint(Vector3 point)
        {
            return new Vector3(Mathf.Clamp(point.x, min.x, max.x), Mathf.Clamp(point.y, min.y, max.y), Mathf.Clamp(point.z, min.z, max.z));
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        /// <summary>
        /// A plain collider, a MeshCollider included, has zero-size bounds at its position. Box
        /// bounds ignore rotation, and ClosestPoint uses these bounds rather than the collider's
        /// shape as in Unity.
        /// </summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size;
        public override Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public class MeshCollider : Collider
    {
        public bool convex;
    }

    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints;
        /// <summary>
        /// Nothing simulates physics, so velocity is only stored and never moves the body.
        /// </summary>
        public Vector3 velocity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first enabled camera on an active object, where Unity looks for the camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main { get { return Engine.live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy); } }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool value) && value; }
        public void SetBool(string name, bool value) { bools[name] = value; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors) { pixels = colors; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture }; }
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public class Font : Object { }

    public sealed class ParticleSystem : Component
    {
        public float startSize;
        public float startLifetime;
        public MainModule main { get { return new MainModule { startSize = new MinMaxCurve { constantMax = startSize }, startLifetime = new MinMaxCurve { constantMax = startLifetime } }; } }

        public struct MainModule
        {
            public MinMaxCurve startSize;
            public MinMaxCurve startLifetime;
        }

        public struct MinMaxCurve
        {
            public float constantMax;
        }
    }

    public sealed class ParticleSystemRenderer : Component
    {
        public Material sharedMaterial;
    }
}
