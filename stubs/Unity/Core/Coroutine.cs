// Part of the Unity engine stand-in: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f)
                    m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until)
                    return true;
                m_Until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; protected set; }
        /// <summary>
        /// Progress is only ever 0 or 1 in this stub, while Unity's AsyncOperation reports values
        /// in between while the operation runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        int m_WaitFrame;
        float m_WaitUntil;
        internal readonly IEnumerator Root;
        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            Root = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        bool Ready(EngineLoop.Phase phase)
        {
            switch (m_Wait)
            {
                case null:
                    return phase == EngineLoop.Phase.Immediate || (phase == EngineLoop.Phase.Update && Time.frameCount > m_WaitFrame);
                case WaitForSeconds _:
                    return phase == EngineLoop.Phase.Update && Time.frameCount > m_WaitFrame && Time.time >= m_WaitUntil;
                case WaitForFixedUpdate _:
                    return phase == EngineLoop.Phase.Fixed;
                case WaitForEndOfFrame _:
                    return phase == EngineLoop.Phase.EndOfFrame;
                case Coroutine co:
                    return phase == EngineLoop.Phase.Update && co.Done;
                case CustomYieldInstruction cy:
                    return phase == EngineLoop.Phase.Update && Time.frameCount > m_WaitFrame && !cy.keepWaiting;
                case AsyncOperation op:
                    return phase == EngineLoop.Phase.Update && op.isDone;
                default:
                    return phase == EngineLoop.Phase.Update && Time.frameCount > m_WaitFrame;
            }
        }

        internal void Step(EngineLoop.Phase phase)
        {
            if (Done)
                return;
            if (phase != EngineLoop.Phase.Immediate && !Ready(phase))
                return;
            while (!Done)
            {
                if (m_Owner.m_Destroyed)
                {
                    Stop();
                    return;
                }
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = current;
                m_WaitFrame = Time.frameCount;
                if (current is WaitForSeconds ws)
                    m_WaitUntil = Time.time + ws.m_Seconds;
                if (current is CustomYieldInstruction cy && !cy.keepWaiting)
                    m_Wait = null;
                return;
            }
        }
    }
}
