using UnityEngine;

/// <summary>
/// A quadratic Bezier curve from start through the pull of control to end.
/// </summary>
public class QuadraticSpline
{
    public Vector3 start;
    public Vector3 control;
    public Vector3 end;

    public QuadraticSpline(Vector3 start, Vector3 control, Vector3 end)
    {
        this.start = start;
        this.control = control;
        this.end = end;
    }

    public Vector3 GetPoint(float t)
    {
        float u = 1f - t;
        return u * u * start + 2f * u * t * control + t * t * end;
    }
}
