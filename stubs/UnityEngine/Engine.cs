// Stand-in for the game engine's player loop (UnityEngine): the host calls Frame once a frame and
// the engine runs fixed steps, Start, Update, coroutines, LateUpdate and OnGUI on live behaviours,
// then destroys what was queued. Also time, input, the screen and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the engine: frames, key presses, button clicks, the drawn screen and reset.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<KeyCode> queuedKeys = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> pressedKeys = new HashSet<KeyCode>();
        static readonly List<string> queuedClicks = new List<string>();
        internal static readonly List<string> clicks = new List<string>();
        internal static List<string> drawing = new List<string>();
        internal static int frameCount;
        internal static double time, fixedTime, unscaledTime;

        /// <summary>
        /// The lines that OnGUI drew in the last frame.
        /// </summary>
        public static IReadOnlyList<string> Screen { get; private set; } = new List<string>();

        /// <summary>
        /// Destroys every object at once and sets time, input and the screen back to their start.
        /// </summary>
        public static void Reset()
        {
            foreach (var obj in objects.ToArray()) DestroyNow(obj);
            objects.Clear(); destroyQueue.Clear(); coroutines.Clear(); awoken.Clear(); started.Clear();
            queuedKeys.Clear(); pressedKeys.Clear(); queuedClicks.Clear(); clicks.Clear();
            Screen = new List<string>(); drawing = new List<string>();
            frameCount = 0; time = fixedTime = unscaledTime = 0;
            Time.timeScale = 1f;
            UnityEngine.Screen.width = 1920; UnityEngine.Screen.height = 1080;
            GUI.matrix = Matrix4x4.identity; GUI.depth = 0;
        }

        /// <summary>
        /// The key counts as pressed during the next frame only.
        /// </summary>
        public static void PressKey(KeyCode key) => queuedKeys.Add(key);

        /// <summary>
        /// GUILayout.Button with exactly this text returns true during the next frame's OnGUI.
        /// </summary>
        public static void Click(string buttonText) => queuedClicks.Add(buttonText);

        /// <summary>
        /// Runs frames of the given length (in unscaled seconds) until the given time has passed.
        /// </summary>
        public static void Run(float seconds, float frameSeconds = 0.05f)
        {
            for (double end = unscaledTime + seconds - 1e-6; unscaledTime < end;) Frame(frameSeconds);
        }

        public static void Frame(float seconds = 0.05f)
        {
            frameCount++;
            pressedKeys.Clear(); pressedKeys.UnionWith(queuedKeys); queuedKeys.Clear();
            clicks.Clear(); clicks.AddRange(queuedClicks); queuedClicks.Clear();
            unscaledTime += seconds;
            time += seconds * Time.timeScale;
            RunStarts();
            // Fixed steps have no cap here, so one long frame runs as many as fit. Unity limits
            // how far a frame catches up by Time.maximumDeltaTime.
            while (fixedTime + Time.fixedDeltaTime <= time + 1e-6)
            {
                fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
            }
            RunStarts();
            Broadcast("Update");
            ResumeCoroutines();
            Broadcast("LateUpdate");
            drawing = new List<string>();
            // OnGUI is sent once a frame here. Unity sends it once per GUI event, which means at
            // least a layout pass and a repaint pass.
            Broadcast("OnGUI");
            Screen = drawing;
            ProcessDestroyQueue();
        }

        internal static void Register(GameObject obj) => objects.Add(obj);

        internal static IEnumerable<T> FindAll<T>()
        {
            foreach (var obj in objects.ToArray())
                foreach (var component in obj.components.ToArray()) if (!component.destroyed && component is T found) yield return found;
        }

        static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            foreach (var obj in objects.ToArray())
            {
                if (obj.destroyed || !obj.activeInHierarchy) continue;
                foreach (var component in obj.components.ToArray())
                    if (component is MonoBehaviour behaviour && !behaviour.destroyed && behaviour.enabled && !obj.destroyed && obj.activeInHierarchy) yield return behaviour;
            }
        }

        static void RunStarts()
        {
            foreach (var behaviour in LiveBehaviours())
                if (awoken.Contains(behaviour) && started.Add(behaviour)) Send(behaviour, "Start");
        }

        static void Broadcast(string message)
        {
            foreach (var behaviour in LiveBehaviours()) if (awoken.Contains(behaviour)) Send(behaviour, message);
        }

        static MethodInfo FindMessage(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var method)) return method;
            for (var current = type; current != null && method == null; current = current.BaseType)
                method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = method;
        }

        /// <summary>
        /// An exception in a message is logged, as the engine does, and the loop goes on.
        /// </summary>
        static void Send(Component component, string message)
        {
            var method = FindMessage(component.GetType(), message);
            if (method == null) return;
            // Only parameterless methods are found. A method that returns IEnumerator, such as a
            // coroutine Start, is called here without its body ever running, whereas Unity starts
            // it as a coroutine.
            try { method.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Awake(Component component)
        {
            if (!awoken.Add(component)) return;
            // No OnEnable follows Awake here, while Unity sends OnEnable to an enabled behaviour
            // right after its Awake.
            Send(component, "Awake");
        }

        internal static void AwakeTree(GameObject obj)
        {
            if (!obj.activeInHierarchy) return;
            foreach (var component in obj.components.ToArray()) Awake(component);
            foreach (var child in obj.transform.children.ToArray()) AwakeTree(child.gameObject);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj && !destroyQueue.Contains(obj)) destroyQueue.Add(obj);
        }

        static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                var obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) DestroyNow(component);
                gameObject.destroyed = true;
                gameObject.transform.parent = null;
                objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                // OnDestroy comes here without an OnDisable before it. Unity first disables a
                // behaviour that is active and enabled.
                if (awoken.Remove(component)) Send(component, "OnDestroy");
                started.Remove(component);
            }
            else obj.destroyed = true;
        }

        internal static Object Instantiate(Object original)
        {
            if (original is GameObject source)
            {
                var map = new Dictionary<Object, Object>();
                var copy = CloneTree(source, null, map);
                foreach (var pair in map) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
                copy.name = source.name + "(Clone)";
                AwakeTree(copy);
                return copy;
            }
            // A component passed here is copied alone, with no game object. Unity's Instantiate of
            // a component copies its whole game object and returns the matching component.
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, new Dictionary<Object, Object>());
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.active = source.active;
            copy.transform.parent = parent;
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components)
            {
                var added = (Component)Activator.CreateInstance(component.GetType(), true);
                added.gameObject = copy;
                copy.components.Add(added);
                map[component] = added;
            }
            foreach (var child in source.transform.children) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// Copies values, strings, types, delegates and arrays; references to objects inside the
        /// copied tree point at their copies. Other references keep the new instance's own value.
        /// </summary>
        static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            // Unity copies only serialized fields, so private fields and delegates are not carried
            // over there. Unity also gives lists and serializable class fields deep copies, which
            // this does not make.
            for (var type = source.GetType(); type != typeof(Object) && type != typeof(Component) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(source);
                    if (value is Object reference) field.SetValue(target, map.TryGetValue(reference, out var mapped) ? mapped : reference);
                    else if (value is Array array) field.SetValue(target, array.Clone());
                    else if (value == null || value is string || value is Type || value is Delegate || field.FieldType.IsValueType) field.SetValue(target, value);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            Advance(coroutine);
            if (!coroutine.done) coroutines.Add(coroutine);
            return coroutine;
        }

        static void Advance(Coroutine coroutine)
        {
            coroutine.lastFrame = frameCount;
            if (!coroutine.routine.MoveNext()) { coroutine.done = true; return; }
            coroutine.waitingFor = coroutine.routine.Current;
            if (coroutine.waitingFor is WaitForSeconds wait) coroutine.resumeAt = time + wait.seconds;
        }

        static void ResumeCoroutines()
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.done) continue;
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy) { coroutine.done = true; continue; }
                bool ready = coroutine.waitingFor is WaitForSeconds ? time >= coroutine.resumeAt - 1e-6
                    : coroutine.waitingFor is Coroutine inner ? inner.done
                    : coroutine.lastFrame < frameCount;
                if (!ready) continue;
                try { Advance(coroutine); }
                catch (Exception e) { coroutine.done = true; Debug.LogError(e); }
            }
            coroutines.RemoveAll(c => c.done);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingFor;
        internal double resumeAt;
        internal int lastFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float fixedTime => (float)Engine.fixedTime;
        public static float unscaledTime => (float)Engine.unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// 0 stops fixed steps and scaled time; unscaled time always runs.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        /// <summary>
        /// The size here is a fixed setting that only the host changes. In Unity these properties
        /// are read-only and report the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Only a few keys exist, and their numbers differ from Unity's KeyCode values, so a key cast
    /// from an int is not the same key.
    /// </summary>
    public enum KeyCode { None, Tab, F8, F9 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.pressedKeys.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("Info: Unity: " + message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: Unity: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: Unity: " + message);
    }
}
