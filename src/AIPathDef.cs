/*
 * Stores recorded racing-line points, each tied to a spline percent, and turns them into offsets
 * from a spline so a target position can be pushed across the track. SetPoints stores a list and
 * runs ProcessPoints, which evaluates the SplineSampler at each point's t, stores position minus
 * spline position as that point's offset, then sets canDraw. GetAdjustedTarget looks up an
 * interpolated offset for a spline result's percent and scales it by a factor built from
 * difficulty and a caller offset. OnDrawGizmos draws the raw points and, once canDraw is set, two
 * sampled curves: the spline plus offset and the spline minus offset.
 */
using Dreamteck.Splines;
using System.Collections.Generic;
using UnityEngine;
using static KartAIController;

// Mainly serves as a container of points referenced with a spline

public class AIPathDef : MonoBehaviour
{
    /// <summary>
    /// A recorded racing line point with its spline percent t. Offset is filled in by
    /// ProcessPoints as the point's position minus the spline position at t.
    /// </summary>
    [System.Serializable]
    public class AIPathPoint
    {
        public Vector3 position;
        public float t;
        public Vector3 offset = Vector3.zero;

        public AIPathPoint(Vector3 pos, float _t)
        {
            position = pos;
            t = _t;
        }
    }

    [HideInInspector]
    public List<AIPathPoint> points;
    public SplineSampler splineSampler;
    [Space, Header("Visualization")]
    public bool showPoints;
    public bool showBestPath = false;
    public bool showWorstPath = false;

    /// <summary>
    /// Assigned only in ProcessPoints, after offsets exist; both path curves in OnDrawGizmos wait
    /// for it.
    /// </summary>
    [HideInInspector] public bool canDraw = false;

    private void Awake()
    {
        if (!splineSampler)
        {
            // Searches this object first, then its parents.
            splineSampler = GetComponentInParent<SplineSampler>();
        }
    }

    public void SetPoints(List<AIPathPoint> unprocessedPoints)
    {
        // The list reference is kept as-is, so ProcessPoints writes offsets into the caller's own
        // point objects.
        points = unprocessedPoints;
        ProcessPoints();
    }

    private void ProcessPoints()
    {
        // A null or empty list returns here and leaves canDraw unchanged.
        if (points == null || points.Count == 0)
        {
            return;
        }

        if (splineSampler == null)
        {
            splineSampler = GetComponentInParent<SplineSampler>();
        }

        foreach (AIPathPoint point in points)
        {
            var evalResult = splineSampler.Evaluate(point.t);

            // For example, a point at (3,0,5) whose spline position is (1,0,5) gets offset
            // (2,0,0).
            Vector3 delta = point.position - evalResult.GetPosition();

            point.offset = delta;
        }

        canDraw = true;
    }

    public Vector3 GetAdjustedTarget(MySplineResult result, float difficulty, float offset)
    {
        var pathOffset = GetOffset(result.GetPercent());

        // Difficulty 0..1 maps to -1..1 before the offset is added: difficulty 0.5 gives 0 (on the
        // spline), 1 gives the full recorded offset, and 0.75 gives half of it.
        float tx = -1f + 2f * difficulty + offset; // -1 left  1 right
        return result.GetPosition() + pathOffset * tx;
    }

    private Vector3 GetPointFromPath(float t)
    {
        if (!splineSampler)
        {
            return Vector3.zero;
        }

        var result = splineSampler.Evaluate(t);

        t = Mathf.Clamp01(result.GetPercent());

        // Treats the points as spread evenly over t: with 10 points and t = 0.43, CeilToInt gives
        // index 5 and the floor index is 4.
        int ceilIndex = Mathf.CeilToInt(t * points.Count);
        float wrap = 0f;

        // Past the last point the upper neighbour wraps to point 0, and wrap adds 1 to its t so
        // the blend spans the 1-to-0 seam, e.g. 10 points and t = 0.95 pair point 9 with point 0.
        if (ceilIndex >= points.Count)
        {
            ceilIndex = 0;
            wrap = 1f;
        }

        // When the upper index is 0, the lower neighbour is the last point.
        int floorIndex = ceilIndex - 1;
        if (floorIndex < 0)
        {
            floorIndex += points.Count;
        }

        var p1 = points[ceilIndex];
        var p2 = points[floorIndex];

        float percent = (p1.t + wrap - t) / (p1.t + wrap - p2.t);

        // Slerp blends the offsets' direction and length separately, unlike the straight linear
        // blend in GetOffset.
        Vector3 offset = Vector3.Slerp(p1.offset, p2.offset, percent);

        return result.GetPosition() + offset;
    }

    private Vector3 GetOffset(float t)
    {
        if (points == null || points.Count == 0)
        {
            return Vector3.zero;
        }

        if (t < 0f)
        {
            t = 0f;
        }
        else if (t > 1f)
        {
            t = 1f;
        }

        // Truncating and adding 1 differs from GetPointFromPath at exact multiples: with 10
        // points, t = 0.4 gives index 5 here but 4 there.
        int ceilIndex = (int)(t * points.Count) + 1;
        float wrap = 0f;

        // t = 1 gives an index one past the end, so it wraps to point 0 with wrap = 1.
        if (ceilIndex >= points.Count)
        {
            ceilIndex = 0;
            wrap = 1f;
        }

        int floorIndex = ceilIndex - 1;
        if (floorIndex < 0)
        {
            floorIndex += points.Count;
        }

        AIPathPoint p1 = points[ceilIndex];
        AIPathPoint p2 = points[floorIndex];

        float percent = (p1.t + wrap - t) / (p1.t + wrap - p2.t);


        // Linear blend: percent 0 (t at p1.t) gives p1's offset and percent 1 (t at p2.t) gives
        // p2's.
        return p1.offset + (p2.offset - p1.offset) * percent;
    }

    private void OnDrawGizmos()
    {
        if (points == null || points.Count == 0)
        {
            return;
        }

        if (!splineSampler)
        {
            splineSampler = GetComponentInParent<SplineSampler>();
        }

        if (!splineSampler)
        {
            return;
        }

        // Each curve is drawn from 1000 samples; the loop stops at i = 999, so the last segment
        // ends just short of t = 1.
        int resolution = 1000;

        if (showPoints)
        {
            foreach (var p in points)
            {
                Gizmos.color = Color.blue;
                Gizmos.DrawSphere(p.position, 1f);

                Gizmos.color = Color.cyan;
                var result = splineSampler.Evaluate(p.t);
                Gizmos.DrawSphere(result.GetPosition(), 1f);

                Gizmos.color = Color.green;
                Gizmos.DrawLine(p.position, result.GetPosition());

                Gizmos.color = Color.magenta;
                // The magenta line shows the spline's right vector, 5 units long.
                Gizmos.DrawLine(result.GetPosition(), result.GetPosition() + result.GetRight() * 5f);
            }
        }

        if (showBestPath)
        {
            if (!canDraw)
            {
                return;
            }

            Gizmos.color = Color.magenta;

            Vector3 lastPoint = GetPointFromPath(0f);

            for (int i = 1; i < resolution; i++)
            {
                float t = i / (float)resolution;

                Vector3 point = GetPointFromPath(t);

                Gizmos.DrawLine(lastPoint, point);

                lastPoint = point;
            }
        }

        if (showWorstPath)
        {
            if (!canDraw)
            {
                return;
            }

            Gizmos.color = Color.black;

            // Subtracts the offset instead of adding it, tracing the mirror side that
            // GetAdjustedTarget reaches at difficulty 0 with no extra offset.
            Vector3 lastPoint = splineSampler.Evaluate(0f).GetPosition() - GetOffset(0f);

            for (int i = 1; i < resolution; i++)
            {
                float t = i / (float)resolution;

                Vector3 point = splineSampler.Evaluate(t).GetPosition() - GetOffset(t);

                Gizmos.DrawLine(lastPoint, point);

                lastPoint = point;
            }
        }
    }
}
