// Coroutines of the UnityEngine stand-in (see README): yield null, WaitForSeconds,
// WaitForEndOfFrame, a nested IEnumerator or Coroutine that finishes before the outer resumes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has WaitForFixedUpdate, WaitUntil and WaitWhile, which this stub lacks.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        /// <summary>
        /// Unity measures this wait against Time.realtimeSinceStartup; this stub uses
        /// Time.unscaledTime instead.
        /// </summary>
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float resumeAt;            // WaitForSeconds: scaled time to resume at
        internal bool atEndOfFrame;         // WaitForEndOfFrame
        internal Coroutine waitingFor;      // a nested Coroutine
        internal int readyFrame;            // yield null: the frame it may resume in

        internal Coroutine(MonoBehaviour owner) { this.owner = owner; }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner);
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co != null) co.done = true;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (ReferenceEquals(owner, null)) return;
            foreach (Coroutine co in running)
                if (ReferenceEquals(co.owner, owner)) co.done = true;
        }

        internal static void Clear() => running.Clear();

        /// <summary>Resumes the routines whose wait is over; endOfFrame picks the WaitForEndOfFrame ones.</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null) { co.done = true; continue; }
                if (co.atEndOfFrame != endOfFrame) continue;
                if (co.waitingFor != null && !co.waitingFor.done) continue;
                if (!endOfFrame && co.waitingFor == null)
                {
                    if (co.readyFrame > Time.frameCount) continue;
                    if (Time.time < co.resumeAt) continue;
                }
                Advance(co);
            }
            running.RemoveAll(c => c.done);
        }

        static void Advance(Coroutine co)
        {
            co.atEndOfFrame = false;
            co.waitingFor = null;
            co.resumeAt = 0f;
            while (co.stack.Count > 0 && !co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.owner);
                    co.done = true;
                    return;
                }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null:
                        co.readyFrame = Time.frameCount + 1;
                        return;
                    case WaitForSeconds w:
                        co.resumeAt = Time.time + w.seconds;
                        co.readyFrame = Time.frameCount + 1;
                        return;
                    case WaitForEndOfFrame _:
                        co.atEndOfFrame = true;
                        return;
                    case Coroutine nested:
                        if (nested.done) continue;
                        co.waitingFor = nested;
                        return;
                    case IEnumerator inner:
                        co.stack.Push(inner);
                        continue;
                    default:
                        co.readyFrame = Time.frameCount + 1;
                        return;
                }
            }
            co.done = true;
        }
    }
}
