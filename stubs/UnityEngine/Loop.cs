// Stand-in for the Unity engine: the frame loop the Host drives (messages, coroutines, Time, Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>
    /// In Unity this class derives from CustomYieldInstruction and is an IEnumerator; in this stub
    /// it is a plain class that Advance recognises by its type.
    /// </summary>
    public class WaitForSecondsRealtime
    {
        internal float waitTime;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly int startFrame;
        internal object waitingFor;
        internal float until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
            startFrame = Time.frameCount;
        }
    }

    /// <summary>The engine's frame loop, which the Host drives (stand-in only, no such class in the engine).</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Set by Application.Quit; the Host ends its run when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>One frame: Time advances, then Start (once), Update, coroutines, LateUpdate,
        /// Application.onBeforeRender and the Destroys that are due.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // In this stub realtimeSinceStartup advances only by the frame's deltaTime, whereas in
            // Unity it follows the wall clock whatever the frame length.
            Time.realtimeSinceStartup += deltaTime;

            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started || !Runs(b)) continue;
                b.started = true;
                if (SendMessage(b, "Start") is IEnumerator routine) StartCoroutine(b, routine);
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && Runs(b)) SendMessage(b, "Update");
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done || c.startFrame == Time.frameCount) continue;
                if (c.owner.destroyed || !c.owner.gameObject.IsLive) c.done = true;
                else Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && Runs(b)) SendMessage(b, "LateUpdate");
            }
            Application.BeforeRender();
            var due = pendingDestroys.Where(p => p.at <= Time.time).ToList();
            pendingDestroys.RemoveAll(p => p.at <= Time.time);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        /// <summary>Takes a root object out of every scene, making it an asset (a prefab): it gets no
        /// messages and no Find returns it; Instantiate copies it into the active scene.</summary>
        public static GameObject MakeAsset(GameObject root)
        {
            root.transform.SetParent(null, false);
            root.sceneName = null;
            Refresh(root);
            return root;
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.IsLive;

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var found = new List<MonoBehaviour>();
            foreach (GameObject go in GameObjects)
            {
                if (!go.IsLive) continue;
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour b && b.enabled && b.awoken) found.Add(b);
                }
            }
            return found;
        }

        internal static void Register(GameObject go) => GameObjects.Add(go);

        /// <summary>After a change of activity or place: wakes (Awake) what became live, stops the
        /// coroutines of what no longer is.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go.destroyed) return;
            Wake(go);
            foreach (Coroutine c in coroutines)
            {
                if (!c.done && (c.owner.destroyed || !c.owner.gameObject.IsLive)) c.done = true;
            }
        }

        private static void Wake(GameObject go)
        {
            if (!go.IsLive) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c is not MonoBehaviour b || b.awoken || b.destroyed) continue;
                b.awoken = true;
                // Only Awake is sent here; Unity sends OnEnable right after Awake to an enabled
                // behaviour on an active object, and this stub never sends OnEnable.
                SendMessage(b, "Awake");
                if (!go.IsLive) return;
            }
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        /// <summary>Calls the named message (any access, no parameters) if the object's type has one;
        /// an exception is logged, as the engine does.</summary>
        internal static object SendMessage(object target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.gameObject.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        /// <summary>Runs the coroutine until it waits: null and unknown values wait a frame, WaitForSeconds
        /// game time, WaitForSecondsRealtime real time, a Coroutine its end; an IEnumerator runs nested.</summary>
        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                switch (c.waitingFor)
                {
                    case WaitForSeconds _ when Time.time < c.until:
                    case WaitForSecondsRealtime _ when Time.realtimeSinceStartup < c.until:
                    case Coroutine other when !other.done:
                        return;
                }
                c.waitingFor = null;
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                object value = top.Current;
                if (value is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitingFor = value;
                if (value is WaitForSeconds seconds) c.until = Time.time + seconds.m_Seconds;
                else if (value is WaitForSecondsRealtime realtime) c.until = Time.realtimeSinceStartup + realtime.waitTime;
                return;
            }
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroys.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    go.transform.parent?.children.Remove(go.transform);
                    DestroyTree(go);
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy Transform component of '" + obj.name + "'. Destroy the GameObject instead.");
                    return;
                case Component c:
                    c.gameObject.components.Remove(c);
                    Farewell(c);
                    break;
                default:
                    SendMessage(obj, "OnDestroy");
                    obj.destroyed = true;
                    break;
            }
            foreach (Coroutine c in coroutines)
            {
                if (c.owner.destroyed) c.done = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) Farewell(c);
            go.destroyed = true;
            GameObjects.RemoveAll(x => ReferenceEquals(x, go));
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
        }

        private static void Farewell(Component c)
        {
            // Only OnDestroy is sent; Unity first sends OnDisable to a behaviour that is enabled
            // on an active object, and this stub never does.
            if (c is MonoBehaviour b && b.awoken) SendMessage(b, "OnDestroy");
            c.destroyed = true;
        }
    }
}
