// Stand-in for the Unity engine (UnityEngine): the engine's own loop — object lifecycle, messages, coroutines,
// destruction at the end of the frame, scene switches. The player (stubs/Player) drives it one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, int), MethodInfo> messages = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Builds a scene by name (set by the player from its scene table); false when the name is unknown.</summary>
        internal static Func<string, bool> sceneBuilder;
        internal static string pendingScene;
        internal static bool quitRequested;
        internal static int exitCode;
        internal static int frameCount;

        // ---------------- messages ----------------
        static MethodInfo Message(Type type, string name, int arguments)
        {
            if (messages.TryGetValue((type, name, arguments), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && !x.IsGenericMethod && x.GetParameters().Length == arguments);
                if (m != null) break;
            }
            messages[(type, name, arguments)] = m;
            return m;
        }
        internal static bool Has(MonoBehaviour b, string name, int arguments = 0) => Message(b.GetType(), name, arguments) != null;

        /// <summary>Calls a message if the script defines it; an exception is logged and the loop goes on.</summary>
        internal static object Send(MonoBehaviour b, string name, params object[] args)
        {
            var m = Message(b.GetType(), name, args.Length);
            if (m == null) return null;
            try { return m.Invoke(b, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            catch (Exception e) { Debug.LogException(e, b); }
            return null;
        }

        // ---------------- lifecycle ----------------
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type == typeof(Transform)) return go.transform;
            // Only the first type named by RequireComponent is added here, while Unity's
            // RequireComponent can name up to three types and adds each one that is missing.
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && go.GetComponent(req.m_Type0) == null) go.AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = go;
            go.components.Add(c);
            if (c is MonoBehaviour b)
            {
                behaviours.Add(b);
                if (go.activeInHierarchy) Awaken(b);
            }
            else if (c is Camera camera) Camera.Register(camera);
            return c;
        }

        static void Awaken(MonoBehaviour b)
        {
            if (b.awoken || b.destroyed) return;
            b.awoken = true;
            Send(b, "Awake");
            if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy && !b.enableCalled) { b.enableCalled = true; Send(b, "OnEnable"); }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour b) || b.destroyed || !b.awoken || !b.gameObject.activeInHierarchy) return;
            if (b.enabled && !b.enableCalled) { b.enableCalled = true; Send(b, "OnEnable"); }
            else if (!b.enabled && b.enableCalled) { b.enableCalled = false; Send(b, "OnDisable"); }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b.destroyed) continue;
                if (active && b.gameObject.activeInHierarchy)
                {
                    if (!b.awoken) Awaken(b);
                    else if (b.enabled && !b.enableCalled) { b.enableCalled = true; Send(b, "OnEnable"); }
                }
                else if (!active && b.enableCalled)
                {
                    b.enableCalled = false;
                    Send(b, "OnDisable");
                    StopAllCoroutines(b);
                }
            }
        }

        internal static IEnumerable<Object> Find(Type type)
        {
            if (type == typeof(GameObject)) return objects.Where(g => !g.destroyed && g.activeInHierarchy).ToArray();
            return objects.Where(g => !g.destroyed && g.activeInHierarchy)
                          .SelectMany(g => g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c)))
                          .Cast<Object>().ToArray();
        }

        // ---------------- destruction ----------------
        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform t) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.gameObject.name + "' instead.");
            else if (obj is Component c) DestroyComponent(c);
            else { obj.destroyed = true; }
        }

        static void DestroyGameObject(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) if (!child.gameObject.destroyed) DestroyGameObject(child.gameObject);
            foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
            go.transform.parent?.children.Remove(go.transform);
            go.destroyed = true; go.transform.destroyed = true;
            objects.Remove(go);
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.enableCalled) { b.enableCalled = false; Send(b, "OnDisable"); }
                if (b.awoken) Send(b, "OnDestroy");
                StopAllCoroutines(b);
                behaviours.Remove(b);
            }
            else if (c is Camera camera) Camera.Unregister(camera);
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }
        internal static void StopCoroutine(Coroutine c) => Finish(c, false);
        internal static void StopAllCoroutines(MonoBehaviour owner) { foreach (var c in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToArray()) Finish(c, false); }

        static void Finish(Coroutine c, bool resumeWaiters)
        {
            if (c.done) return;
            c.done = true;
            coroutines.Remove(c);
            if (!resumeWaiters) return;
            // A coroutine waiting on this one resumes at once, as in Unity.
            foreach (var waiter in coroutines.Where(w => ReferenceEquals(w.waitingOn, c)).ToArray()) Step(waiter);
        }

        static void Step(Coroutine c)
        {
            if (c.done) return;
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e, c.owner); Finish(c, true); return; }
            if (!more) { Finish(c, true); return; }
            var current = c.routine.Current;
            c.yieldFrame = frameCount;
            switch (current)
            {
                case WaitForSeconds w: c.waitingOn = Time.time + w.seconds; break;
                case Coroutine inner: c.waitingOn = inner; if (inner.done) Step(c); break;
                case IEnumerator nested:
                    var child = new Coroutine { owner = c.owner, routine = nested };
                    coroutines.Add(child);
                    c.waitingOn = child;
                    Step(child);
                    break;
                default: c.waitingOn = current; break;
            }
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            var w = c.waitingOn;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (w)
            {
                case null: return frameCount > c.yieldFrame;
                case float until: return frameCount > c.yieldFrame && Time.time >= until;
                case Coroutine inner: return inner.done;
                case AsyncOperation op: return op.isDone;
                default: return frameCount > c.yieldFrame;
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner == null || c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { Finish(c, false); continue; }
                if (Ready(c, endOfFrame)) Step(c);
            }
        }

        // ---------------- the frame ----------------
        static MonoBehaviour[] Live() => behaviours.Where(b => !b.destroyed && b.awoken).ToArray();

        /// <summary>One frame, in Unity's order: Start, Update, coroutines, LateUpdate, cameras, OnGUI, end of frame, destruction.</summary>
        internal static void RunFrame()
        {
            // This frame sends no FixedUpdate, unlike Unity, which calls FixedUpdate on its fixed
            // timestep before Update.
            frameCount++;
            Time.BeginFrame();
            foreach (var b in Live()) if (!b.started && !b.destroyed && b.isActiveAndEnabled) StartBehaviour(b);
            foreach (var b in Live()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, "Update");
            ResumeCoroutines(false);
            foreach (var b in Live()) if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Camera.RenderAll();
            GuiPass(Live().Where(b => Has(b, "OnGUI")).ToArray());
            ResumeCoroutines(true);
            DestroyPending();
            if (pendingScene != null) { var scene = pendingScene; pendingScene = null; SwitchScene(scene); }
        }

        /// <summary>One OnGUI call per script and frame, with the frame's input as its event.</summary>
        static void GuiPass(MonoBehaviour[] scripts)
        {
            Imgui.BeginFrame();
            // Each script gets a single OnGUI call per frame with one event. Unity calls OnGUI
            // several times a frame: at least a Layout and a Repaint pass, plus one call for each
            // input event. So no Layout event ever reaches a script here.
            var e = new Event
            {
                mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y),
                shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
            };
            int pressed = Array.IndexOf(Input.mousePressed, true), released = Array.IndexOf(Input.mouseReleased, true), held = Array.IndexOf(Input.mouseHeld, true);
            // If mouse buttons change in the same frame, only one event is made: a press beats a
            // release, which beats a drag, and only the lowest-numbered button is reported. Unity
            // sends a separate event for each button change. A key press becomes a single KeyDown
            // with no key code set here, while Unity sends one KeyDown per key, carrying its
            // keyCode.
            if (pressed >= 0) { e.type = EventType.MouseDown; e.button = pressed; }
            else if (released >= 0) { e.type = EventType.MouseUp; e.button = released; }
            else if (held >= 0) { e.type = EventType.MouseDrag; e.button = held; }
            else if (Input.pressed.Count > 0) e.type = EventType.KeyDown;
            else e.type = EventType.Repaint;
            foreach (var b in scripts)
            {
                if (b.destroyed || !b.isActiveAndEnabled) continue;
                Event.current = e;
                Imgui.BeginPass(b.GetType().Name);
                Send(b, "OnGUI");
            }
            Event.current = null;
            Imgui.EndFrame();
        }

        static void StartBehaviour(MonoBehaviour b)
        {
            b.started = true;
            var result = Send(b, "Start");
            if (result is IEnumerator routine && !b.destroyed && b.gameObject.activeInHierarchy) StartCoroutine(b, routine);
        }

        internal static void DestroyPending()
        {
            var due = pendingDestroy.Where(p => p.Value <= Time.time).ToArray();
            foreach (var p in due) { pendingDestroy.Remove(p); if (!p.Key.destroyed) DestroyNow(p.Key); }
        }

        /// <summary>Ends a previous run in the same process: every object is destroyed and the quit request cleared.</summary>
        internal static void Reset()
        {
            foreach (var go in objects.Where(g => g.transform.parent == null).ToArray()) if (!go.destroyed) DestroyNow(go);
            pendingDestroy.Clear(); pendingScene = null; quitRequested = false; exitCode = 0;
        }

        /// <summary>Destroys everything not kept with DontDestroyOnLoad and builds the named scene. The first scene of a
        /// run destroys nothing: objects made before it (BeforeSceneLoad) belong to it, as in Unity.</summary>
        internal static void SwitchScene(string name, bool first = false)
        {
            if (!first) foreach (var go in objects.Where(g => g.transform.parent == null && !g.keepOnLoad).ToArray()) if (!go.destroyed) DestroyNow(go);
            var previous = SceneManagement.SceneManager.active;
            SceneManagement.SceneManager.active = new SceneManagement.Scene(name);
            Time.LevelLoaded();
            if (sceneBuilder == null || !sceneBuilder(name)) Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            SceneManagement.SceneManager.RaiseActiveSceneChanged(previous, SceneManagement.SceneManager.active);
        }
    }
}
