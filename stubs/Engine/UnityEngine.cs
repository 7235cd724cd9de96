// Plain stand-in of the Unity engine's core API, written for this project: the engine can't be had here.
// It holds the members that src/ calls and runs the scripts as the engine does: Awake when an object
// first becomes active, Start before the first Update, Update each frame, coroutines, the `await`
// continuations on the loop's thread, and Destroy at the end of the frame. The host (player/, the
// tests) builds the scene and drives the frames through EngineHost.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>The host's side of the engine: the frame loop, its clock and the scene's objects.</summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        internal static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;
        internal static bool sceneLoaded;
        public static readonly FrameContext Context = new FrameContext();
        public static double time => clock.Elapsed.TotalSeconds;
        public static bool quitRequested { get; internal set; }

        /// <summary>Forgets the scene and all state, for a new start of the program in the same process.</summary>
        public static void Reset(string persistentDataPath)
        {
            foreach (var o in objects) { o.destroyed = true; foreach (var c in o.components) c.destroyed = true; }
            objects.Clear(); coroutines.Clear(); toDestroy.Clear(); started.Clear(); awoken.Clear();
            Context.Clear();
            sceneLoaded = false; quitRequested = false;
            Application.persistentDataPath = persistentDataPath;
            PlayerPrefs.Load();
            Input.Clear(); OVRInput.Clear();
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        /// <summary>Runs one frame: Awake of the loaded scene, Start, Update, continuations, coroutines, engine parts, Destroy.</summary>
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            double now = time;
            float deltaTime = lastFrame == 0 ? 0 : (float)(now - lastFrame);
            lastFrame = now;
            if (!sceneLoaded)
            {
                sceneLoaded = true;
                foreach (var go in objects.ToList()) AwakeTree(go);
            }
            var behaviours = objects.ToList().Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>().ToList()).ToList();
            foreach (var b in behaviours)
                if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy && started.Add(b)) Call(b, "Start");
            foreach (var b in behaviours)
                if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy && started.Contains(b)) Call(b, "Update");
            Context.Pump();
            foreach (var co in coroutines.ToList())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (co.Ready(now)) co.Step();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var o in objects.ToList().Where(o => o.activeInHierarchy))
                foreach (var c in o.components.ToList()) c.EngineUpdate(deltaTime);
            foreach (var o in toDestroy.ToList()) DestroyNow(o);
            toDestroy.Clear();
            Input.EndFrame();
        }

        /// <summary>Runs frames for this many seconds of real time, about sixty a second.</summary>
        public static void RunFor(double seconds)
        {
            double end = time + seconds;
            do { Frame(); Thread.Sleep(15); } while (time < end && !quitRequested);
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!sceneLoaded || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToList()) Awake(c);
            foreach (var child in go.transform.children.ToList()) AwakeTree(child.gameObject);
        }

        internal static void Awake(Component c)
        {
            if (sceneLoaded && c.gameObject.activeInHierarchy && awoken.Add(c) && c is MonoBehaviour b) Call(b, "Awake");
        }

        static void Call(MonoBehaviour b, string method)
        {
            var m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner, routine = routine };
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.gameObject.name + "' is inactive!");
                co.done = true;
                return co;
            }
            co.Step();
            if (!co.done) coroutines.Add(co);
            return co;
        }

        internal static void Destroy(Object o) { if (o) toDestroy.Add(o); }

        static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.components) c.destroyed = true;
                objects.Remove(go);
            }
            else if (o is Component c) c.gameObject.components.Remove(c);
            o.destroyed = true;
        }
    }

    /// <summary>Runs the continuations of `await` on the frame loop's thread, as the engine's own context does.</summary>
    public class FrameContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
        internal void Clear() { while (queue.TryDequeue(out _)) { } }

        internal void Pump()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                // An exception of an async void method arrives here; it is logged and the loop goes on.
                try { item.Item1(item.Item2); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class Object
    {
        public string name;
        internal bool destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!a || !b) ? (!a && !b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only a GameObject can be passed here; passing a component fails the cast. Unity also
            // accepts a component, clones its object and returns the copied component.
            var copy = ((GameObject)(Object)original).Copy(parent, original.name + "(Clone)");
            EngineHost.AwakeTree(copy);
            return (T)(Object)copy;
        }

        public static void Destroy(Object obj) => EngineHost.Destroy(obj);
        /// <summary>
        /// This stub does nothing with the object. Unity keeps it alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public RectTransform transform { get; }
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            EngineHost.objects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (value) EngineHost.AwakeTree(this);
        }

        public T GetComponent<T>() => transform is T t ? t : components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(c => r.type.IsInstanceOfType(c))) AddComponent(r.type);
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            EngineHost.Awake(component);
            return component;
        }

        internal GameObject Copy(Transform parent, string copyName)
        {
            var copy = new GameObject(copyName) { active = active };
            copy.transform.SetParent(parent);
            copy.transform.localScale = transform.localScale;
            copy.transform.position = transform.position;
            copy.transform.rect = transform.rect;
            foreach (var c in components) copy.components.Add(c.CopyTo(copy));
            foreach (var child in transform.children) child.gameObject.Copy(copy.transform, child.gameObject.name);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CopyTo(GameObject owner)
        {
            // The shallow copy keeps references to objects of the original hierarchy. Unity's
            // Instantiate points references inside the copied hierarchy at the copies.
            var c = (Component)MemberwiseClone();
            c.gameObject = owner;
            return c;
        }

        /// <summary>The engine's own per-frame work of a component, such as a playing video.</summary>
        internal virtual void EngineUpdate(float deltaTime) { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.Start(this, routine);
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public Vector3 position;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Finds a descendant by a path of names such as "ViewPort/Content", inactive ones too.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Rect rect = new Rect(0, 0, 100, 100);
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public struct Color
    {
        public float r, g, b, a;
        /// <summary>
        /// Each channel is clamped to 0..1 here. Unity's Color constructor keeps values outside
        /// that range.
        /// </summary>
        public Color(float r, float g, float b, float a = 1) { this.r = Mathf.Clamp01(r); this.g = Mathf.Clamp01(g); this.b = Mathf.Clamp01(b); this.a = Mathf.Clamp01(a); }
        public static Color white => new Color(1, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float f) => f < 0 ? 0 : f > 1 ? 1 : f;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        object waiting;
        double resumeAt;

        internal bool Ready(double now) => waiting switch
        {
            WaitForSeconds _ => now >= resumeAt,
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            _ => true,
        };

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
                waiting = routine.Current;
                if (waiting is WaitForSeconds w) resumeAt = EngineHost.time + w.seconds;
            }
            catch (Exception e) { Debug.LogException(e); done = true; }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> handlers;
        public bool isDone { get; private set; }

        /// <summary>A handler added after the end is called at once, as the engine does.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else handlers += value; }
            remove { handlers -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            handlers?.Invoke(this);
            handlers = null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public static class Debug
    {
        /// <summary>Every line logged goes to standard error, as the engine's log file would hold it.</summary>
        static void Write(string kind, object message) => Console.Error.WriteLine(kind + message);

        public static void Log(object message) => Write("", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = ".";
        /// <summary>
        /// This stub always reports a local network. Unity reports the device's actual connection
        /// state.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool runInBackground { get; set; }
        public static void Quit() => EngineHost.quitRequested = true;
    }

    public static class SystemInfo
    {
        /// <summary>This machine's name, hashed, stands for the headset's serial number.</summary>
        public static string deviceUniqueIdentifier => Convert.ToHexString(
            System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }

    /// <summary>Keeps its keys in a file under persistentDataPath, so they survive a restart.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values = new Dictionary<string, string>();
        static string file => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        internal static void Load() => values = File.Exists(file)
            ? Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
            : new Dictionary<string, string>();

        static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(values));
        }

        public static string GetString(string key) => values.TryGetValue(key, out var v) ? v : "";
        /// <summary>
        /// Every set or delete writes the file at once. Unity writes PlayerPrefs to disk on Save or
        /// when the application quits.
        /// </summary>
        public static void SetString(string key, string value) { values[key] = value; Save(); }
        public static void DeleteKey(string key) { values.Remove(key); Save(); }
    }

    /// <summary>The keyboard; the host presses a key for the next frame.</summary>
    public static class Input
    {
        static readonly HashSet<string> pressed = new HashSet<string>();
        static readonly HashSet<string> down = new HashSet<string>();
        public static void PressKey(string key) { lock (pressed) pressed.Add(key); }
        public static bool GetKeyDown(string name) => down.Contains(name);
        internal static void Clear() { pressed.Clear(); down.Clear(); }

        internal static void EndFrame()
        {
            down.Clear();
            lock (pressed) { down.UnionWith(pressed); pressed.Clear(); }
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
    }
}
