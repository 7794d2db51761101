// Stand-in for Unity: the frame loop that the player and the tests drive (not a Unity API), plus Time, Random, Application, Debug,
// RuntimeInitializeOnLoadMethod and the message dispatch Unity does for MonoBehaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnAudioFilterRead }
        static readonly Dictionary<Type, MethodInfo[]> messages = new();
        internal static readonly List<Component> components = new();
        internal static readonly List<Object> pending = new();
        internal static readonly List<Coroutine> routines = new();
        internal static int frame;
        internal static double clock;
        public static int? QuitCode { get; internal set; }

        public static void Reset()
        {
            foreach (Component c in components) { c.destroyed = true; c.gameObject.destroyed = true; }
            components.Clear(); pending.Clear(); routines.Clear();
            frame = 0; clock = 0; QuitCode = null;
            InputFeed.Reset(); PlayerPrefs.Reset(); Screen.Reset(); Resources.Reset(); Random.InitState(0);
            Application.Reset(); Camera.onPreCull = Camera.onPostRender = null;
            RenderTexture.active = null; GUI.Reset(); Event.current = null;
        }

        public static void RunInitializers(Assembly asm, RuntimeInitializeLoadType type)
        {
            Type[] types; try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == type && m.GetParameters().Length == 0)
                        Invoke(() => m.Invoke(null, null));
        }

        public static void Frame()
        {
            frame++; clock = frame * (double)FrameTime;
            InputFeed.BeginFrame();
            foreach (MonoBehaviour b in Live())
                if (!b.started && b.awake && b.isActiveAndEnabled)
                {
                    b.started = true;
                    MethodInfo m = Methods(b.GetType())[(int)Msg.Start];
                    if (m != null) Invoke(() => { if (m.Invoke(b, null) is IEnumerator e) StartCoroutine(b, e); });
                }
            foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) Message(b, Msg.Update);
            foreach (Coroutine c in routines.ToArray()) if (!c.done && c.frame != frame) Step(c);
            routines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in Live()) if (b.started && b.isActiveAndEnabled) Message(b, Msg.LateUpdate);
            foreach (Camera cam in components.OfType<Camera>().Where(c => c && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray()) cam.Render();
            foreach (AudioSource s in components.OfType<AudioSource>().ToArray()) if (s && s.isActiveAndEnabled) Invoke(() => s.Mix());
            var gui = Live().Where(b => Methods(b.GetType())[(int)Msg.OnGUI] != null).OrderByDescending(b => b.guiDepth).ToArray();
            if (gui.Length > 0)
            {
                bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                // Unity also sends Layout and mouse events, but each OnGUI here gets only the
                // frame's key events and then one Repaint.
                var events = InputFeed.KeyEvents.Select(k => new Event { type = k.down ? EventType.KeyDown : EventType.KeyUp, keyCode = k.key, alt = alt }).ToList();
                events.Add(new Event { type = EventType.Repaint });
                foreach (Event e in events)
                {
                    Event.current = e;
                    foreach (MonoBehaviour b in gui)
                        if (b && b.isActiveAndEnabled) { GUI.depth = b.guiDepth; GUI.color = Color.white; Message(b, Msg.OnGUI); b.guiDepth = GUI.depth; }
                }
                Event.current = null;
            }
            DestroyPending();
        }

        static MonoBehaviour[] Live() => components.OfType<MonoBehaviour>().Where(b => !b.destroyed).ToArray();

        static MethodInfo[] Methods(Type type)
        {
            if (messages.TryGetValue(type, out MethodInfo[] found)) return found;
            found = new MethodInfo[9];
            for (int i = 0; i < found.Length; i++)
            {
                Type[] args = i == (int)Msg.OnAudioFilterRead ? new[] { typeof(float[]), typeof(int) } : Type.EmptyTypes;
                for (Type t = type; found[i] == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found[i] = t.GetMethod(((Msg)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
            }
            return messages[type] = found;
        }

        internal static bool Has(MonoBehaviour b, Msg msg) => Methods(b.GetType())[(int)msg] != null;
        internal static void Message(MonoBehaviour b, Msg msg, params object[] args) { MethodInfo m = Methods(b.GetType())[(int)msg]; if (m != null) Invoke(() => m.Invoke(b, args.Length == 0 ? null : args)); }

        static void Invoke(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) when (e.InnerException != null) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            b.awake = true; Message(b, Msg.Awake);
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Message(b, Msg.OnEnable);
        }

        // Applies a change to activity (SetActive, SetParent) and raises Awake/OnEnable/OnDisable where activeInHierarchy flipped.
        internal static void Transition(GameObject root, Action change)
        {
            var subtree = new List<GameObject>();
            void Walk(Transform t) { subtree.Add(t.gameObject); foreach (Transform c in t.children) Walk(c); }
            Walk(root.transform);
            bool[] before = subtree.Select(g => g.activeInHierarchy).ToArray();
            change();
            for (int i = 0; i < subtree.Count; i++)
            {
                bool now = subtree[i].activeInHierarchy;
                if (now == before[i]) continue;
                foreach (MonoBehaviour b in subtree[i].components.OfType<MonoBehaviour>().ToArray())
                    if (b.destroyed) continue;
                    else if (now) { if (!b.awake) Awaken(b); else if (b.enabled) Message(b, Msg.OnEnable); }
                    else if (b.awake && b.enabled) Message(b, Msg.OnDisable);
                if (!now) foreach (Coroutine c in routines) if (c.owner.gameObject == subtree[i]) c.done = true;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine, frame = frame };
            routines.Add(c); Step(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            if (!c.owner) { c.done = true; return; }
            if (c.wait is CustomYieldInstruction y && y.keepWaiting || c.wait is Coroutine inner && !inner.done) return;
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
                c.wait = c.routine.Current;
                if (c.wait is IEnumerator e) c.wait = StartCoroutine(c.owner, e);
            }
            catch (Exception e) { c.done = true; Debug.LogException(e); }
        }

        static void DestroyPending()
        {
            while (pending.Count > 0)
            {
                Object o = pending[0]; pending.RemoveAt(0);
                if (!o) continue;
                if (o is GameObject g) DestroyObject(g);
                else if (o is Component c && c is not Transform) DestroyComponent(c);
                else if (o is not Component) o.destroyed = true;
            }
            components.RemoveAll(c => c.destroyed);
        }

        static void DestroyObject(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToArray()) if (child) DestroyObject(child.gameObject);
            foreach (Component c in g.components.ToArray()) DestroyComponent(c);
            g.transform.parentTransform?.children.Remove(g.transform);
            g.transform.destroyed = g.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed || c is Transform) return;
            if (c is MonoBehaviour b && b.awake) { if (b.enabled && b.gameObject.activeInHierarchy) Message(b, Msg.OnDisable); Message(b, Msg.OnDestroy); }
            c.destroyed = true; c.gameObject.components.Remove(c);
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
    }

    // Fixed 1/60 s frame clock; realtimeSinceStartup is on the same clock, so runs are deterministic.
    public static class Time
    {
        public static int frameCount => EngineLoop.frame;
        public static float deltaTime => EngineLoop.FrameTime;
        public static float unscaledTime => (float)EngineLoop.clock;
        public static float realtimeSinceStartup => (float)EngineLoop.clock;
    }

    public static class Random
    {
        static System.Random rng = new(0);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Fixed false in this stub; Unity returns true when running inside the editor.
        /// </summary>
        public static bool isEditor => false;
        /// <summary>
        /// In this stub Quit only records the first exit code and saves PlayerPrefs, and frames
        /// keep running until the driver checks QuitCode, whereas a Unity build closes.
        /// </summary>
        public static void Quit(int exitCode) { if (EngineLoop.QuitCode != null) return; EngineLoop.QuitCode = exitCode; PlayerPrefs.Save(); }
        internal static void Reset() { logMessageReceived = null; }
        internal static void Log(string text, string stack, LogType type)
        {
            if (type == LogType.Log) Console.Out.WriteLine(text); else Console.Error.WriteLine(type == LogType.Exception ? text + "\n" + stack : text);
            logMessageReceived?.Invoke(text, stack, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }
}
