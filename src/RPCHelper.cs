/*
 * Sends and dispatches remote calls as relay messages. Each message is a fixed byte header
 * followed by a MessagePack body holding the function name, the arguments and the sender's active
 * scene name. Handlers are registered per function name. An incoming message runs them only if it
 * carries the header and its scene matches the local active scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MessagePack;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

[MessagePackObject(true)]
public class RPC_Object
{
    public string func { get; set; }
    public object[] parameters { get; set; }
    public string scene { get; set; }
}

public class RPCHelper
{
    /// <summary>
    /// Each name maps to a list, so registering the same delegate twice makes it run twice per
    /// call, and UnHook removes one occurrence.
    /// </summary>
    private Dictionary<string, List<Action<object[]>>> Hooks = new Dictionary<string, List<Action<object[]>>>();
    static byte[] HEADER = "RPC_".ToBytes();
    private static int temp = 0;

    public void Hook(Action<object[]> function, string hookName)
    {
        if (Hooks.ContainsKey(hookName))
        {
            Hooks[hookName].Add(function);
        } else
        {
            Hooks[hookName] = new List<Action<object[]>>() { function };
        }
    }

    public void UnHook(Action<object[]> function, string hookName)
    {
        if (Hooks.ContainsKey(hookName))
        {
            Hooks[hookName].Remove(function);
        }
    }

    public bool Parse(Message message)
    {
        if (message.Data.StartsWith(HEADER))
        {
            var rpc = Parse(message.Data);

            // A call made in another scene is logged and reported as not handled, and no handler
            // runs.
            var scene = SceneManager.GetActiveScene().name;
            if (rpc.scene != scene)
            {
                Debug.LogError("RPC current level is " + scene + ", should be " + rpc.scene);
                return false;
            }
            Debug.Log("rpc: " + rpc.func);
            if (Hooks.ContainsKey(rpc.func))
            {
                foreach (var hook in Hooks[rpc.func])
                {
                    // Each handler runs on its own, so an exception in one is logged with the call
                    // as JSON and the remaining handlers still run.
                    try
                    {
                        hook(rpc.parameters);
                    } catch (Exception e)
                    {
                        Debug.LogException(e);
                        Debug.LogError(JsonExtensions.GetJsonString(rpc));
                    }
                }
            }

            // True means the message was an RPC, even when no handler is registered for its name.
            return true;
        }

        return false;
    }

    #region Helpers

    public static RPC_Object Parse(byte[] data)
    {
        // Reads only the bytes after the header. Parse(Message) calls this only after the header
        // check, so the count is never negative there.
        using (MemoryStream ms = new MemoryStream(data, HEADER.Length, data.Length - HEADER.Length))
        {
            return MessagePackSerializer.Deserialize<RPC_Object>(ms);
        }
    }

    public static Message CreateRPC(string funcName, params object[] input)
    {
        var rpc = new RPC_Object()
        {
            func = funcName,
            scene = SceneManager.GetActiveScene().name,
            parameters = input
        };
        byte[] data = MessagePackSerializer.Serialize(rpc);
        return new Message(NetUtils.Concat(new byte[][] { HEADER, data }), Message.Type.RelayPacket);
    }

    #endregion
}
