using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Runs a delegate after a delay, for callers that are not behaviours of their own.
/// </summary>
public class InvokeHelper : MonoSingleton<InvokeHelper>
{
    public static void Invoke(Action action, float delay)
    {
        var helper = Instance != null ? Instance : new GameObject("InvokeHelper").AddComponent<InvokeHelper>();
        helper.StartCoroutine(helper.Run(action, delay));
    }

    IEnumerator Run(Action action, float delay)
    {
        yield return new WaitForSeconds(delay);
        action();
    }
}
