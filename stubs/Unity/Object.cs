// Stand-in for Unity's object model and player loop (UnityEngine): objects, components, coroutines and
// frames, run by the host through UnityHost. A plain host for the plugin, not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Lets the host build objects and components and run frames. UnityHost.Frame advances the
    /// clocks, calls Update, resumes due coroutines, carries out due delayed destroys, then clears
    /// and redraws OnGUI, each for components whose object has a valid scene.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool destroyed;
        string _name;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>
        /// Destroys at once here, unlike Unity, which finishes the destruction only after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.DestroyNow(); }
        // The delayed destroy is done by the frame that reaches it.
        public static void Destroy(Object obj, float t) { UnityHost.later.Add((Time.time + t, obj)); }
        internal virtual void DestroyNow() { destroyed = true; }

        // Unity's null rule: a destroyed object compares equal to null.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool _prefab;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            live.Add(this);
            transform = AddComponent<Transform>();
        }

        // Host side: a prefab asset, which has no valid scene and gets no frames.
        public static GameObject Prefab(string name) => new GameObject(name) { _prefab = true };

        public Transform transform { get; }
        public Scene scene => new Scene(!_prefab && !destroyed);

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, since objects here have no active state, so every child is
        /// searched. Unity skips inactive children unless the flag is true.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            live.Remove(this);
            transform.SetParent(null, true);
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.components.Remove(this);
            if (this is MonoBehaviour b) b.Call("OnDestroy");
        }
    }

    public class Transform : Component
    {
        Vector3 _local;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        // A child keeps its offset from its parent, so it moves with it (rotation is not inherited).
        public Vector3 position
        {
            get => parent == null ? _local : parent.position + _local;
            set => _local = parent == null ? value : value - parent.position;
        }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            c.Step();
            return c;
        }

        // Unity calls the message methods by name, private ones included; an exception is logged
        // and the frame goes on.
        internal void Call(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        /// <summary>
        /// The wait is timed from construction here, while Unity times it from each yield, so a
        /// reused instance whose time has passed no longer waits in this stub.
        /// </summary>
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        readonly MonoBehaviour _owner;
        readonly IEnumerator _routine;
        int _frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }

        // Waits at least until the next frame, then on null, WaitForSeconds or an AsyncOperation.
        internal bool Ready => _frame < UnityHost.frameCount && _routine.Current switch
        {
            WaitForSeconds w => Time.time >= w.until,
            AsyncOperation op => op.isDone,
            _ => true
        };

        internal void Step()
        {
            running.Remove(this);
            if (_owner == null) return;
            bool more;
            try { more = _routine.MoveNext(); }
            catch (Exception e) { Debug.LogError(e); more = false; }
            _frame = UnityHost.frameCount;
            if (more) running.Add(this);
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only components of constructed objects, prefabs included, are found. Unlike Unity, this
        /// never returns GameObjects or other assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.live.ToList().SelectMany(g => g.components).OfType<T>().ToArray();
    }

    // Host side: what the Unity player does each frame, and on quitting.
    public static class UnityHost
    {
        internal static int frameCount;
        internal static readonly List<(float at, Object obj)> later = new List<(float, Object)>();

        static List<MonoBehaviour> Behaviours() =>
            Resources.FindObjectsOfTypeAll<MonoBehaviour>().Where(b => b.gameObject.scene.IsValid()).ToList();

        public static void Frame(float dt)
        {
            frameCount++;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            foreach (MonoBehaviour b in Behaviours()) if (b != null) b.Call("Update");
            foreach (Coroutine c in Coroutine.running.ToList()) if (c.Ready) c.Step();
            foreach (var due in later.Where(d => d.at <= Time.time).ToList())
            {
                later.Remove(due);
                Object.Destroy(due.obj);
            }
            GUI.drawn.Clear();
            foreach (MonoBehaviour b in Behaviours()) if (b != null) b.Call("OnGUI");
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Behaviours()) b.Call("OnApplicationQuit");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool _valid;
        internal Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }
}
