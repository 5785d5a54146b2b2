// Stand-in for Unity's player loop: Awake when a component wakes, Start before its first Update,
// FixedUpdate, Update, coroutines, LateUpdate, then delayed Destroy, with Time advanced by a fixed step.
// EngineLoop is the stand-in's own entry for the host (the example and the tests); Unity has no such class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// deltaTime is reset to the fixed step on every frame, so it is always 0.02 here; in Unity
        /// it is the measured length of the previous frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = EngineLoop.Step;
        public static float fixedDeltaTime { get; set; } = EngineLoop.Step;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }


    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private float m_resumeAt;
        private Coroutine m_waitFor;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal bool Ready => !m_done && Time.time >= m_resumeAt && (m_waitFor == null || m_waitFor.m_done);

        /// <summary>Runs the routine up to its next yield.</summary>
        internal void Step()
        {
            m_waitFor = null;
            while (m_stack.Count > 0 && !m_done)
            {
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Finish();
                    return;
                }
                if (!more) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case WaitForSeconds w: m_resumeAt = Time.time + w.m_Seconds; return;
                    case Coroutine c: m_waitFor = c; return;
                    default: m_resumeAt = Time.time + EngineLoop.Step / 2f; return;
                }
            }
            Finish();
        }

        private void Finish()
        {
            m_done = true;
            m_owner.m_coroutines.Remove(this);
        }
    }

    public static class EngineLoop
    {
        /// <summary>Seconds per frame; every frame runs one fixed step.</summary>
        public const float Step = 0.02f;

        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised for each object that is destroyed (for hosts that print what happens).</summary>
        public static event Action<GameObject> Destroyed;
        /// <summary>Raised when a game object's components wake for the first time.</summary>
        public static event Action<GameObject> Spawned;

        private static readonly HashSet<Transform> s_assetRoots = new HashSet<Transform>();

        /// <summary>Makes the hierarchy under the root stand for loaded assets, as the game's prefabs are.</summary>
        public static void MarkAssets(GameObject root) => s_assetRoots.Add(root.transform);

        internal static bool IsAsset(Object obj)
        {
            Transform t = (obj as GameObject ?? (obj as Component)?.gameObject)?.transform;
            while (t != null && t.parent != null) t = t.parent;
            return t != null && s_assetRoots.Contains(t);
        }

        internal static IEnumerable<Object> AllObjects()
        {
            foreach (var go in s_objects.ToList())
            {
                if (go.m_destroyed) continue;
                yield return go;
                foreach (var c in go.m_components.ToList()) yield return c;
            }
        }

        internal static void Register(GameObject go)
        {
            if (go.m_registered) return;
            go.m_registered = true;
            s_objects.Add(go);
        }

        internal static void RegisterHierarchy(GameObject go)
        {
            Register(go);
            foreach (var child in go.transform.m_children) RegisterHierarchy(child.gameObject);
        }

        internal static void Unregister(GameObject go)
        {
            s_objects.Remove(go);
            s_behaviours.RemoveAll(b => b.gameObject == null || ReferenceEquals(b.m_gameObject, go));
            Destroyed?.Invoke(go);
        }

        internal static void ScheduleDestroy(Object obj, float at) => s_destroyQueue.Add((obj, at));

        /// <summary>Wakes every component of an active hierarchy: all Awake calls of one object come after all of its components exist.</summary>
        internal static void WakeHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToList()) Wake(c);
            foreach (var child in go.transform.m_children.ToList()) WakeHierarchy(child.gameObject);
        }

        private static void ReportSpawn(GameObject go)
        {
            if (go.m_spawnReported) return;
            go.m_spawnReported = true;
            Spawned?.Invoke(go);
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b) || b.m_destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                s_behaviours.Add(b);
                SendMessage(b, "Awake");
                ReportSpawn(b.gameObject);
            }
            if (b.enabled) SendMessage(b, "OnEnable");
        }

        internal static void SendMessage(MonoBehaviour b, string message)
        {
            var m = Find(b.GetType(), message);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static MethodInfo Find(Type t, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((t, name), out var m)) return m;
                for (var cur = t; cur != null && cur != typeof(MonoBehaviour) && m == null; cur = cur.BaseType)
                    m = cur.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_messages[(t, name)] = m;
            }
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        /// <summary>Runs one frame: Start, FixedUpdate, Update, coroutines, LateUpdate, due Destroy calls.</summary>
        public static void Frame()
        {
            Time.deltaTime = Step;
            Time.time += Step;
            Time.frameCount++;
            var list = s_behaviours.ToList();
            foreach (var b in list)
                if (!b.m_started && Runs(b)) { b.m_started = true; SendMessage(b, "Start"); }
            // Exactly one FixedUpdate pass runs per frame, and setting fixedDeltaTime changes no
            // timing in this stub; Unity's player loop runs as many fixed steps per frame as
            // elapsed time calls for, which can be zero or several.
            foreach (var b in list) if (Runs(b)) SendMessage(b, "FixedUpdate");
            foreach (var b in list) if (Runs(b)) SendMessage(b, "Update");
            foreach (var b in list)
            {
                if (b.m_destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy) continue;
                foreach (var co in b.m_coroutines.ToList())
                    if (co.Ready) co.Step();
            }
            foreach (var b in list) if (Runs(b)) SendMessage(b, "LateUpdate");
            var due = s_destroyQueue.Where(d => d.at <= Time.time + Step / 2f).ToList();
            s_destroyQueue.RemoveAll(d => d.at <= Time.time + Step / 2f);
            foreach (var d in due) Object.DestroyNow(d.obj);
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Step));
            for (int i = 0; i < frames; i++) Frame();
        }
    }

    public static class Debug
    {
        /// <summary>Receives every line the engine logs; the host may replace it.</summary>
        public static Action<string> Sink = Console.WriteLine;
        /// <summary>
        /// A null message reaches the sink as null, and Console.WriteLine then prints an empty
        /// line, whereas Unity's Debug.Log prints "Null".
        /// </summary>
        public static void Log(object message) => Sink?.Invoke(message?.ToString());
        /// <summary>
        /// Warnings and errors are marked only by a text prefix on the one shared sink; Unity keeps
        /// the log type apart from the message text.
        /// </summary>
        public static void LogWarning(object message) => Sink?.Invoke("[Warning] " + message);
        public static void LogError(object message) => Sink?.Invoke("[Error] " + message);
        public static void LogException(Exception ex) => Sink?.Invoke("[Exception] " + ex);
    }
}
