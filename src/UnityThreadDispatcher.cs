/*
 * Passes work from other threads to Unity's main thread: AddAction enqueues under a lock, and
 * Update runs the queued actions.
 */
using System;
using System.Collections.Generic;

public class UnityThreadDispatcher : MonoSingleton<UnityThreadDispatcher>
{
    private Queue<Action> actions = new Queue<Action>();

    void Update()
    {
        lock (this.actions)
        {
            // Runs at most one action per frame, inside the lock, so a backlog of five takes five
            // frames and enqueuers wait while an action runs; null entries are skipped.
            if (this.actions.Count > 0)
                this.actions.Dequeue()?.Invoke();
        }
    }

    public void AddAction( Action action )
    {
        lock (this.actions)
        {
            this.actions.Enqueue(action);
        }
    }

    public static void RunOnMainThread( Action action )
    {
        UnityThreadDispatcher.Instance.AddAction(action);
    }

    public static void Log( string msg )
    {
        UnityThreadDispatcher.RunOnMainThread(() => UnityEngine.Debug.Log(msg));
    }

    public static void LogError( string msg )
    {
        UnityThreadDispatcher.RunOnMainThread(() => UnityEngine.Debug.LogError(msg));
    }

    public static void LogException( Exception e )
    {
        UnityThreadDispatcher.RunOnMainThread(() => UnityEngine.Debug.LogException(e));
    }
}
