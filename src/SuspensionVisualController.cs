/*
 * Stretches a suspension part between two points: each registered late update places it at their
 * midpoint, aims it from start to end, and scales its z by their distance divided by length. Awake
 * keeps the original scale so x and y stay as authored. Start registers UpdateVisuals with the
 * FrameDistributor. The update is skipped for karts that are not visible or are farther than 50
 * units.
 */
using UnityEngine;

public class SuspensionVisualController : MonoBehaviour
{
    public Transform startPoint;
    public Transform endPoint;

    public float length = 1;

    Transform suspensionTransform;
    Vector3 scale = Vector3.zero;

    KartVisibilityController kartVisibility;

    void Awake()
    {
        scale = transform.localScale;
    }

    void Start()
    {
        suspensionTransform = transform;
        KartPhysicsController physics = GetComponentInParent<KartPhysicsController>();
        kartVisibility = physics.GetComponentInChildren<KartVisibilityController>();

        MonoSingleton<FrameDistributor>.Instance.AddLateUpdateMethod(UpdateVisuals, 2);
    }

    void UpdateVisuals()
    {
        float distance = kartVisibility.GetDistance();

        if (!kartVisibility.IsVisible() || distance > 50)
        {
            return;
        }

        Vector3 startPos = startPoint.position;
        Vector3 toEnd = endPoint.position - startPos;
        float toEndLength = toEnd.magnitude;

        suspensionTransform.position = startPos + toEnd * 0.5f;
        suspensionTransform.rotation = Quaternion.LookRotation(toEnd / toEndLength);

        // For example, length 1 with points 0.4 apart gives a z scale of 0.4.
        scale.z = toEndLength / length;
        suspensionTransform.localScale = scale;
    }
}
