// Stand-in for the Unity engine: the player loop, time, input, logging, Resources and the
// application settings. Host is the stand-in's own door for the program that plays Unity's part:
// it runs a frame with the keys held in it, and starts a fresh scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            public double resumeAt;
            public int lastFrame;
        }

        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int frame;

        /// <summary>
        /// One frame: the network tick, Start for what has not started, FixedUpdate and the physics
        /// step on each fixed 0.02 s step that is due, Update, then the coroutines.
        /// </summary>
        public static void RunFrame(params KeyCode[] held)
        {
            frame++;
            Time.BeginFrame();
            Input.BeginFrame(held);
            Mirror.NetworkServer.Tick();
            MonoBehaviour[] waiting;
            while ((waiting = Behaviours().Where(b => !b.started).ToArray()).Length > 0)
            {
                foreach (MonoBehaviour behaviour in waiting)
                {
                    if (behaviour.started || !behaviour.gameObject.activeInHierarchy) continue;
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            while (Time.NextFixedStep())
            {
                SendAll("FixedUpdate");
                Rigidbody2D.Step();
            }
            SendAll("Update");
            foreach (Routine routine in routines.ToArray())
            {
                if (routine.owner == null || !routine.owner.gameObject.activeInHierarchy) routines.Remove(routine);
                else if (frame > routine.lastFrame && Time.now >= routine.resumeAt - 1e-6 && !Step(routine)) routines.Remove(routine);
            }
        }

        /// <summary>Forgets the scene, the assets and all engine and network state.</summary>
        public static void NewScene()
        {
            GameObject.scene.Clear();
            Resources.assets.Clear();
            routines.Clear();
            frame = 0;
            Time.now = 0;
            Time.fixedSteps = 0;
            Input.BeginFrame();
            Application.targetFrameRate = -1;
            Mirror.NetworkServer.Reset();
        }

        /// <summary>The scene's active, enabled scripts, in the order they were made.</summary>
        static MonoBehaviour[] Behaviours() =>
            GameObject.scene.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>().Where(b => b.enabled)).ToArray();

        internal static void SendAll(string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours())
                if (behaviour.started && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, message);
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken) return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }

        /// <summary>Calls the message by name whatever its access, as Unity does.</summary>
        static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                messages[(type, message)] = method;
            }
            if (method != null) Invoke(behaviour, method);
        }

        /// <summary>An exception is logged and the frame goes on, as in Unity.</summary>
        internal static void Invoke(object target, MethodInfo method, params object[] arguments)
        {
            try { method.Invoke(target, arguments); }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }

        static void LogException(Exception e) => Debug.LogError($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator body)
        {
            Routine routine = new Routine { owner = owner, body = body };
            if (Step(routine)) routines.Add(routine);
            return new Coroutine();
        }

        /// <summary>Runs a coroutine to its next yield: null waits a frame, WaitForSeconds its time.</summary>
        static bool Step(Routine routine)
        {
            routine.lastFrame = frame;
            try
            {
                if (!routine.body.MoveNext()) return false;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
            routine.resumeAt = routine.body.Current is WaitForSeconds wait ? Time.now + wait.seconds : 0;
            return true;
        }
    }

    /// <summary>Game time: a frame lasts 1/targetFrameRate s when that is above 0, else 0.02 s.</summary>
    public static class Time
    {
        internal static double now;
        internal static int fixedSteps;

        public static float time => (float)now;
        public static float deltaTime { get; private set; } = 0.02f;
        public static float fixedDeltaTime => 0.02f;

        internal static void BeginFrame()
        {
            deltaTime = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 0.02f;
            now += deltaTime;
        }

        internal static bool NextFixedStep()
        {
            if ((fixedSteps + 1) * (double)fixedDeltaTime > now + 1e-6) return false;
            fixedSteps++;
            return true;
        }
    }

    public enum KeyCode { A, B, D, E, H, N, P, S, T, W, Space }

    /// <summary>Answers from the keys the host holds in this frame.</summary>
    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>();
        static HashSet<KeyCode> before = new HashSet<KeyCode>();

        internal static void BeginFrame(params KeyCode[] keys)
        {
            before = held;
            held = new HashSet<KeyCode>(keys);
        }

        /// <summary>True on the first frame a key is held.</summary>
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);

        /// <summary>"Horizontal" from A and D, "Vertical" from S and W.</summary>
        public static float GetAxisRaw(string axisName) =>
            axisName == "Horizontal" ? Axis(KeyCode.A, KeyCode.D) : Axis(KeyCode.S, KeyCode.W);

        static float Axis(KeyCode negative, KeyCode positive) =>
            (held.Contains(positive) ? 1f : 0f) - (held.Contains(negative) ? 1f : 0f);
    }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
        public static bool runInBackground;
        public static int targetFrameRate = -1;

        /// <summary>Sends OnApplicationQuit to the scene's scripts, as closing the game does.</summary>
        public static void Quit() => Host.SendAll("OnApplicationQuit");
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.OpenGLCore;
    }

    /// <summary>One line each on standard output.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>The assets the host registered; they are not in the scene and never run.</summary>
    public static class Resources
    {
        internal static readonly List<(string path, Object asset)> assets = new List<(string, Object)>();

        /// <summary>Makes an asset; with a path, Load finds it there. Add a prefab's components after.</summary>
        public static T AddAsset<T>(T asset, string path = null) where T : Object
        {
            if (asset is GameObject prefab)
            {
                prefab.isAsset = true;
                GameObject.scene.Remove(prefab);
            }
            assets.Add((path, asset));
            return asset;
        }

        public static T Load<T>(string path) where T : Object =>
            assets.Where(a => a.path == path).Select(a => a.asset).OfType<T>().FirstOrDefault();

        public static T[] LoadAll<T>(string path) where T : Object =>
            assets.Where(a => a.path != null && a.path.StartsWith(path)).Select(a => a.asset).OfType<T>().ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RequireComponentAttribute : Attribute
    {
        public RequireComponentAttribute(Type requiredComponent) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}
