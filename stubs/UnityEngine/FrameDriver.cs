// Stand-in only (Unity has no such class): the frame driver that plays Unity's player loop over the in-memory scene.
// Each frame: FixedUpdate, a physics step, Update, coroutines, LateUpdate, a repaint OnGUI pass, then end-of-frame destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInFrameDriver
    {
        public const float FrameSeconds = 1f / 50f;

        public static void Run(float seconds)
        {
            for (int frames = Mathf.RoundToInt(seconds / FrameSeconds); frames > 0; frames--) Frame();
        }

        /// <summary>
        /// Each frame runs exactly one FixedUpdate and one physics step of FrameSeconds. Unity runs
        /// zero or several fixed steps per frame, depending on the time that has passed.
        /// </summary>
        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            Scene.Send("FixedUpdate");
            Physics.Step(FrameSeconds);
            Scene.Send("Update");
            foreach (Coroutine routine in Scene.routines.ToArray()) Scene.Resume(routine);
            Scene.Send("LateUpdate");
            // Only a Repaint pass is sent. Unity also sends OnGUI a Layout event before each
            // event.
            GUI.BeginPass(EventType.Repaint, Vector2.zero);
            Scene.Send("OnGUI");
            Scene.DestroyPending();
        }

        // One OnGUI pass with a mouse-up event at a screen point.
        public static void Click(Vector2 point)
        {
            // The click is a lone MouseUp event, with no Layout event or MouseDown before it as
            // Unity would send.
            GUI.BeginPass(EventType.MouseUp, point);
            Scene.Send("OnGUI");
        }

        // Unloads everything, DontDestroyOnLoad objects too (a fresh start of the game).
        public static void Reset()
        {
            foreach (GameObject root in Scene.objects.Where(o => o.transform.parent == null).ToArray()) Object.Destroy(root);
            Scene.DestroyPending();
            Scene.routines.Clear();
            Time.Reset();
        }
    }

    internal static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<Component> Components() => objects.Where(o => !o.destroyed).SelectMany(o => o.components).Where(c => !c.destroyed);

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type at = type; at != null && found == null; at = at.BaseType)
                found = at.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        static int Order(Component component) => component.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0;

        internal static void Call(Component component, string name)
        {
            MethodInfo method = Message(component.GetType(), name);
            if (method == null) return;
            try { method.Invoke(component, null); }
            catch (TargetInvocationException ex) { Console.WriteLine("[Exception] " + component.GetType().Name + "." + name + ": " + ex.InnerException); }
        }

        internal static void Send(string name)
        {
            foreach (Component component in Components().Where(c => c.awoken).OrderBy(Order).ToArray())
                if (component != null && component.gameObject.activeInHierarchy && (!(component is Behaviour b) || b.enabled)) Call(component, name);
        }

        internal static void Wake(Component component)
        {
            if (component.awoken || component.destroyed) return;
            component.awoken = true;
            Call(component, "Awake");
        }

        internal static void WakeTree(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (Component component in root.components.ToArray()) Wake(component);
            foreach (Transform child in root.transform.children.ToArray()) WakeTree(child.gameObject);
        }

        internal static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                Object target = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (target is GameObject gameObject) DestroyTree(gameObject);
                else if (target is Component component && !component.destroyed)
                {
                    if (component.awoken) Call(component, "OnDestroy");
                    component.destroyed = true; component.gameObject.components.Remove(component);
                }
                else target.destroyed = true;
            }
        }

        static void DestroyTree(GameObject gameObject)
        {
            if (gameObject.destroyed) return;
            foreach (Transform child in gameObject.transform.children.ToArray()) DestroyTree(child.gameObject);
            // OnDestroy runs without OnDisable first. Unity calls OnDisable on enabled behaviours
            // before OnDestroy.
            foreach (Component component in gameObject.components) if (component.awoken) Call(component, "OnDestroy");
            foreach (Component component in gameObject.components) component.destroyed = true;
            gameObject.destroyed = true;
            gameObject.transform.Attach(null);
            objects.Remove(gameObject);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            routines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        // Runs a coroutine until it yields for the next frame: null waits a frame, an AsyncOperation until done,
        // a nested IEnumerator runs inside it.
        internal static void Resume(Coroutine routine)
        {
            if (routine.owner == null) { routines.Remove(routine); return; }
            while (routine.waiting == null || routine.waiting.isDone)
            {
                routine.waiting = null;
                IEnumerator top = routine.stack.Peek();
                if (!top.MoveNext())
                {
                    routine.stack.Pop();
                    if (routine.stack.Count == 0) { routines.Remove(routine); return; }
                    continue;
                }
                // Any other yielded value, WaitForSeconds included, resumes on the next frame.
                // Unity holds a WaitForSeconds until its time has passed.
                if (top.Current is IEnumerator nested) routine.stack.Push(nested);
                else if (top.Current is AsyncOperation operation) routine.waiting = operation;
                else return;
            }
        }
    }
}
