/*
 * GetActionHandler returns the object's existing ActionHandler, or adds one first if there is
 * none. Any GameObject can therefore start actions through it.
 */
using UnityEngine;

namespace VallaNex
{
    public static class ActionExtensions
    {
        public static ActionHandler GetActionHandler(this GameObject go)
        {
            ActionHandler handler = go.GetComponent<ActionHandler>();
            if (handler == null)
            {
                handler = go.AddComponent<ActionHandler>();
            }
            return handler;
        }
    }
}
