/*
 * Aims a downward projector over the garage karts and keeps a list of their renderers.
 * SetTransform must be called after the targets move or change to re-aim it. SetCommandBufferDirty
 * only sets a flag, and the renderer list is rebuilt in the next LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Projects the shadow of the garage karts onto the floor: the projector looks down on the
/// targets, and the renderers it draws are gathered again once the targets change.
/// </summary>
public class GarageShadowProjector : MonoBehaviour
{
    public List<Transform> targets = new List<Transform>();
    public float height = 5f;
    public float margin = 1.2f;

    [HideInInspector]
    public List<Renderer> shadowRenderers = new List<Renderer>();

    private bool commandBufferDirty = true;

    public void SetTransform()
    {
        targets.RemoveAll(t => t == null);
        if (targets.Count == 0)
        {
            return;
        }
        // The bounds start as a point at the first target, so targets without renderers still give
        // a center there.
        Bounds bounds = new Bounds(targets[0].position, Vector3.zero);
        foreach (Transform target in targets)
        {
            foreach (Renderer r in target.GetComponentsInChildren<Renderer>())
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        transform.position = bounds.center + Vector3.up * height;
        transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        Projector projector = GetComponent<Projector>();
        if (projector != null)
        {
            // Uses the larger horizontal half-size times margin: extents of 2 on x and 3 on z with
            // margin 1.2 give 3.6.
            projector.orthographicSize = Mathf.Max(bounds.extents.x, bounds.extents.z) * margin;
        }
    }

    public void SetCommandBufferDirty()
    {
        commandBufferDirty = true;
    }

    void LateUpdate()
    {
        if (commandBufferDirty)
        {
            commandBufferDirty = false;
            shadowRenderers.Clear();
            targets.RemoveAll(t => t == null);
            foreach (Transform target in targets)
            {
                shadowRenderers.AddRange(target.GetComponentsInChildren<Renderer>());
            }
        }
    }
}
