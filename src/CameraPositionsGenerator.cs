/*
 * At start, walks the scene's default spline from 0 to 1 in random steps, recording one raised
 * point beside the road at each step.
 */
using System.Collections.Generic;
using UnityEngine;
using static SceneReferences;

public class CameraPositionsGenerator : MonoBehaviour
{
    public float minDistance = 50, maxDistance = 100;
    public List<Vector3> positions = new List<Vector3>();
    public float distanceFromRoad = 10;
    public float height = 10;

    private SplineSampler splineSampler;
    private float splinePercent, distance;
    private float splineLength;
    private Vector3 position;
    private MySplineResult result;

    private void Start()
    {
        splineSampler = Instance.defaultSplineSampler;
        splineLength = splineSampler.SplineLength;
        GeneratePositions();
    }

    private void GeneratePositions()
    {
        while (splinePercent <= 1)
        {
            position = Vector3.zero;
            result = splineSampler.Evaluate(splinePercent, true);
            position = result.GetPosition();
            // Random.Range(-1, 1) yields -1 or 0, and Mathf.Sign(0) is 1, so the offset falls on
            // either side along the horizontal perpendicular.
            position += Mathf.Sign(Random.Range(-1, 1)) * distanceFromRoad * Vector3.Cross(result.GetDirection(), Vector3.up) + height * Vector3.up;
            positions.Add(position);
            distance = Random.Range(minDistance, maxDistance);
            // Converts the step to a spline fraction; for example, 75 on a spline 1000 long adds
            // 0.075.
            splinePercent += distance / splineLength;
        }
    }
}
