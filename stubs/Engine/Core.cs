// Stand-in for the Unity engine: objects, components and their life cycle, coroutines, scenes and
// the frame loop, with only the members that src/ calls. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        public string name;

        /// <summary>
        /// No == operator is defined here, so a destroyed object still compares unequal to null,
        /// unlike Unity, which overloads == so that destroyed objects equal null.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;

        /// <summary>Only textures are destroyed here: their pixels are dropped.</summary>
        public static void Destroy(Object obj) => ((Texture)obj).pixels = null;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Engine.FillSerialized(component);
            components.Add(component);
            Engine.components.Add(component);
            if (!Engine.building && activeInHierarchy)
                Engine.Activate(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (!Engine.building && wasActive != activeInHierarchy)
                Propagate(value);
        }

        private void Propagate(bool active)
        {
            foreach (Component component in components.ToArray())
                if (activeInHierarchy == active)
                    if (active) Engine.Activate(component); else Engine.Deactivate(component);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf && activeInHierarchy == active)
                    child.gameObject.Propagate(active);
        }
    }

    public class Component : Object
    {
        internal bool awake, hasStarted, destroyed;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get; private set; }

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// The local position, rotation and scale are kept unchanged and no OnEnable or OnDisable
        /// is sent, unlike Unity's SetParent. By default Unity keeps the world pose, and it enables
        /// or disables components when the new parent changes whether the object is active in the
        /// hierarchy.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (awake && gameObject.activeInHierarchy)
                    Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine, owner = this };
            Engine.coroutines.Add(coroutine);
            Engine.Resume(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null)
                Engine.coroutines.Remove(coroutine);
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal int frame;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float resumeTime;

        /// <summary>
        /// The wait is timed from construction here, whereas Unity times WaitForSeconds from the
        /// moment the coroutine yields it, so a cached instance works differently.
        /// </summary>
        public WaitForSeconds(float seconds) => resumeTime = Time.time + seconds;
    }

    public sealed class WaitForEndOfFrame { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public static class Resources
    {
        /// <summary>
        /// Does nothing and returns nothing here, whereas Unity frees assets that nothing
        /// references and returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    /// <summary>What the engine does between frames; the host drives it through StandIn.Host.</summary>
    internal static class Engine
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Action> endOfFrame = new List<Action>();
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static bool building;
        internal static string sceneToLoad;
        internal static int frame;

        /// <summary>The life-cycle method of each type and name, found once; null where it has none.</summary>
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component component, string method)
        {
            if (!methods.TryGetValue((component.GetType(), method), out MethodInfo info))
            {
                for (Type type = component.GetType(); type != typeof(Component) && info == null; type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[(component.GetType(), method)] = info;
            }
            if (info != null)
                Guard(() => info.Invoke(component, null));
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException ? e.InnerException : e);
            }
        }

        private static bool Live(Component c) =>
            !c.destroyed && c.gameObject.activeInHierarchy && (c as Behaviour)?.enabled != false;

        internal static void Activate(Component component)
        {
            if (!component.awake)
            {
                component.awake = true;
                Call(component, "Awake");
            }
            if (Live(component))
                Call(component, "OnEnable");
        }

        internal static void Deactivate(Component component)
        {
            if (component.awake && (component as Behaviour)?.enabled != false)
                Call(component, "OnDisable");
            coroutines.RemoveAll(c => c.owner == component);
        }

        internal static void Resume(Coroutine coroutine)
        {
            bool more = false;
            Guard(() => more = coroutine.routine.MoveNext());
            coroutine.frame = frame;
            if (!more)
                coroutines.Remove(coroutine);
        }

        internal static void FillSerialized(object obj)
        {
            for (Type type = obj.GetType(); type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    Type t = field.FieldType;
                    if (!(field.IsPublic || field.IsDefined(typeof(SerializeField))) || field.GetValue(obj) != null)
                        continue;
                    if (t == typeof(string))
                        field.SetValue(obj, "");
                    else if (t.IsArray)
                        field.SetValue(obj, Array.CreateInstance(t.GetElementType(), 0));
                    else if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false))
                    {
                        object value = Activator.CreateInstance(t);
                        FillSerialized(value);
                        field.SetValue(obj, value);
                    }
                }
            }
        }

        internal static void LoadScene(string name)
        {
            GameObject[] unloaded = GameObject.all.Where(o => !Root(o).kept).ToArray();
            Component[] dying = unloaded.SelectMany(o => o.components).ToArray();
            foreach (Component component in dying)
                if (Live(component))
                    Deactivate(component);
            foreach (Component component in dying)
            {
                if (component.awake)
                    Call(component, "OnDestroy");
                component.destroyed = true;
                components.Remove(component);
            }
            GameObject.all.RemoveAll(unloaded.Contains);

            int first = components.Count;
            building = true;
            try
            {
                scenes[name]();
            }
            finally
            {
                building = false;
            }
            foreach (Component component in components.Skip(first).ToArray())
                if (component.gameObject.activeInHierarchy && !component.destroyed)
                    Activate(component);
        }

        private static GameObject Root(GameObject obj) =>
            obj.transform.parent == null ? obj : Root(obj.transform.parent.gameObject);

        internal static void Step(float delta)
        {
            ++frame;
            Time.unscaledDeltaTime = delta;
            Time.time += delta;

            Component[] current = components.ToArray();
            foreach (Component component in current)
            {
                if (!component.hasStarted && Live(component))
                {
                    component.hasStarted = true;
                    Call(component, "Start");
                }
            }
            foreach (Component component in current)
                if (component.hasStarted && Live(component))
                    Call(component, "Update");

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                object wait = coroutine.routine.Current;
                if (coroutines.Contains(coroutine) && coroutine.frame < frame && !(wait is WaitForEndOfFrame) &&
                    !(wait is WaitForSeconds seconds && seconds.resumeTime > Time.time))
                    Resume(coroutine);
            }

            if (sceneToLoad != null)
            {
                string name = sceneToLoad;
                sceneToLoad = null;
                LoadScene(name);
            }

            foreach (Coroutine coroutine in coroutines.ToArray())
                if (coroutines.Contains(coroutine) && coroutine.routine.Current is WaitForEndOfFrame)
                    Resume(coroutine);
            Action[] callbacks = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (Action callback in callbacks)
                Guard(callback);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The scene is swapped in after this frame's coroutines.</summary>
        public static void LoadSceneAsync(string sceneName) => Engine.sceneToLoad = sceneName;
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The host's side of the engine stand-in: scenes, the frame loop and quitting.</summary>
    public static class Host
    {
        static Host()
        {
            ExceptionHandling.SetUnhandledExceptionHandler(e =>
            {
                Debug.LogException(e);
                return true;
            });
        }

        public static void RegisterScene(string name, Action build) => Engine.scenes[name] = build;

        public static void LoadScene(string name) => Engine.LoadScene(name);

        /// <summary>One frame, with delta seconds added to Time.time.</summary>
        public static void Step(float delta) => Engine.Step(delta);

        /// <summary>
        /// Runs frames paced to Application.targetFrameRate until Ctrl+C, then quits and ends the
        /// process as the player does, whatever threads are still running.
        /// </summary>
        public static void Run()
        {
            bool quit = false;
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                quit = true;
            };
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!quit)
            {
                double now = clock.Elapsed.TotalSeconds;
                Step((float)(now - last));
                last = now;
                // A targetFrameRate of zero or less paces frames at 60 a second here, whereas
                // Unity then uses the platform's default rate.
                double wait = last + 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60) -
                    clock.Elapsed.TotalSeconds;
                if (wait > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Quit();
            Environment.Exit(0);
        }

        public static void Quit()
        {
            foreach (Component component in Engine.components.ToArray())
                Engine.Call(component, "OnApplicationQuit");
            // Lets a socket's closing handshake go out before the process ends.
            Thread.Sleep(200);
        }
    }
}
