/*
 * Sets every child MeshRenderer to lightmap index 0 on Awake, in edit mode as well as in play
 * mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SceneMeshCombinerHelper : MonoBehaviour
{
    public GameObject trackObj;
    public Transform oldBinaryRoot;

    void Awake()
    {
        foreach(MeshRenderer meshRenderer in GetComponentsInChildren<MeshRenderer>())
        {
            meshRenderer.lightmapIndex = 0;
        }
    }
}
