using UnityEngine;

/// <summary>
/// A point on a spline: its percent of the length, position, travel direction and right side.
/// </summary>
public class MySplineResult
{
    public float percent;
    public Vector3 position;
    public Vector3 direction;
    public Vector3 right;

    public float GetPercent()
    {
        return percent;
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    public Vector3 GetDirection()
    {
        return direction;
    }

    public Vector3 GetRight()
    {
        return right;
    }
}
