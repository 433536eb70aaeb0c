/*
 * Stand-in for the Unity engine (UnityEngine), which is not here. It is not the engine: it keeps
 * game objects with names, parents, active state and components, runs Awake, Start, Update,
 * coroutines and OnGUI in frames that GameHost drives, and offers the few engine services the
 * plug-ins call. Positions are plain world values; nothing is simulated or rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || ((a is null || a.destroyed) && (b is null || b.destroyed));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// A game object goes with its children and components; a component leaves its object.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in GameObject.All.Where(o => o.transform.parent == go.transform).ToList()) Destroy(child);
                foreach (var component in go.components.ToList()) Destroy(component);
                GameObject.All.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>
        /// There are no scene loads here, so every object already persists.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            GameObject.All.Where(o => findObjectsInactive == FindObjectsInactive.Include || o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<T>()).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Every live game object in creation order, active or not.
        /// </summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component and runs its Awake at once; Start waits for the next frame.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(All.Where(o => o.transform.parent == transform).SelectMany(o => o.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        /// <summary>
        /// Finds an active object by name, or by a path of names that starts at a root object.
        /// </summary>
        public static GameObject Find(string name)
        {
            string[] names = name.Split('/');
            return All.FirstOrDefault(o => o.activeInHierarchy && PathEndsAt(o.transform, names, names.Length - 1));
        }

        private static bool PathEndsAt(Transform t, string[] names, int i) =>
            t != null && t.name == names[i] && (i == 0 ? names.Length == 1 || t.parent == null : PathEndsAt(t.parent, names, i - 1));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent;

        public void SetParent(Transform newParent) => parent = newParent;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs the routine up to its first yield now; GameHost resumes it in later frames.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) coroutines.Add(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Calls a message method such as Start or OnGUI if the class declares one. As in Unity,
        /// an exception is logged and the frame goes on.
        /// </summary>
        internal void Call(string method)
        {
            try
            {
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException);
            }
        }
    }

    public class ScriptableObject : Object { }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private float resumeAt;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        internal bool Ready => routine.Current is AsyncOperation operation ? operation.isDone : Time.time >= resumeAt;

        /// <summary>
        /// Runs to the next yield and returns false once the routine has ended.
        /// </summary>
        internal bool Step()
        {
            if (!routine.MoveNext()) return false;
            resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
            return true;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation
    {
        public bool isDone => true;
    }

    /// <summary>
    /// Game time advances by one sixtieth of a second each frame.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup => time;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>
        /// True only during the frame in which the key was pressed.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>
        /// There is no browser here, so the URL is printed.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("[OpenURL] " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    /// <summary>
    /// Integer preferences kept in a key=value file, written on Save and read back at the first
    /// use after a start.
    /// </summary>
    public static class PlayerPrefs
    {
        public static string FilePath = "PlayerPrefs.txt";
        private static Dictionary<string, int> values;

        private static Dictionary<string, int> Values => values ??= File.Exists(FilePath)
            ? File.ReadAllLines(FilePath).Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void Save() => File.WriteAllLines(FilePath, Values.Select(pair => pair.Key + "=" + pair.Value));
        internal static void Forget() => values = null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Reads the size from a PNG header; other data gives null, as an image that fails to
        /// decode.
        /// </summary>
        internal static Texture2D FromPng(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return null;
            int ReadInt(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            return new Texture2D(ReadInt(16), ReadInt(20));
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
    }

    public static class Physics
    {
        /// <summary>
        /// Nothing is simulated here, so there is nothing to sync.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3((float)generator.NextDouble() * 2f - 1f, (float)generator.NextDouble() * 2f - 1f, (float)generator.NextDouble() * 2f - 1f);
                    if (v.x * v.x + v.y * v.y + v.z * v.z <= 1f) return v;
                }
            }
        }
    }
}
