// Stand-in for the Unity engine: coroutines and their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Runs as a nested routine: the coroutine waits while keepWaiting is true, checked once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.s_realtime + waitTime;
                if (Time.s_realtime < m_until) return true;
                m_until = -1;   // ready to be yielded again
                return false;
            }
        }

        public override void Reset() { m_until = -1; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting { get { return !m_predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting { get { return m_predicate(); } }
    }

    // An operation that finishes later (a web request...); a coroutine yielding it resumes once it is done.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// isDone starts true and no public member changes it, so a coroutine that yields this
        /// operation resumes on the next frame unless internal code clears m_isDone. Unity's
        /// AsyncOperation reports the operation's real state and also has progress, priority,
        /// allowSceneActivation and a completed event, none of which exist here.
        /// </summary>
        internal bool m_isDone = true;
        public bool isDone { get { return m_isDone; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, Fixed, EndOfFrame, Routine, Async }

        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly List<IEnumerator> m_stack = new List<IEnumerator>();
        internal bool m_done;
        internal Wait m_wait;
        internal int m_yieldFrame;
        internal long m_yieldStamp;
        internal double m_resumeAt;
        internal object m_waitOn;
        List<Coroutine> m_waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Add(routine);
        }

        internal void Stop()
        {
            if (m_done) return;
            m_done = true;
            m_wait = Wait.None;
            m_owner.m_coroutines.Remove(this);
        }

        void Finish()
        {
            Stop();
            if (m_waiters == null) return;
            var w = m_waiters.ToArray();
            m_waiters = null;
            foreach (var c in w)
                if (!c.m_done && c.m_wait == Wait.Routine && c.m_waitOn == this) c.Step();
        }

        // Whether this coroutine is due in the pass of the given kind.
        internal bool Ready(Wait pass, long stamp)
        {
            if (m_done || m_wait == Wait.None) return false;
            switch (pass)
            {
                case Wait.Fixed:
                    return m_wait == Wait.Fixed && m_yieldStamp < stamp;
                case Wait.EndOfFrame:
                    return m_wait == Wait.EndOfFrame && m_yieldStamp < stamp;
                default:
                    if (m_yieldFrame >= Time.s_frameCount) return false;
                    switch (m_wait)
                    {
                        case Wait.NextFrame: return true;
                        case Wait.Seconds: return Time.s_time >= m_resumeAt;
                        case Wait.Routine: return ((Coroutine)m_waitOn).m_done;
                        case Wait.Async: return ((AsyncOperation)m_waitOn).isDone;
                    }
                    return false;
            }
        }

        // Runs the routine up to its next yield; nested routines run inside it.
        internal void Step()
        {
            m_wait = Wait.None;
            m_waitOn = null;
            while (!m_done)
            {
                var top = m_stack[m_stack.Count - 1];
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (m_done) return;
                if (!moved)
                {
                    m_stack.RemoveAt(m_stack.Count - 1);
                    if (m_stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                m_yieldFrame = Time.s_frameCount;
                m_yieldStamp = Engine.s_passStamp;
                var nested = y as IEnumerator;
                if (nested != null) { m_stack.Add(nested); continue; }
                var co = y as Coroutine;
                if (co != null)
                {
                    if (co.m_done) continue;
                    m_wait = Wait.Routine;
                    m_waitOn = co;
                    (co.m_waiters ?? (co.m_waiters = new List<Coroutine>())).Add(this);
                    return;
                }
                var ws = y as WaitForSeconds;
                if (ws != null) { m_wait = Wait.Seconds; m_resumeAt = Time.s_time + ws.m_seconds; return; }
                if (y is WaitForFixedUpdate) { m_wait = Wait.Fixed; return; }
                if (y is WaitForEndOfFrame) { m_wait = Wait.EndOfFrame; return; }
                var ao = y as AsyncOperation;
                if (ao != null) { m_wait = Wait.Async; m_waitOn = ao; return; }
                m_wait = Wait.NextFrame;
                return;
            }
        }
    }
}
