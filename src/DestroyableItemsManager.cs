/*
 * A scene-wide registry of destroyable objects found by their object ID and kept in step across
 * the network. DestroyItemLocal removes and destroys an item, then sends a DestroyItem RPC over
 * TCP. The hooked handler does the same on receipt but sends nothing, so the message is not echoed
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using UnityEngine;

public class DestroyableItemsManager : MonoBehaviour
{
    public static DestroyableItemsManager instance;
    private List<ObjectIDController> destroyableObjects;

    private void Awake()
    {
        // The first instance wins. Later ones destroy themselves before collecting objects or
        // hooking the RPC.
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
            return;
        }

        // The object list is a snapshot taken once in Awake, so objects created later are not
        // included.
        destroyableObjects = FindObjectsOfType<ObjectIDController>().ToList();
        MonoSingleton<GameHelper>.Instance.rpcHelper.Hook(DestroyItemRPC, "DestroyItem");
    }

    private void OnDisable()
    {
        MonoSingleton<GameHelper>.Instance.rpcHelper.UnHook(DestroyItemRPC, "DestroyItem");
    }

    public void DestroyItemLocal(short itemID)
    {
        var item = destroyableObjects.FirstOrDefault(o => o.objectID == itemID);

        // An unknown or already removed ID does nothing and sends nothing.
        if (item)
        {
            destroyableObjects.Remove(item);
            Destroy(item.gameObject);
            MonoSingleton<GameHelper>.Instance.Send(RPCHelper.CreateRPC("DestroyItem", itemID), ProtocolType.Tcp);
        }
    }

    private void DestroyItemRPC(params object[] input)
    {
        // The first argument must be a boxed short, or the cast fails.
        short itemID = (short)input[0];

        var item = destroyableObjects.FirstOrDefault(o => o.objectID == itemID);

        if (item)
        {
            destroyableObjects.Remove(item);
            Destroy(item.gameObject);
        }
    }
}
