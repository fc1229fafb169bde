// Stand-in for the Unity engine: one scene of plain objects with only the members that the plug-in
// and the game stand-in call. Nothing is drawn; Engine.Frame is the game loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only a GameObject is destroyed here, and at once; Unity also destroys a single
        /// component, and it delays every destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.DestroyNow();
        }

        // Only one scene is ever loaded, so nothing is unloaded anyway.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            All.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // A RectTransform takes the Transform's place, keeping its parent and children; UI
            // components bring one, as in Unity.
            if ((type == typeof(RectTransform) || typeof(UI.UIBehaviour).IsAssignableFrom(type)) && !(transform is RectTransform))
            {
                var rect = new RectTransform { gameObject = this, position = transform.position, parent = transform.parent };
                rect.children.AddRange(transform.children);
                rect.children.ForEach(child => child.parent = rect);
                if (rect.parent != null) rect.parent.children[rect.parent.children.IndexOf(transform)] = rect;
                transform = rect;
            }
            if (type == typeof(RectTransform)) return transform;

            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => transform is T t ? t : Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Inactive objects are searched too, whereas Unity's overload without includeInactive
        /// skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() =>
            Components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        internal void DestroyNow()
        {
            transform.children.ToList().ForEach(child => child.gameObject.DestroyNow());
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>())
            {
                behaviour.coroutines.Clear();
                behaviour.Call("OnDestroy");
            }
            transform.parent?.children.Remove(transform);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Position is a plain world field, so moving a parent does not move its children, and
        /// worldPositionStays is ignored; in Unity, children follow their parent, and false keeps
        /// the local position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void SetAsLastSibling() => SetParent(parent);

        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Like Unity, runs the routine at once up to its first yield.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.MoveNext()) coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);

        // The engine's messages (Awake, Update, OnDestroy) are private methods found by name.
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
                Messages[key] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(this, null);
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        private int _frame;
        private float _time;

        internal Coroutine(IEnumerator routine) => _routine = routine;

        internal bool Due => Time.frameCount >= _frame && Time.time >= _time;

        // Runs to the next yield; the routine goes on after a WaitForSeconds' seconds, or else on
        // the next frame.
        internal bool MoveNext()
        {
            if (!_routine.MoveNext()) return false;
            _frame = Time.frameCount + 1;
            _time = Time.time + (_routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation { }

    public static class Time
    {
        private static double _time;
        public static float time => (float)_time;
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            _time += step;
            deltaTime = step;
            frameCount++;
        }
    }

    /// <summary>The game loop, which the engine runs and the game stand-in calls.</summary>
    public static class Engine
    {
        // One frame: game time moves on by the step, every active MonoBehaviour's Update runs,
        // then the coroutines that are due, then the playing audio moves on.
        public static void Frame(float step)
        {
            Time.Advance(step);
            var components = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).ToList();
            var behaviours = components.OfType<MonoBehaviour>().ToList();
            // Only Awake, Update and OnDestroy are ever sent, so Start, OnEnable, OnDisable and
            // LateUpdate never run, unlike in Unity.
            behaviours.ForEach(b => b.Call("Update"));
            foreach (MonoBehaviour behaviour in behaviours)
                foreach (Coroutine coroutine in behaviour.coroutines.ToList())
                    if (behaviour.coroutines.Contains(coroutine) && coroutine.Due && !coroutine.MoveNext())
                        behaviour.coroutines.Remove(coroutine);
            components.OfType<AudioSource>().ToList().ForEach(source => source.Advance(step));
        }
    }

    public class Collider : Component { }

    public static class Physics
    {
        // Fills the buffer with the active colliders whose positions lie within the radius.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            int count = 0;
            // Each collider counts as the single point of its transform, whereas Unity tests the
            // collider's shape against the sphere.
            foreach (Collider collider in GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<Collider>()))
                if (count < results.Length && Vector3.Distance(collider.transform.position, position) <= radius)
                    results[count++] = collider;
            return count;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => new Vector2(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t));
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { MiddleCenter }
    public enum TextureFormat { RGBA32 }

    public class Font : Object { }

    public class Texture2D : Object
    {
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => _pixels = new Color[width * height];
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored; Unity uses them to choose the part of the texture and
        /// the sprite's origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}
