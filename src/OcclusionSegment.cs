using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The renderers seen from the part of the lap between startPercent and endPercent.
/// </summary>
[System.Serializable]
public class OcclusionSegment
{
    public float startPercent;
    public float endPercent;
    public List<Renderer> visibleRenderers = new List<Renderer>();
}
