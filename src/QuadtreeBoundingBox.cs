using System;
using UnityEngine;

/// <summary>
/// An axis-aligned rectangle on the ground plane: x and y are the centre in world x and z.
/// </summary>
[Serializable]
public class QuadtreeBoundingBox
{
    public float x;
    public float y;
    public float halfWidth;
    public float halfHeight;

    public QuadtreeBoundingBox(float x, float y, float halfWidth, float halfHeight)
    {
        this.x = x;
        this.y = y;
        this.halfWidth = halfWidth;
        this.halfHeight = halfHeight;
    }

    public Vector2 BottomLeft
    {
        get { return new Vector2(x - halfWidth, y - halfHeight); }
    }

    public void DrawBox(Color color)
    {
        Vector3 a = new Vector3(x - halfWidth, 0f, y - halfHeight);
        Vector3 b = new Vector3(x + halfWidth, 0f, y - halfHeight);
        Vector3 c = new Vector3(x + halfWidth, 0f, y + halfHeight);
        Vector3 d = new Vector3(x - halfWidth, 0f, y + halfHeight);
        Debug.DrawLine(a, b, color);
        Debug.DrawLine(b, c, color);
        Debug.DrawLine(c, d, color);
        Debug.DrawLine(d, a, color);
    }
}
