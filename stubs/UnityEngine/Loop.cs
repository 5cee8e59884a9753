// Stand-in for the Unity engine's player loop, Time, coroutines and Invoke: the frame loop a host program drives.
//
// HOST HOOK: UnityEngine.PlayerLoop.Step(float deltaTime) runs one frame of the stand-in engine:
//   game clock (Time.time) advances by deltaTime → pending Start() → FixedUpdate steps (Time.fixedDeltaTime,
//   resuming WaitForFixedUpdate coroutines) → Update → coroutines (null, WaitForSeconds against Time.time,
//   WaitForSecondsRealtime, nested IEnumerator/Coroutine) and Invoke/InvokeRepeating → LateUpdate →
//   WaitForEndOfFrame coroutines → Object.Destroy calls that are due.
// Call it repeatedly from the host (e.g. `while (running) PlayerLoop.Step(1f / 60f);`); PlayerLoop.Busy tells whether a
// coroutine still runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        /// <summary>Runs one frame of the stand-in engine with the given game-time step in seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            Lifecycle.RunStarts();
            int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / Time.fixedDeltaTime));
            while (Time.fixedDeltaTime > 0f && Time.m_fixedTime + Time.fixedDeltaTime <= Time.m_time)
            {
                if (steps++ >= maxSteps) { Time.m_fixedTime = Time.m_time; break; }
                Time.m_fixedTime += Time.fixedDeltaTime;
                Time.m_inFixedStep = true;
                try
                {
                    Lifecycle.SendAll("FixedUpdate");
                    Coroutines.Resume(Coroutines.Phase.Fixed);
                }
                finally { Time.m_inFixedStep = false; }
            }
            Lifecycle.RunStarts();
            Lifecycle.SendAll("Update");
            Coroutines.Resume(Coroutines.Phase.Update);
            Invokes.Run();
            Lifecycle.SendAll("LateUpdate");
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            Object.FlushDestroyed();
        }

        /// <summary>True while a coroutine is still running (the host ends when nothing runs any more).</summary>
        public static bool Busy => Coroutines.Any;
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        internal static float m_time, m_deltaTime, m_fixedTime;
        internal static bool m_inFixedStep;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            m_deltaTime = dt;
            m_time += m_deltaTime;
        }

        public static float time => m_inFixedStep ? m_fixedTime : m_time;
        public static float deltaTime => m_inFixedStep ? fixedDeltaTime : m_deltaTime;
                public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static float maximumDeltaTime = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    /// <summary>Sends the engine's messages to MonoBehaviours (found by reflection, any visibility, like the engine).</summary>
    internal static class Lifecycle
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            s_methods[(type, name)] = m;
            return m;
        }

        internal static object Send(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(m.IsStatic ? null : target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static bool Runs(MonoBehaviour mb) => !mb.m_destroyed && mb.m_enabled && mb.m_gameObject != null && mb.m_gameObject.activeInHierarchy;

        /// <summary>How many behaviours left the list so far; with its length it tells whether the list changed (new ones are
        /// only appended).</summary>
        private static long s_removed;

        /// <summary>Per message, the behaviours whose type has that method, in list order, and the list state they were
        /// taken from; a frame whose list did not change sends without walking every behaviour.</summary>
        private static readonly Dictionary<string, (long Removed, int Count, List<MonoBehaviour> Listeners)> s_listeners = new();

        internal static void SendAll(string message)
        {
            s_removed += Behaviours.RemoveAll(b => b.m_destroyed);
            if (!s_listeners.TryGetValue(message, out var entry) || entry.Removed != s_removed || entry.Count != Behaviours.Count)
            {
                var listeners = new List<MonoBehaviour>();
                foreach (var mb in Behaviours)
                    if (Find(mb.GetType(), message) != null) listeners.Add(mb);
                s_listeners[message] = entry = (s_removed, Behaviours.Count, listeners);
            }
            foreach (var mb in entry.Listeners.ToArray())
                if (mb.m_started && Runs(mb))
                    Send(mb, message);
        }

        internal static void RunStarts()
        {
            foreach (var mb in Behaviours.ToArray())
                if (!mb.m_started && mb.m_awoken && Runs(mb))
                {
                    mb.m_started = true;
                    if (Send(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.m_awoken || mb.m_destroyed) return;
            mb.m_awoken = true;
            Send(mb, "Awake");
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb.m_onEnableSent || mb.m_destroyed || !mb.m_awoken) return;
            mb.m_onEnableSent = true;
            Send(mb, "OnEnable");
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.m_onEnableSent) return;
            mb.m_onEnableSent = false;
            Send(mb, "OnDisable");
        }

        /// <summary>A component was added to a live game object: Awake (and OnEnable) at once when it is active.</summary>
        internal static void Added(Component c)
        {
            if (c is MonoBehaviour mb && c.m_gameObject.activeInHierarchy)
            {
                Awake(mb);
                if (mb.m_enabled && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy) Enable(mb);
            }
        }

        /// <summary>The active state in the hierarchy may have changed for <paramref name="go"/> and its children.</summary>
        internal static void ActivationChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was != now) Walk(go, now, true);
        }

        private static void Walk(GameObject go, bool now, bool isRoot)
        {
            if (!isRoot && !go.m_activeSelf) return;
            foreach (var c in go.m_components.ToArray())
            {
                if (c is not MonoBehaviour mb || mb.m_destroyed) continue;
                if (now)
                {
                    if (!go.activeInHierarchy) return;  // a message deactivated it again
                    Awake(mb);
                    if (mb.m_enabled) Enable(mb);
                }
                else
                {
                    Disable(mb);
                    Coroutines.StopAll(mb);
                }
            }
            foreach (var child in go.m_transform.m_children.ToArray())
                Walk(child.m_gameObject, now, false);
        }

        internal static void Destroying(Component c, bool wasActive)
        {
            if (c is not MonoBehaviour mb) return;
            if (mb.m_awoken)
            {
                if (wasActive) Disable(mb);
                Send(mb, "OnDestroy");
            }
            Coroutines.StopAll(mb);
            Invokes.Cancel(mb, null);
        }

        internal static IEnumerable<Component> InChildren(GameObject go, Type type, bool includeInactive)
        {
            go.ThrowIfDestroyed();
            var result = new List<Component>();
            Collect(go, type, includeInactive, result);
            return result;
        }

        private static void Collect(GameObject go, Type type, bool includeInactive, List<Component> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) result.Add(c);
            foreach (var child in go.m_transform.m_children)
                Collect(child.m_gameObject, type, includeInactive, result);
        }

        internal static IEnumerable<Component> InParents(GameObject go, Type type, bool includeInactive)
        {
            go.ThrowIfDestroyed();
            var result = new List<Component>();
            for (var t = go.m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (var c in t.m_gameObject.m_components)
                    if (!c.m_destroyed && type.IsInstanceOfType(c)) result.Add(c);
            }
            return result;
        }
    }

    // ---------------------------------------------------------------- coroutines

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal object m_wait;            // the yielded instruction being waited for
        internal double m_resumeAt;        // for timed waits
        internal int m_yieldFrame, m_yieldFixedTime;
        internal bool m_done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    internal static class Coroutines
    {
        internal enum Phase { Fixed, Update, EndOfFrame }
        private static readonly List<Coroutine> s_running = new();
        private static int s_fixedSteps;

        internal static bool Any => s_running.Exists(c => !c.m_done);

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_destroyed || !owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"StartCoroutine: the game object '{owner.name}' is inactive (or destroyed), so the coroutine does not start.");
                return null;
            }
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            co.m_stack.Push(routine);
            s_running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.m_owner == owner) co.m_done = true;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_running)
                if (co.m_owner == owner && co.m_routine == routine) co.m_done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in s_running)
                if (co.m_owner == owner) co.m_done = true;
        }

        /// <summary>Runs the coroutine until its next yield.</summary>
        private static void Advance(Coroutine co)
        {
            co.m_wait = null;
            while (!co.m_done)
            {
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_done = true;
                    return;
                }
                if (co.m_done) return; // stopped from inside
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) co.m_done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                if (y is Coroutine other && other.m_done) continue;
                co.m_wait = y ?? co;   // null: the next frame (marked by the coroutine itself)
                co.m_yieldFrame = Time.frameCount;
                co.m_yieldFixedTime = s_fixedSteps;
                if (y is WaitForSeconds w) co.m_resumeAt = Time.time + w.m_Seconds;
                else if (y is WaitForSecondsRealtime r) co.m_resumeAt = Time.realtimeSinceStartup + r.waitTime;
                return;
            }
        }

        internal static void Resume(Phase phase)
        {
            if (phase == Phase.Fixed) s_fixedSteps++;
            s_running.RemoveAll(c => c.m_done);
            foreach (var co in s_running.ToArray())
            {
                if (co.m_done) continue;
                if (co.m_owner.m_destroyed) { co.m_done = true; continue; }
                if (Due(co, phase)) Advance(co);
            }
        }

        private static bool Due(Coroutine co, Phase phase)
        {
            switch (co.m_wait)
            {
                case WaitForFixedUpdate:
                    return phase == Phase.Fixed && s_fixedSteps > co.m_yieldFixedTime;
                case WaitForEndOfFrame:
                    return phase == Phase.EndOfFrame;
                case Coroutine other when other != co:
                    return other.m_done;
            }
            if (phase != Phase.Update || Time.frameCount <= co.m_yieldFrame) return false;
            return co.m_wait switch
            {
                WaitForSeconds => Time.time >= co.m_resumeAt,
                WaitForSecondsRealtime => Time.realtimeSinceStartup >= co.m_resumeAt,
                _ => true,
            };
        }
    }

    internal static class Invokes
    {
        private sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public float At, Rate;
            public bool Cancelled;
        }

        private static readonly List<Entry> s_entries = new();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeatRate)
            => s_entries.Add(new Entry { Owner = owner, Method = method, At = Time.time + time, Rate = repeatRate });

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (var e in s_entries)
                if (e.Owner == (object)owner && (method == null || e.Method == method)) e.Cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => s_entries.Any(e => !e.Cancelled && e.Owner == (object)owner && (method == null || e.Method == method));

        internal static void Run()
        {
            s_entries.RemoveAll(e => e.Cancelled || e.Owner.m_destroyed);
            foreach (var e in s_entries.ToArray())
            {
                if (e.Cancelled || e.Owner.m_destroyed || Time.time < e.At) continue;
                if (e.Rate > 0f) e.At += e.Rate;
                else e.Cancelled = true;
                var m = Lifecycle.Find(e.Owner.GetType(), e.Method);
                if (m == null)
                {
                    Debug.LogError($"Invoke: {e.Owner.GetType().Name} has no method {e.Method}.");
                    e.Cancelled = true;
                    continue;
                }
                Lifecycle.Send(e.Owner, e.Method);
            }
        }
    }
}
