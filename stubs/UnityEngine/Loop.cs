// Stand-in for the Unity engine: the frame loop, time and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> done;
        public bool isDone => done == null || done();
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { None, Frame, Seconds, EndOfFrame, Other }

        static readonly List<Coroutine> running = new List<Coroutine>();

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        Wait wait;
        int waitFrame;
        double waitUntil;
        Func<bool> waitOther;
        internal bool finished;

        Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var c = new Coroutine(owner, routine);
            running.Add(c);
            c.Advance();
            return c;
        }

        internal void Stop() { finished = true; running.Remove(this); }

        internal static void Clear() { foreach (var c in running) c.finished = true; running.Clear(); }

        /// <summary>
        /// Only destruction of the owner or its GameObject ends a coroutine here; Unity also stops
        /// coroutines when the owner's GameObject is deactivated.
        /// </summary>
        bool OwnerGone => owner is null || owner.destroyed || owner.gameObject is null || owner.gameObject.destroyed;

        void Advance()
        {
            if (finished) return;
            if (OwnerGone) { Stop(); return; }
            try
            {
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    object y = top.Current;
                    if (y is IEnumerator nested) { stack.Push(nested); continue; }
                    SetWait(y);
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            Stop();
        }

        void SetWait(object y)
        {
            switch (y)
            {
                case WaitForSeconds w:
                    wait = Wait.Seconds; waitUntil = Time.timeD + w.seconds; break;
                case WaitForEndOfFrame _:
                    wait = Wait.EndOfFrame; waitFrame = EngineLoop.inEndOfFrame ? Time.frameCount + 1 : Time.frameCount; break;
                case Coroutine c:
                    wait = Wait.Other; waitOther = () => c.finished; break;
                case AsyncOperation op:
                    wait = Wait.Other; waitOther = () => op.isDone; break;
                default:
                    wait = Wait.Frame; waitFrame = Time.frameCount; break;
            }
        }

        bool Due()
        {
            switch (wait)
            {
                case Wait.Frame: return Time.frameCount > waitFrame;
                case Wait.Seconds: return Time.timeD >= waitUntil - 1e-6;
                case Wait.Other: return waitOther();
                default: return false;
            }
        }

        internal static void RunUpdatePhase()
        {
            foreach (var c in running.ToArray())
                if (c.OwnerGone) c.Stop();
            foreach (var c in running.ToArray())
                if (!c.finished && c.wait != Wait.EndOfFrame && c.Due()) c.Advance();
        }

        internal static void RunEndOfFramePhase()
        {
            foreach (var c in running.ToArray())
                if (!c.finished && c.wait == Wait.EndOfFrame && Time.frameCount >= c.waitFrame) c.Advance();
        }
    }

    public static class EngineLoop
    {
        public static float FrameTime = 0.02f;

        internal static bool inEndOfFrame;
        static readonly List<Component> components = new List<Component>();
        static readonly List<KeyValuePair<double, Object>> pendingDestroys = new List<KeyValuePair<double, Object>>();

        internal static void Register(Component c) => components.Add(c);
        internal static void DestroyLater(Object o, float delay) =>
            pendingDestroys.Add(new KeyValuePair<double, Object>(Time.timeD + delay, o));

        internal static IEnumerable<Component> Live()
        {
            components.RemoveAll(c => c.destroyed);
            return components.ToArray();
        }

        public static void Reset()
        {
            Time.timeD = 0; Time.fixedTimeD = 0;
            Time.deltaTime = 0f; Time.unscaledDeltaTime = 0f; Time.frameCount = 0;
            Coroutine.Clear();
            Object.nextId = 0;
            pendingDestroys.Clear();
            components.Clear();
            UnityWebRequest.ClearPending();
            inEndOfFrame = false;
        }

        public static void Step(Action fixedUpdate, Action update, Action lateUpdate)
        {
            Time.timeD += FrameTime;
            float fdt = Time.fixedDeltaTime;
            if (fdt > 0f)
            {
                Time.deltaTime = fdt;
                Time.unscaledDeltaTime = fdt;
                while (Time.fixedTimeD + fdt <= Time.timeD + 1e-6)
                {
                    Time.fixedTimeD += fdt;
                    fixedUpdate?.Invoke();
                }
            }
            Time.deltaTime = FrameTime;
            Time.unscaledDeltaTime = FrameTime;
            Time.frameCount++;
            update?.Invoke();
            Coroutine.RunUpdatePhase();
            foreach (var c in Live())
                if (c is Animator a && a.isActiveAndEnabled) a.Update(Time.deltaTime);
            UnityWebRequest.AdvanceAll();
            foreach (var c in Live())
                if (c is AudioSource s && !s.destroyed) s.Advance(Time.deltaTime);
            lateUpdate?.Invoke();
            inEndOfFrame = true;
            try { Coroutine.RunEndOfFramePhase(); }
            finally { inEndOfFrame = false; }
            foreach (var p in pendingDestroys.ToArray())
            {
                if (p.Key > Time.timeD + 1e-6) continue;
                pendingDestroys.Remove(p);
                Object.Destroy(p.Value);
            }
        }
    }
}
