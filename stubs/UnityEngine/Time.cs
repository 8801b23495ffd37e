// Stand-in for the Unity engine: time, yield instructions and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Unity smooths this value over recent frames, while here it is always this frame's
        /// deltaTime.
        /// </summary>
        public static float smoothDeltaTime { get { return deltaTime; } }
        internal static float levelLoadTime;

        /// <summary>
        /// Unity reads a real clock here, which moves on even within a frame, while here it only
        /// changes when unscaledTime does.
        /// </summary>
        public static float realtimeSinceStartup
        {
            get { return unscaledTime; }
        }

        public static float timeSinceLevelLoad
        {
            get { return time - levelLoadTime; }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.unscaledTime + time;
        }

        public override bool keepWaiting
        {
            get { return Time.unscaledTime < until; }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return predicate(); }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool allowSceneActivation = true;
        public event Action<AsyncOperation> completed;

        public virtual bool isDone
        {
            get { return done; }
        }

        public virtual float progress
        {
            // Unity reports progress between 0 and 1 while loading, while here it jumps straight
            // from 0 to 1 when the operation completes.
            get { return isDone ? 1f : 0f; }
        }

        internal void Complete()
        {
            done = true;
            completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float waitUntil;
        internal bool stopped;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        bool Waiting(bool endOfFrame)
        {
            switch (waiting)
            {
                case null:
                    return false;
                case WaitForSeconds _:
                    return Time.time < waitUntil;
                case WaitForEndOfFrame _:
                    return !endOfFrame;
                case Coroutine c:
                    return !c.finished;
                case AsyncOperation op:
                    return !op.isDone;
                default:
                    return false;
            }
        }

        // Runs the routine until its next wait; returns false once it has ended.
        internal bool Step(bool endOfFrame)
        {
            if (stopped || owner == null || !owner.gameObject.activeInHierarchy)
            {
                finished = true;
                return false;
            }
            if (Waiting(endOfFrame))
            {
                return true;
            }
            waiting = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    stack.Clear();
                }
                if (stopped)
                {
                    break;
                }
                if (!more)
                {
                    if (stack.Count > 0)
                    {
                        stack.Pop();
                    }
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waiting = current;
                if (current is WaitForSeconds wait)
                {
                    waitUntil = Time.time + wait.seconds;
                }
                // Any other yielded value, such as a number, lets the routine run on in the same
                // step here, while Unity waits one frame before resuming it.
                if (Waiting(false) || current == null || current is WaitForEndOfFrame || current is WaitForFixedUpdate)
                {
                    return true;
                }
            }
            finished = true;
            return false;
        }
    }
}
