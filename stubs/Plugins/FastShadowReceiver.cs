// Stand-in for the Fast Shadow Receiver asset: the mesh tree type and a receiver that records its manual updates.
using System;
using UnityEngine;

namespace FastShadowReceiver
{
    [Serializable]
    public class BinaryMeshTree
    {
    }
}

public class MeshShadowReceiver : MonoBehaviour
{
    public Transform meshTransform;
    public FastShadowReceiver.BinaryMeshTree meshTree;
    public int lastUpdateFrame = -1;
    public int updateCount;

    public void DoManualUpdate()
    {
        lastUpdateFrame = Time.frameCount;
        updateCount++;
    }
}
