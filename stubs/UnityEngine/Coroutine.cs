// Stand-in for the engine coroutine scheduler: runs to the first yield at once, Time.FixedStep resumes; WaitForSeconds in game time.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new();
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new();
        private float resumeAt = float.NegativeInfinity;
        private Coroutine waitingFor;
        private bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            stack.Clear();
            Running.Remove(this);
        }

        internal void Step()
        {
            while (!done)
            {
                if (!owner)
                {
                    Stop();
                    return;
                }
                if (waitingFor is not null)
                {
                    if (!waitingFor.done)
                    {
                        return;
                    }
                    waitingFor = null;
                }
                if (Time.time < resumeAt)
                {
                    return;
                }
                resumeAt = float.NegativeInfinity;
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    // Unity logs the exception through its logger and ends the coroutine; this
                    // stub prints it to the console with a fixed prefix instead.
                    Console.WriteLine("[Error  : Unity Log] " + e);
                    Stop();
                    return;
                }
                if (done)
                {
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        Stop();
                    }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        resumeAt = Time.time + wait.seconds;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case Coroutine other:
                        waitingFor = other;
                        continue;
                    // Any other yielded value, an AsyncOperation among them, waits only one step
                    // here, whereas Unity waits for an AsyncOperation to finish.
                    default:
                        return;
                }
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
