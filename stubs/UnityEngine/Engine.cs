// Stand-in for the engine's player loop (UnityEngine): the frame loop, behaviour messages, Time, Input, Screen and Cursor.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host drives frames through this class. One frame: input for the frame, FixedUpdate and the physics
    /// step, Update, LateUpdate, OnGUI, then the delayed destroys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<(Object target, float time)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo?> messages = new Dictionary<(Type, string), MethodInfo?>();

        /// <summary>Destroys every object at once and starts a new, empty world at time zero.</summary>
        public static void Reset()
        {
            foreach (GameObject root in roots.ToArray())
            {
                DestroyNow(root);
            }
            roots.Clear();
            pendingDestroys.Clear();
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            Send("Start", component => !component.started, component => component.started = true);
            // FixedUpdate runs exactly once per frame here, stepped by the frame's own delta.
            // Unity runs it zero or more times per frame at a fixed step.
            Send("FixedUpdate");
            Physics.Step(deltaTime);
            Send("Start", component => !component.started, component => component.started = true);
            Send("Update");
            Send("LateUpdate");
            GUI.BeginFrame();
            Send("OnGUI");
            GUI.EndFrame();
            ProcessDestroys();
            Input.EndFrame();
        }

        /// <summary>Every live game object whose hierarchy is active.</summary>
        public static List<GameObject> ActiveObjects()
        {
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject root in roots.ToArray())
            {
                CollectActive(root.transform, found);
            }
            return found;
        }

        private static void CollectActive(Transform transform, List<GameObject> found)
        {
            if (!transform.gameObject.activeSelf || transform.destroyed)
            {
                return;
            }
            found.Add(transform.gameObject);
            foreach (Transform child in transform.children)
            {
                CollectActive(child, found);
            }
        }

        public static List<T> FindAll<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in ActiveObjects())
            {
                foreach (Component component in gameObject.components)
                {
                    if (component is T match && !component.destroyed)
                    {
                        found.Add(match);
                    }
                }
            }
            return found;
        }

        private static void Send(string message, Predicate<MonoBehaviour>? when = null, Action<MonoBehaviour>? before = null)
        {
            foreach (MonoBehaviour behaviour in FindAll<MonoBehaviour>())
            {
                if (behaviour.destroyed || !behaviour.enabled || !behaviour.awoken || (when != null && !when(behaviour)))
                {
                    continue;
                }
                before?.Invoke(behaviour);
                Invoke(behaviour, message);
            }
        }

        /// <summary>Messages are found by name, private ones included; an exception is printed and the loop goes on.</summary>
        private static void Invoke(Component component, string message)
        {
            Type type = component.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo? method))
            {
                for (Type? current = type; current != null && method == null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException exception)
            {
                System.Console.WriteLine("exception in " + type.Name + "." + message + ": " + exception.InnerException);
            }
        }

        /// <summary>Runs Awake on every component not yet awoken in the object's active hierarchy.</summary>
        internal static void Awaken(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy || gameObject.destroyed)
            {
                return;
            }
            foreach (Component component in gameObject.components.ToArray())
            {
                if (!component.awoken && !component.destroyed)
                {
                    component.awoken = true;
                    if (component is MonoBehaviour)
                    {
                        // Only Awake is sent here. Unity follows Awake with OnEnable, and no
                        // OnEnable or OnDisable is ever sent in this stub.
                        Invoke(component, "Awake");
                    }
                }
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                Awaken(child.gameObject);
            }
        }

        internal static void QueueDestroy(Object target, float delay)
        {
            if (target is not null && !target.destroyed)
            {
                pendingDestroys.Add((target, Time.time + delay));
            }
        }

        /// <summary>Carries out every destroy that is due, including those that OnDestroy asks for.</summary>
        public static void ProcessDestroys()
        {
            while (true)
            {
                int index = pendingDestroys.FindIndex(pending => pending.time <= Time.time);
                if (index < 0)
                {
                    return;
                }
                Object target = pendingDestroys[index].target;
                pendingDestroys.RemoveAt(index);
                DestroyNow(target);
            }
        }

        private static void DestroyNow(Object target)
        {
            if (target.destroyed)
            {
                return;
            }
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToArray())
                {
                    DestroyNow(component);
                }
                gameObject.destroyed = true;
                gameObject.transform.SetParent(null, false);
                roots.Remove(gameObject);
                return;
            }
            if (target is Component component2)
            {
                if (component2 is Transform)
                {
                    component2.destroyed = true;
                    return;
                }
                if (component2.awoken && component2 is MonoBehaviour)
                {
                    // OnDestroy is not preceded by OnDisable here, unlike Unity.
                    Invoke(component2, "OnDestroy");
                }
                component2.gameObject.components.Remove(component2);
            }
            target.destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; private set; } = 1f / 60f;

        internal static void Reset()
        {
            time = unscaledTime = 0f;
            deltaTime = unscaledDeltaTime = 0f;
        }

        internal static void Advance(float delta)
        {
            // Here fixedDeltaTime is overwritten with each frame's delta, and it starts at 1/60
            // before the first frame. In Unity it stays at its set value, 0.02 by default. There
            // is no time scale here, so the scaled and unscaled values always match.
            deltaTime = unscaledDeltaTime = fixedDeltaTime = delta;
            time += delta;
            unscaledTime += delta;
        }
    }

    /// <summary>The host feeds the keys and mouse motion; each takes effect at the start of the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> wanted = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressedOnce = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static float pendingMouseX, pendingMouseY, mouseX, mouseY;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>
        /// Any axis other than the two mouse axes reads 0 here, "Horizontal" and "Vertical"
        /// included. Unity throws ArgumentException for an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axisName) => axisName == "Mouse X" ? mouseX : axisName == "Mouse Y" ? mouseY : 0f;

        public static void Hold(KeyCode key) => wanted.Add(key);
        public static void Release(KeyCode key) => wanted.Remove(key);
        public static void Press(KeyCode key) => pressedOnce.Add(key);
        public static void MoveMouse(float deltaX, float deltaY)
        {
            pendingMouseX += deltaX;
            pendingMouseY += deltaY;
        }

        internal static void Reset()
        {
            wanted.Clear();
            pressedOnce.Clear();
            held.Clear();
            down.Clear();
            pendingMouseX = pendingMouseY = mouseX = mouseY = 0f;
        }

        internal static void BeginFrame()
        {
            down.Clear();
            foreach (KeyCode key in wanted)
            {
                if (!held.Contains(key))
                {
                    down.Add(key);
                }
            }
            down.UnionWith(pressedOnce);
            held.Clear();
            held.UnionWith(wanted);
            held.UnionWith(pressedOnce);
            mouseX = pendingMouseX;
            mouseY = pendingMouseY;
            pendingMouseX = pendingMouseY = 0f;
        }

        internal static void EndFrame()
        {
            pressedOnce.Clear();
            down.Clear();
            held.Clear();
            held.UnionWith(wanted);
            mouseX = mouseY = 0f;
        }
    }

    /// <summary>
    /// This holds only a few keys, numbered in order from zero. Unity's KeyCode has many more
    /// members with other numeric values, so int casts and Mouse0 + button arithmetic give other
    /// keys there.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, CapsLock,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Screen
    {
        /// <summary>
        /// Screen.width and Screen.height can be set here and start at fixed values. In Unity they
        /// are read-only and report the actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
