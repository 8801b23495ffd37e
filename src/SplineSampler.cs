/*
 * Builds a Catmull-Rom spline through control points and samples it once into a polyline, with the
 * running arc length stored at every sample. Every query goes through Sample, which fills the
 * cache only while samples is still null. After the first call, later changes to points, closed,
 * samplesPerSegment or the children are never picked up. Evaluate turns a percent into a distance.
 * Project scans the polyline segments for the point nearest a position. Both end in AtDistance,
 * which binary-searches the distances and interpolates between the two samples that bracket the
 * distance.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A Catmull-Rom spline through points (the list, or the children when the list is empty),
/// sampled once so percents are fractions of its length.
/// </summary>
public class SplineSampler : MonoBehaviour
{
    /// <summary>
    /// Used as given when not empty; the child fallback in Sample uses world positions instead.
    /// </summary>
    public List<Vector3> points = new List<Vector3>();
    public bool closed = true;
    /// <summary>
    /// Each segment contributes samples at t = k / samplesPerSegment for k from 0 up to
    /// samplesPerSegment - 1. Zero or a negative value adds no segment samples.
    /// </summary>
    public int samplesPerSegment = 8;

    /// <summary>
    /// Kept parallel to distances: distances[i] is the polyline length from samples[0] to
    /// samples[i], so it never decreases along the list.
    /// </summary>
    private List<Vector3> samples;
    private List<float> distances;
    private float length;

    /// <summary>
    /// Reading this triggers sampling. The value is the length of the sampled polyline, which is no
    /// longer than the curve itself.
    /// </summary>
    public float SplineLength
    {
        get
        {
            Sample();
            return length;
        }
    }

    private void Sample()
    {
        // Already sampled, so the cache is reused.
        if (samples != null)
        {
            return;
        }
        // Copies the list so that adding the child positions never alters points.
        List<Vector3> ctrl = new List<Vector3>(points);
        if (ctrl.Count == 0)
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                ctrl.Add(transform.GetChild(i).position);
            }
        }
        int n = ctrl.Count;
        samples = new List<Vector3>();
        distances = new List<float>();
        // A closed spline has one segment per point, the last one running back to the first; an
        // open spline has one fewer. With no points, closed gives 0 segments and open gives -1, so
        // the loop does not run.
        int segments = closed ? n : n - 1;
        for (int s = 0; s < segments; s++)
        {
            // Index wraps the neighbours on a closed spline and clamps them on an open one. For an
            // open spline of 4 points, segment 0 uses ctrl[0] as both p0 and p1.
            Vector3 p0 = ctrl[Index(s - 1, n)], p1 = ctrl[Index(s, n)], p2 = ctrl[Index(s + 1, n)], p3 = ctrl[Index(s + 2, n)];
            for (int k = 0; k < samplesPerSegment; k++)
            {
                float t = (float)k / samplesPerSegment;
                // The Catmull-Rom cubic yields exactly p1 at t = 0. Because t stays below 1, a
                // segment's end point is added as the next segment's start instead.
                samples.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t + (3f * p1 - p0 - 3f * p2 + p3) * t * t * t));
            }
        }
        if (n > 0)
        {
            // Appends the closing point, which is never reached inside the loop. It is the first
            // point when closed and the last point when open.
            samples.Add(closed ? ctrl[0] : ctrl[n - 1]);
        }
        length = 0f;
        for (int i = 0; i < samples.Count; i++)
        {
            // The first sample has distance 0, and each later sample adds its chord to the
            // previous sample.
            length += i > 0 ? Vector3.Distance(samples[i - 1], samples[i]) : 0f;
            distances.Add(length);
        }
    }

    private int Index(int i, int n)
    {
        // For closed, (i % n + n) % n keeps the index positive: i = -1 with n = 4 gives (-1 + 4) %
        // 4 = 3. For open, the index is clamped to the end points.
        return closed ? (i % n + n) % n : Mathf.Clamp(i, 0, n - 1);
    }

    /// <summary>
    /// A closed spline wraps percents outside 0..1 unless clamp is set.
    /// </summary>
    public MySplineResult Evaluate(float percent, bool clamp = false)
    {
        Sample();
        // Mathf.Repeat wraps the percent, so 1.25 becomes 0.25 and -0.25 becomes 0.75. An open
        // spline, or a closed one with clamp set, clamps the percent to 0..1 instead.
        percent = closed && !clamp ? Mathf.Repeat(percent, 1f) : Mathf.Clamp01(percent);
        return AtDistance(percent * length);
    }

    /// <summary>
    /// The point of the spline between the percents from and to that is nearest to position;
    /// precise looks between the samples too, otherwise the nearest sample is taken.
    /// </summary>
    public MySplineResult Project(Vector3 position, float from = 0f, float to = 1f, bool precise = false)
    {
        Sample();
        // from and to are fractions of the length and are not clamped here.
        float fromDistance = from * length, toDistance = to * length;
        float best = float.MaxValue, bestDistance = fromDistance;
        for (int i = 0; i < samples.Count - 1; i++)
        {
            // Skips segments that lie wholly before from or wholly after to.
            if (distances[i + 1] < fromDistance || distances[i] > toDistance)
            {
                continue;
            }
            float t = 0f;
            if (precise)
            {
                Vector3 segment = samples[i + 1] - samples[i];
                // Projects position onto the segment and clamps the result to the segment's ends.
                // The Max keeps a zero-length segment between duplicate samples from dividing by
                // zero.
                t = Mathf.Clamp01(Vector3.Dot(position - samples[i], segment) / Mathf.Max(segment.sqrMagnitude, 1e-6f));
            }
            // When precise is off, t stays 0, so the candidate is the segment's first sample at
            // distances[i].
            float d = distances[i] + t * (distances[i + 1] - distances[i]);
            Vector3 point = Vector3.Lerp(samples[i], samples[i + 1], t);
            // Only a segment that straddles the from or to boundary gets here. The candidate is
            // moved to the boundary and re-evaluated there.
            if (d < fromDistance || d > toDistance)
            {
                d = Mathf.Clamp(d, fromDistance, toDistance);
                point = AtDistance(d).position;
            }
            float sqr = (point - position).sqrMagnitude;
            if (sqr < best)
            {
                best = sqr;
                bestDistance = d;
            }
        }
        // When no segment passes the range test, for example with fewer than two samples, best
        // stays unset and the result is the point at from.
        return AtDistance(bestDistance);
    }

    private MySplineResult AtDistance(float d)
    {
        MySplineResult result = new MySplineResult();
        // With fewer than two samples, the result is the single sample or the transform's
        // position, with fixed axes; percent is not set here.
        if (samples.Count < 2)
        {
            result.position = samples.Count > 0 ? samples[0] : transform.position;
            result.direction = Vector3.forward;
            result.right = Vector3.right;
            return result;
        }
        int lo = 0, hi = samples.Count - 1;
        // Keeps distances[lo] <= d < distances[hi] where possible. For distances [0, 1, 3, 6] and
        // d = 2: mid 1 gives lo = 1, then mid 2 gives hi = 2. The search stops between samples 1
        // and 2, at fraction (2 - 1) / 2 = 0.5.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (distances[mid] <= d)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }
        // span is 0 between duplicate samples, and then the position is simply samples[lo].
        float span = distances[hi] - distances[lo];
        result.percent = length > 0f ? d / length : 0f;
        result.position = Vector3.Lerp(samples[lo], samples[hi], span > 0f ? (d - distances[lo]) / span : 0f);
        result.direction = (samples[hi] - samples[lo]).normalized;
        // Gives a horizontal right-hand axis. If direction is vertical or zero, the cross product
        // is zero and normalized leaves it as zero.
        result.right = Vector3.Cross(Vector3.up, result.direction).normalized;
        return result;
    }
}
