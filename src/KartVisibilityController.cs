using UnityEngine;

/// <summary>
/// Tells the kart's visual controllers how far the kart is from the camera and whether it is in
/// the camera's view, so far or hidden karts can skip their visual work.
/// </summary>
public class KartVisibilityController : MonoBehaviour
{
    public float nearDistance = 5f;

    private Transform cameraTransform;
    private Camera cam;
    private int frame = -1;
    private float distance;
    private bool visible = true;

    private void Refresh()
    {
        if (frame == Time.frameCount)
        {
            return;
        }
        frame = Time.frameCount;
        if (cam == null)
        {
            cam = Camera.main;
            cameraTransform = cam != null ? cam.transform : null;
        }
        if (cameraTransform == null)
        {
            distance = 0f;
            visible = true;
            return;
        }
        Vector3 toKart = transform.position - cameraTransform.position;
        distance = toKart.magnitude;
        visible = distance < nearDistance || (distance < cam.farClipPlane && Vector3.Angle(cameraTransform.forward, toKart) < cam.fieldOfView);
    }

    public float GetDistance()
    {
        Refresh();
        return distance;
    }

    /// <summary>
    /// In view when near the camera or within a cone of the field of view around its forward axis
    /// (wide enough to cover the screen's corners).
    /// </summary>
    public bool IsVisible()
    {
        Refresh();
        return visible;
    }
}
