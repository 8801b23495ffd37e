/*
 * Holds public start and end position and rotation pairs for interpolation.
 */
using UnityEngine;

public class InterpolateData : MonoBehaviour
{
	public Vector3 interpolatePositionFrom;

	public Quaternion interpolateRotationFrom;

	public Vector3 interpolatePositionTo;

	public Quaternion interpolateRotationTo;
}
