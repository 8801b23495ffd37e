using System.Collections.Generic;
using OptimizedRaycast;
using UnityEngine;

/// <summary>
/// Geometry helpers for the collision tree: rectangles and triangles on the ground plane (x, z).
/// </summary>
public static class ExtraMath
{
    /// <summary>
    /// True when the two boxes overlap by more than margin on both axes, so boxes that only touch
    /// do not count.
    /// </summary>
    public static bool BoundingBoxOverlap(QuadtreeBoundingBox a, QuadtreeBoundingBox b, float margin)
    {
        return Mathf.Abs(a.x - b.x) < a.halfWidth + b.halfWidth - margin
            && Mathf.Abs(a.y - b.y) < a.halfHeight + b.halfHeight - margin;
    }

    /// <summary>
    /// Separating-axis test of the triangle seen from above against the box grown by padding.
    /// </summary>
    public static bool TriangleRectIntersect(Triangle t, QuadtreeBoundingBox box, float padding)
    {
        float hw = box.halfWidth + padding;
        float hh = box.halfHeight + padding;
        Vector2 a = new Vector2(t.a.x - box.x, t.a.z - box.y);
        Vector2 b = new Vector2(t.b.x - box.x, t.b.z - box.y);
        Vector2 c = new Vector2(t.c.x - box.x, t.c.z - box.y);
        if (Mathf.Max(a.x, b.x, c.x) < -hw || Mathf.Min(a.x, b.x, c.x) > hw
            || Mathf.Max(a.y, b.y, c.y) < -hh || Mathf.Min(a.y, b.y, c.y) > hh)
        {
            return false;
        }
        return !EdgeSeparates(a, b, c, hw, hh) && !EdgeSeparates(b, c, a, hw, hh) && !EdgeSeparates(c, a, b, hw, hh);
    }

    static bool EdgeSeparates(Vector2 p, Vector2 q, Vector2 other, float hw, float hh)
    {
        Vector2 n = new Vector2(q.y - p.y, p.x - q.x);
        float edge = Vector2.Dot(n, p);
        float third = Vector2.Dot(n, other);
        float r = hw * Mathf.Abs(n.x) + hh * Mathf.Abs(n.y);
        return Mathf.Min(edge, third) > r || Mathf.Max(edge, third) < -r;
    }

    /// <summary>
    /// The twelve world-space triangles of a box collider, wound so each faces out of the box.
    /// </summary>
    public static IEnumerable<Triangle> GetTriangles(BoxCollider box)
    {
        Transform t = box.transform;
        Vector3 h = box.size * 0.5f;
        Vector3 centre = t.TransformPoint(box.center);
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
        for (int i = 0; i < 3; i++)
        {
            Vector3 n = Vector3.Scale(axes[i], h);
            Vector3 u = Vector3.Scale(axes[(i + 1) % 3], h);
            Vector3 v = Vector3.Scale(axes[(i + 2) % 3], h);
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 f = box.center + n * side;
                Vector3 p0 = t.TransformPoint(f - u - v);
                Vector3 p1 = t.TransformPoint(f - u + v);
                Vector3 p2 = t.TransformPoint(f + u + v);
                Vector3 p3 = t.TransformPoint(f + u - v);
                Vector3 outward = t.TransformPoint(f) - centre;
                yield return Outward(p0, p1, p2, outward);
                yield return Outward(p0, p2, p3, outward);
            }
        }
    }

    static Triangle Outward(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
    {
        return Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f ? new Triangle(a, b, c) : new Triangle(a, c, b);
    }
}
