// Stand-in for the Unity engine (assembly UnityEngine). It holds the members the plug-in calls and
// the engine's own part that a host drives through Engine: the frame loop, key presses, loaded
// shaders and box colliders for raycasts. It draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, so Resources, Shader.Find and Physics can list them.
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;

        private readonly int m_id = ++s_nextId;
        private bool m_destroyed;

        public Object()
        {
            s_live.Add(this);
        }

        public virtual string name { get; set; } = "";

        public int GetInstanceID()
        {
            return m_id;
        }

        // Destroys at once rather than at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.m_destroyed = true;
            s_live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        // There is only one scene, so every object outlives scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // A destroyed object equals null, as the engine's own does.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// This stub compares references only, so a destroyed object's Equals(null) is false;
        /// Unity's Equals treats a destroyed object as equal to null, as its == operator does.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return m_id;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.s_live.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            m_components.Add(t);
        }

        public int layer { get; set; }

        public Transform transform { get { return (Transform)m_components[0]; } }

        public bool activeSelf { get { return m_active; } }

        public void SetActive(bool value)
        {
            m_active = value;
            // Components added while inactive wake when their object is first activated.
            if (value)
                foreach (Component c in m_components.ToArray()) c.Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            m_components.Add(c);
            if (m_active) c.Wake();
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() where T : Component
        {
            return m_components.OfType<T>().ToArray();
        }

        internal void Remove(Component c)
        {
            m_components.Remove(c);
        }

        internal override void OnDestroyed()
        {
            foreach (Component c in m_components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        internal virtual void Wake()
        {
        }

        internal override void OnDestroyed()
        {
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private bool m_awake;

        internal bool Running { get { return this != null && gameObject.activeSelf; } }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            Engine.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        internal override void Wake()
        {
            if (m_awake) return;
            m_awake = true;
            Engine.s_behaviours.Add(this);
            Send("Awake");
        }

        // Calls the message method by name, public or not, as the engine does.
        internal void Send(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            if (!m_awake) return;
            Engine.s_behaviours.Remove(this);
            Send("OnDestroy");
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        private float m_resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        /// <summary>
        /// In this stub, a coroutine on an inactive object only pauses and resumes once the object
        /// is active again; Unity stops all of a behaviour's coroutines when its object is
        /// deactivated.
        /// </summary>
        internal bool Due { get { return m_owner.Running && Time.time >= m_resumeAt; } }

        internal void Step()
        {
            if (!m_routine.MoveNext())
            {
                Engine.s_coroutines.Remove(this);
                return;
            }
            // Anything but WaitForSeconds resumes on the next frame.
            WaitForSeconds wait = m_routine.Current as WaitForSeconds;
            // Yielding a Coroutine or another IEnumerator also waits just one frame here, whereas
            // Unity waits until that routine has finished.
            m_resumeAt = Time.time + (wait != null ? wait.m_seconds : 0f);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    /// <summary>
    /// The engine's frame loop, run by the host one frame per call.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        // The key reads as pressed down during the next frame only.
        public static void PressKey(KeyCode key)
        {
            s_pressed.Add(key);
        }

        /// <summary>
        /// This stub only ever sends Awake, Update, LateUpdate and OnDestroy; Unity also sends
        /// OnEnable and OnDisable, and calls Start once before a behaviour's first Update.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            s_down = s_pressed;
            s_pressed = new HashSet<KeyCode>();
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b.Running) b.Send("Update");
            foreach (Coroutine c in s_coroutines.ToArray())
                if (c.Due) c.Step();
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b.Running) b.Send("LateUpdate");
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        F8,
        F9
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return Engine.s_down.Contains(key);
        }
    }

    // Enumerates its children, as the engine's Transform does.
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Transform parent
        {
            get { return m_parent; }
            set
            {
                if (m_parent != null) m_parent.m_children.Remove(this);
                m_parent = value;
                if (value != null) value.m_children.Add(this);
            }
        }

        public IEnumerator GetEnumerator() { return m_children.GetEnumerator(); }

        /// <summary>
        /// Positions are stored as set and do not follow the parent chain; in Unity, position is
        /// the world position and moves with the parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 up { get { return rotation * new Vector3(0f, 1f, 0f); } }
        public Vector3 forward { get { return rotation * new Vector3(0f, 0f, 1f); } }
        public Vector3 right { get { return rotation * new Vector3(1f, 0f, 0f); } }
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

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        internal float this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
                + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // Turns about z, then x, then y, in degrees.
        public static Quaternion Euler(float x, float y, float z)
        {
            double hx = x * Math.PI / 360.0, hy = y * Math.PI / 360.0, hz = z * Math.PI / 360.0;
            double cx = Math.Cos(hx), sx = Math.Sin(hx), cy = Math.Cos(hy), sy = Math.Sin(hy), cz = Math.Cos(hz), sz = Math.Sin(hz);
            return new Quaternion((float)(cy * sx * cz + sy * cx * sz), (float)(sy * cx * cz - cy * sx * sz),
                (float)(cy * cx * sz - sy * sx * cz), (float)(cy * cx * cz + sy * sx * sz));
        }

        public Vector3 eulerAngles
        {
            get
            {
                double ex = Math.Asin(Math.Clamp(2.0 * (w * x - y * z), -1.0, 1.0));
                double ey = Math.Atan2(2.0 * (x * z + w * y), 1.0 - 2.0 * (x * x + y * y));
                double ez = Math.Atan2(2.0 * (x * y + w * z), 1.0 - 2.0 * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(double radians)
        {
            double d = radians * 180.0 / Math.PI;
            return (float)(d < 0.0 ? d + 360.0 : d);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + w t + q x t, with t = 2 (q x v).
            Vector3 t = 2f * new Vector3(q.y * v.z - q.z * v.y, q.z * v.x - q.x * v.z, q.x * v.y - q.y * v.x);
            return v + q.w * t + new Vector3(q.y * t.z - q.z * t.y, q.z * t.x - q.x * t.z, q.x * t.y - q.y * t.x);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        /// <summary>
        /// Math.Clamp throws ArgumentException when min exceeds max; Unity's Mathf.Clamp does not
        /// throw.
        /// </summary>
        public static int Clamp(int value, int min, int max) { return Math.Clamp(value, min, max); }

        public static bool Approximately(float a, float b)
        {
            // The absolute floor here is 1e-6 where Unity uses eight times Mathf.Epsilon, so 0 and
            // 5e-7 count as equal here but not in Unity.
            return Math.Abs(a - b) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-6f);
        }
    }

    /// <summary>
    /// A shader the host has loaded, with the colour properties it takes.
    /// </summary>
    public class Shader : Object
    {
        internal readonly string[] m_properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = properties;
        }

        public static Shader Find(string name)
        {
            return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Material : Object
    {
        private readonly Shader m_shader;
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }

        public bool HasProperty(string property)
        {
            return m_shader.m_properties.Contains(property);
        }

        public void SetColor(string property, Color color)
        {
            m_colors[property] = color;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public Color32[] colors32 { get; set; }
        public int[] triangles { get; set; }

        // A hint to the renderer, which this engine does not have.
        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        // Bounds serve only the renderer's culling, so there is nothing to recalculate.
        public void RecalculateBounds()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        /// <summary>
        /// Starts false in this stub; a renderer added in Unity starts enabled.
        /// </summary>
        public bool enabled { get; set; }
    }

    /// <summary>
    /// An axis-aligned box, centred on its transform's position and scaled by its localScale.
    /// </summary>
    public class BoxCollider : Component
    {
        public Vector3 size { get; set; } = Vector3.one;

        // Distance along the ray to where it enters the box, or -1 when it misses or starts inside.
        internal float Entry(Vector3 origin, Vector3 dir)
        {
            Vector3 c = transform.position;
            Vector3 scale = transform.localScale;
            float enter = 0f, exit = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float half = Math.Abs(size[i] * scale[i]) * 0.5f;
                float lo = c[i] - half, hi = c[i] + half;
                if (Math.Abs(dir[i]) < 1e-9f)
                {
                    if (origin[i] < lo || origin[i] > hi) return -1f;
                    continue;
                }
                float t1 = (lo - origin[i]) / dir[i], t2 = (hi - origin[i]) / dir[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter > 0f && enter <= exit ? enter : -1f;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class LayerMask
    {
        // The engine's built-in layers by number. Layer 3 has no name.
        private static readonly string[] s_builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = Array.IndexOf(s_builtIn, n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // Hits the nearest box on an active object whose layer is in the mask.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction * (1f / (float)Math.Sqrt(direction.sqrMagnitude));
            float nearest = float.MaxValue;
            foreach (BoxCollider box in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                if (!box.gameObject.activeSelf || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                float t = box.Entry(origin, dir);
                if (t >= 0f && t <= maxDistance && t < nearest) nearest = t;
            }
            if (nearest == float.MaxValue) return false;
            hitInfo.point = origin + dir * nearest;
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }
}
