using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The track's occlusion segments and every renderer they switch.
/// </summary>
public class OcclusionSegmentListContainer : MonoBehaviour
{
    public List<OcclusionSegment> occlusionSegments = new List<OcclusionSegment>();
    public List<Renderer> allRenderers = new List<Renderer>();
}
