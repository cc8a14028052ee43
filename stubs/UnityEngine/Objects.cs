// Stand-in for Unity's engine (UnityEngine.CoreModule): game objects, components, behaviours and
// their messages (Awake, Start, Update, LateUpdate), coroutines, Time, Debug, Input and Camera.
// Nothing here renders or reads a device; the host drives frames with EngineLoop.Step and sets
// the input state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects, components and player loop: AddComponent sends Awake at once, and
    /// each EngineLoop.Step advances Time, starts enabled behaviours, sends Update, steps
    /// coroutines and sends LateUpdate. Transforms carry no scale, and Input and Camera return
    /// values that the host sets.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public GameObject gameObject { get { return this; } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.name = name;
            Attach(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null) EngineLoop.Register(mb);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
        }

        public T GetComponent<T>() where T : class
        {
            for (int i = 0; i < components.Count; i++)
                if (components[i] is T) return components[i] as T;
            return null;
        }

        public Component GetComponent(Type type)
        {
            for (int i = 0; i < components.Count; i++)
                if (type.IsInstanceOfType(components[i])) return components[i];
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
                found = transform.GetChild(i).gameObject.GetComponentInChildren<T>();
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
    }

    public class Transform : Component
    {
        private Transform parentT;
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return parentT; }
            set
            {
                // Setting parent here keeps localPosition and localRotation, so the world position
                // moves with the new parent; Unity's parent setter instead keeps the world
                // position and rotation and changes the local ones.
                if (parentT != null) parentT.children.Remove(this);
                parentT = value;
                if (value != null) value.children.Add(this);
            }
        }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int i) { return children[i]; }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
            set { localPosition = parentT == null ? value : parentT.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        /// <summary>
        /// Only position and rotation are applied here; Unity's TransformPoint also applies the
        /// transform's scale, which this Transform does not have.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) { return position + rotation * p; }
        public Vector3 InverseTransformPoint(Vector3 p) { return Quaternion.Inverse(rotation) * (p - position); }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) { this.routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // Runs the routine up to its first yield now, then one step a frame (EngineLoop.Step).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            // This stub ignores whatever the routine yields, so a yielded WaitForSeconds or nested
            // routine still resumes on the next Step; Unity waits as such yield instructions ask.
            if (routine.MoveNext()) EngineLoop.coroutines.Add(c);
            return c;
        }
    }

    /// <summary>
    /// Stand-in only: the player loop that Unity runs. The host calls Step once a frame; Reset
    /// forgets every behaviour (a new scene).
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        internal static void Register(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            Send(mb, "Awake");
        }

        public static void Reset()
        {
            behaviours.Clear();
            coroutines.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            // A behaviour added while starting others is started in the same pass.
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour mb = behaviours[i];
                if (mb.started || !mb.enabled) continue;
                mb.started = true;
                Send(mb, "Start");
            }
            Each("Update");
            for (int i = 0; i < coroutines.Count; i++)
                if (!coroutines[i].routine.MoveNext()) coroutines.RemoveAt(i--);
            Each("LateUpdate");
        }

        private static void Each(string message)
        {
            MonoBehaviour[] live = behaviours.ToArray();
            for (int i = 0; i < live.Length; i++)
                if (live[i].started && live[i].enabled) Send(live[i], message);
        }

        // Unity calls a message method whatever its access; an exception is logged, as Unity does.
        private static void Send(MonoBehaviour mb, string message)
        {
            Type t = mb.GetType();
            string key = t.FullName + "." + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[WRN] " + message); }
        public static void LogError(object message) { Console.WriteLine("[ERR] " + message); }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, AltGr,
        Mouse0, Mouse1, Mouse2
    }

    /// <summary>
    /// The input state that the host sets (SetMouse, SetMouseButton, SetKey, SetScroll). A button
    /// press and a wheel delta count for the next frame only.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        private static readonly bool[] buttons = new bool[3];
        private static readonly int[] buttonDownFrame = { -1, -1, -1 };
        private static float scroll;
        private static int scrollFrame = -1;

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta
        {
            get { return Time.frameCount == scrollFrame ? new Vector2(0f, scroll) : Vector2.zero; }
        }
        public static bool GetKey(KeyCode key) { return keys.Contains(key); }
        public static bool GetMouseButton(int button) { return buttons[button]; }
        public static bool GetMouseButtonDown(int button) { return buttons[button] && buttonDownFrame[button] == Time.frameCount; }

        public static void SetMouse(float x, float y) { mousePosition = new Vector3(x, y, 0f); }
        public static void SetKey(KeyCode key, bool down) { if (down) keys.Add(key); else keys.Remove(key); }
        public static void SetMouseButton(int button, bool down)
        {
            if (down && !buttons[button]) buttonDownFrame[button] = Time.frameCount + 1;
            buttons[button] = down;
        }
        public static void SetScroll(float delta) { scroll = delta; scrollFrame = Time.frameCount + 1; }
        public static void Reset()
        {
            keys.Clear();
            for (int i = 0; i < buttons.Length; i++) { buttons[i] = false; buttonDownFrame[i] = -1; }
            scrollFrame = -1;
            mousePosition = Vector3.zero;
        }
    }

    /// <summary>A perspective camera looking along its transform's forward.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f; // vertical, degrees
        /// <summary>
        /// In this stub, width and height are plain fields with fixed defaults; in Unity,
        /// pixelWidth and pixelHeight are read-only and follow the screen or render target.
        /// </summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = (2f * pos.x / pixelWidth - 1f) * tan * pixelWidth / pixelHeight;
            float ny = (2f * pos.y / pixelHeight - 1f) * tan;
            Vector3 dir = transform.forward + transform.right * nx + transform.up * ny;
            return new Ray(transform.position, dir);
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Collider : Component
    {
        public Bounds bounds;
    }

    public class Renderer : Component
    {
        public Bounds bounds;
    }
}
