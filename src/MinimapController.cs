/*
 * Keeps targets and icons as parallel lists that share indices, and maps world x and z onto the
 * icons' local x and y, ignoring height. The scale and center are computed once, on the first
 * placement, from the default spline, so that spline must exist before the first icon is added.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows karts, ghosts and placed weapons as icons on a map of the track: the track's spline is fitted
/// into mapRoot, and each icon follows its object until the object is gone.
/// </summary>
public class MinimapController : MonoBehaviour
{
    public RectTransform mapRoot;
    public GameObject playerIcon;
    public GameObject kartIcon;
    public GameObject ghostIcon;
    public GameObject weaponIcon;

    readonly List<Transform> targets = new List<Transform>();
    readonly List<Transform> icons = new List<Transform>();
    Vector3 center;
    float scale;
    bool fitted;

    public void AddKart(Transform kart, bool isMe)
    {
        Add(kart, isMe ? playerIcon : kartIcon);
    }

    public void AddGhostIndicator(Transform ghost)
    {
        Add(ghost, ghostIcon);
    }

    public void AddWeaponIcon(Transform weapon)
    {
        Add(weapon, weaponIcon);
    }

    void Add(Transform target, GameObject icon)
    {
        targets.Add(target);
        icons.Add(Instantiate(icon, mapRoot).transform);
        Place(icons.Count - 1);
    }

    void LateUpdate()
    {
        // Walks backwards so removing an entry doesn't shift the ones still to visit.
        for (int i = icons.Count - 1; i >= 0; i--)
        {
            if (targets[i] == null)
            {
                Destroy(icons[i].gameObject);
                targets.RemoveAt(i);
                icons.RemoveAt(i);
            }
            else
            {
                Place(i);
            }
        }
    }

    void Place(int i)
    {
        if (!fitted)
        {
            Fit();
        }
        Vector3 p = (targets[i].position - center) * scale;
        icons[i].localPosition = new Vector3(p.x, p.z, 0f);
    }

    void Fit()
    {
        SplineSampler sampler = SceneReferences.Instance.defaultSplineSampler;
        Vector3 min = sampler.Evaluate(0f).GetPosition();
        Vector3 max = min;
        // Samples 100 points, from 0 to 0.99, to find the track's extent.
        for (int i = 1; i < 100; i++)
        {
            Vector3 p = sampler.Evaluate(i / 100f).GetPosition();
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        center = (min + max) * 0.5f;
        Vector2 size = mapRoot.sizeDelta;
        // The smaller of the two fits keeps the track inside mapRoot: a 200x200 map and a track
        // 400 by 100 give scale 0.5. Spans are floored at 1 to avoid dividing by zero.
        scale = Mathf.Min(size.x / Mathf.Max(max.x - min.x, 1f), size.y / Mathf.Max(max.z - min.z, 1f));
        fitted = true;
    }
}
