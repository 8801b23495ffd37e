/*
 * Moves the object along local x at rotateSpeed units per second on each physics step, then passes
 * the previous and current world pose to InterpolateData.
 */
using UnityEngine;

public class RotateController : MonoBehaviour
{
    public float rotateSpeed = 10f;
    private Vector3 localEuler = Vector3.zero;
    Vector3 oldPosition;
    Quaternion oldRotation;

    private void Start()
    {
        UpdateInterpolation();
    }
    private void FixedUpdate()
    {
        transform.localPosition +=  new Vector3(rotateSpeed*Time.fixedDeltaTime, 0f, 0f);
        UpdateInterpolation();
    }

    public void UpdateInterpolation()
    {
        // Needs an InterpolateData component on the same GameObject.
        InterpolateData data = GetComponent<InterpolateData>();

        data.interpolateRotationFrom = oldRotation;
        data.interpolateRotationTo = transform.rotation;

        data.interpolatePositionFrom = oldPosition;
        data.interpolatePositionTo = transform.position;

        // Saved only after the "to" values are written, so the next call's "from" is this step's
        // pose.
        oldPosition = transform.position;
        oldRotation = transform.rotation;
    }
}
