using UnityEngine;

[RequireComponent(typeof(MeshRenderer))]
public class IgnoreCombineLightmaps : MonoBehaviour
{
    public Vector4 lightmapScaleOffset;
    // Start is called before the first frame update
    void Start()
    {
        var meshRenderer = GetComponent<MeshRenderer>();
        // Forces lightmap 0 and a fixed scale and offset at start, replacing what baking assigned
        // to this renderer.
        meshRenderer.lightmapIndex = 0;
        meshRenderer.lightmapScaleOffset = lightmapScaleOffset;
    }
}
