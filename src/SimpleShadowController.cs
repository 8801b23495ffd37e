/*
 * A blob shadow laid on the ground below its target. Start casts a ray up to 15 units along the
 * target's down axis against the "ground" layer. On a hit, InitShadow detaches the shadow, places
 * it on the hit point and aligns it to the surface normal. ManualUpdate then turns it to follow
 * the target's yaw. With no hit, nothing is set up.
 */
using UnityEngine;

public class SimpleShadowController : MonoBehaviour
{
    private Vector3 normal = Vector3.up;
    public Transform targetTransform;

    Transform shadowTransform;

    Quaternion normalRotation;

    Vector3 eulerAngles;

    bool isVisible;

    public bool rotate = true;

    void Start()
    {
        shadowTransform = transform;
        RaycastShadowPosition();
    }

    void RaycastShadowPosition()
    {
        Ray ray = new Ray();
        ray.origin = transform.position;
        // The ray starts at the shadow's own position but follows the target's down axis.
        ray.direction = -targetTransform.up;
        int layerMask = LayerMask.GetMask("ground");
        RaycastHit hit;
        if (Physics.Raycast(ray, out hit, 15f, layerMask))
        {
            InitShadow(hit.point, hit.normal);
        }
    }

    void InitShadow(Vector3 position, Vector3 normal)
    {
        this.normal = normal;
        //shadow has to be a separate object
        shadowTransform.parent = null;

        //position slightly above normal
        shadowTransform.position = position + normal * 0.015f;
        // Rotating up onto the surface normal keeps the shadow flat on slopes.
        shadowTransform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
        normalRotation = Quaternion.FromToRotation(Vector3.up, normal);
        // The z angle follows the target's local yaw plus 90 degrees and is refreshed by every
        // ManualUpdate.
        eulerAngles = new Vector3(-90f, 0f, targetTransform.localEulerAngles.y + 90f);
        ManualUpdate();
    }

    public void ManualUpdate()
    {
        eulerAngles.z = targetTransform.localEulerAngles.y + 90f;
        // The shadow has no parent by now, so this local rotation is its world rotation: the
        // ground tilt applied on top of the yaw.
        shadowTransform.localRotation = normalRotation * Quaternion.Euler(eulerAngles);
    }
}
