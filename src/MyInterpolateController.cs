/*
 * Places this object between two poses stored on an InterpolateData component, blended by how far
 * the current frame is into the physics step, and exposes the same blend to other code. Start
 * finds the data on target, or on the parent when no target is set. LateUpdate moves the
 * transform. GetPosition and GetRotation compute the blended pose without moving anything, and
 * fall back to the transform's own pose when no data was found.
 */
using UnityEngine;

public class MyInterpolateController : MonoBehaviour
{
    public Transform target;
    public bool interpolate = true;

    InterpolateData data;

    // Use this for initialization
    void Start()
    {
        if (target == null)
        {
            target = transform.parent;
        }

        data = target.GetComponent<InterpolateData>();
    }

    public InterpolateData GetData()
    {
        return data;
    }

    float t;

    // Update is called once per frame
    void LateUpdate()
    {
        if (interpolate)
        {
            t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;

            transform.position = Vector3.Lerp(data.interpolatePositionFrom, data.interpolatePositionTo, t);
            transform.rotation = Quaternion.Slerp(data.interpolateRotationFrom, data.interpolateRotationTo, t);
        }
    }

    public Transform GetMultiplayerTransform()
    {
        return transform;
    }

    public Vector3 GetPosition()
    {
        if (data == null)
        {
            return transform.position;
        }

        t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        return Vector3.Lerp(data.interpolatePositionFrom, data.interpolatePositionTo, t);
    }

    public Quaternion GetRotation()
    {
        if (data == null)
        {
            return transform.rotation;
        }

        t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        return Quaternion.Slerp(data.interpolateRotationFrom, data.interpolateRotationTo, t);
    }
}
