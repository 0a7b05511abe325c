// Stand-in of the Unity engine (not Unity's code): coroutines, yield instructions and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_End = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_End < 0) m_End = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_End) return true;
                m_End = -1; return false;
            }
        }
        public override void Reset() => m_End = -1;
    }

    /// <summary>An asynchronous operation. Subclasses call SetDone (from any thread) or CompleteWith(task).</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        volatile bool m_Done;

        public bool isDone => m_Done;
        /// <summary>Marks the operation done.</summary>
        internal void SetDone() => m_Done = true;
        /// <summary>Done when the task ends (whatever its outcome).</summary>
        internal void CompleteWith(Task task) => task.ContinueWith(_ => SetDone(), TaskScheduler.Default);
    }

    /// <summary>A running coroutine: a stack of enumerators (nested IEnumerators run inside it).</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, Op, Routine }
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_Frame;
        internal double m_Until;
        internal object m_On;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_Owner = owner; m_Root = root; m_Stack.Push(root); }
        internal void Stop() { m_Done = true; m_Stack.Clear(); }

        internal bool Ready => m_Wait switch
        {
            Wait.NextFrame => Time.frameCount > m_Frame,
            Wait.Seconds => Time.frameCount > m_Frame && Time.timeAsDouble >= m_Until,
            Wait.Op => ((AsyncOperation)m_On).isDone,
            Wait.Routine => ((Coroutine)m_On).m_Done,
            _ => false,
        };

        /// <summary>Runs until the next yield that has to wait.</summary>
        internal void Advance()
        {
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); if (m_Stack.Count == 0) { m_Done = true; return; } continue; }
                m_Frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    case Coroutine c: if (c.m_Done) continue; m_Wait = Wait.Routine; m_On = c; return;
                    case WaitForSeconds w: m_Wait = Wait.Seconds; m_Until = Time.timeAsDouble + w.m_Seconds; return;
                    case AsyncOperation op: m_Wait = Wait.Op; m_On = op; return;
                    default: m_Wait = Wait.NextFrame; return;
                }
            }
        }
    }
}
