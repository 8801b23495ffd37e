/*
 * Shows only the renderers listed for the segment whose percent range contains this object's
 * current spline percent, plus those of the segment it just left. Start pulls the segment and
 * renderer lists from SceneReferences and does the first lookup. If those lists are missing, Start
 * logs an error and destroys the component instead. Update re-reads the percent each frame and
 * searches again only when it leaves the current range. The O key toggles culling.
 */
using System.Collections.Generic;
using UnityEngine;

public class CustomOcclusionController : MonoBehaviour
{
	private LapCheck lapCheck;

	private List<OcclusionSegment> segments;

	private OcclusionSegment currentSegment;

	private OcclusionSegment previousSegment;

	private SplineSampler splineSampler;

	private List<Renderer> allRenderers;

	private float percent;

	private bool isEnabled = true;

	private void Start()
	{
		lapCheck = GetComponent<LapCheck>();
		OcclusionSegmentListContainer occlusionSegments = SceneReferences.Instance.occlusionSegments;
		if (occlusionSegments == null)
		{
			Debug.LogError("occlusion segments not set in scenereferences!");
			Object.Destroy(this);
			return;
		}
		segments = occlusionSegments.occlusionSegments;
		allRenderers = occlusionSegments.allRenderers;
		splineSampler = SceneReferences.Instance.defaultSplineSampler;
		GetNewSegment();
	}

	/// <summary>
	/// Ranges are inclusive at both ends and the first match wins. For example, percent 0.5 with
	/// segments [0,0.5] and [0.5,1] picks the first segment.
	/// </summary>
	private void GetNewSegment()
	{
		percent = lapCheck.GetSplineData().GetPercent();
		previousSegment = currentSegment;
		for (int i = 0; i < segments.Count; i++)
		{
			if (percent >= segments[i].startPercent && percent <= segments[i].endPercent)
			{
				for (int j = 0; j < allRenderers.Count; j++)
				{
					allRenderers[j].enabled = false;
				}
				for (int k = 0; k < segments[i].visibleRenderers.Count; k++)
				{
					segments[i].visibleRenderers[k].enabled = true;
				}
				if (previousSegment != null)
				{
					for (int l = 0; l < previousSegment.visibleRenderers.Count; l++)
					{
						previousSegment.visibleRenderers[l].enabled = true;
					}
				}
				currentSegment = segments[i];
				return;
			}
		}
		// The fallback leaves renderer states unchanged. While the percent lies outside every
		// range, Update repeats this search each frame.
		currentSegment = segments[0];
	}

	private void Update()
	{
		if (segments == null)
		{
			return;
		}
		if (Input.GetKeyDown(KeyCode.O))
		{
			isEnabled = !isEnabled;
			// Turning culling off shows everything; turned back on, it stays shown until the next segment change.
			if (!isEnabled)
			{
				for (int i = 0; i < allRenderers.Count; i++)
				{
					allRenderers[i].enabled = true;
				}
			}
		}
		if (isEnabled)
		{
			percent = lapCheck.GetSplineData().GetPercent();
			if (percent < currentSegment.startPercent || percent > currentSegment.endPercent)
			{
				GetNewSegment();
			}
		}
	}
}
