/*
 * Snaps a dropped item to the surface below once: the first fixed update casts up to 50 units
 * along the item's down axis against layerMask, moving it to the hit and tilting it to the
 * surface; with no hit it stays put.
 */
using UnityEngine;

public class DropController : BaseSpawnable
{
    public LayerMask layerMask;
    bool init;

    public override bool IsTrackedByOwner()
    {
        return false;
    }

    public override bool UpdateLocally()
    {
        return true;
    }

    void Start()
    {
    }

    public void Init()
    {
        if (!init)
        {
            RaycastHit hitInfo;
            if (Physics.Raycast(new Ray(transform.position, -transform.up), out hitInfo, 50f, layerMask))
            {
                transform.position = hitInfo.point;
                Vector3 newForward = Vector3.Cross(transform.right, hitInfo.normal);

                transform.rotation = Quaternion.LookRotation(newForward, hitInfo.normal);
            }
            init = true;
        }
    }

    public override void UpdateFixedLogic()
    {
        Init();
    }
}
