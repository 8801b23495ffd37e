/*
 * Samples a position spline and a look-target spline at the same parameter, returning the origin
 * when a spline is unassigned.
 */
using UnityEngine;

public class CameraPathHelper : MonoBehaviour
{
    public SplineSampler moveSpline, lookSpline;

    public Vector3 GetPosition(float t)
    {
        if (moveSpline)
            return moveSpline.Evaluate(t, true).GetPosition();
        return Vector3.zero;
    }

    public Vector3 GetLookTarget(float t)
    {
        if (lookSpline)
            return lookSpline.Evaluate(t, true).GetPosition();
        return Vector3.zero;
    }
}
