/*
 * Spins rotateRoot about its up axis from drag events sent by the kart or character helper, chosen
 * by rotationTarget. On release, the average of the latest drag velocities becomes a fling that
 * decays in LateUpdate. After resetRotationTime seconds with no drag input, the root eases back to
 * a default yaw.
 */
using System.Collections.Generic;
using UnityEngine;

public class RotationController : MonoBehaviour
{
	public enum RotationTargetType
	{
		NONE,
		KART,
		CHARACTER,
	}

	private List<float> velocities = new List<float>(10);

	public Transform rotateRoot;
	public float defaultAngle;
	public float rotateSpeed;
	public RotationTargetType rotationTarget;
	public float velocityMultiplier = 30f;

	bool rotating;
	float rotateAmount;
	float start;
	float end;

	float velocity;

	public float resetRotationTime = 2f;
	private float resetRotationTimer;
	[Range(0f, 1f)]
	public float resetRotationLerpValue = 0.1f;
	[Range(0f, 1f)]
	public float rotateInertia = 0.3f;

	Quaternion defaultRotation;
	private int velocitiesIndex;

	void Start()
	{
		if (rotationTarget == RotationTargetType.KART)
		{
			KartRotateHelper.OnBeginDrag += OnBeginDrag;
			KartRotateHelper.OnDrag += OnRotate;
			KartRotateHelper.OnDragEnd += OnEndDrag;
		}
		if (rotationTarget == RotationTargetType.CHARACTER)
		{
			CharacterRotateHelper.OnBeginDrag += OnBeginDrag;
			CharacterRotateHelper.OnDrag += OnRotate;
			CharacterRotateHelper.OnDragEnd += OnEndDrag;
		}

		// Keeps the starting x and z tilt and replaces only the yaw with defaultAngle.
		defaultRotation = Quaternion.Euler(rotateRoot.eulerAngles.x, defaultAngle, rotateRoot.eulerAngles.z);
	}
	/// <summary>
	/// Unsubscribing stops the static events from calling into this destroyed component.
	/// </summary>
	void OnDestroy()
	{
		if (rotationTarget == RotationTargetType.KART)
		{
			KartRotateHelper.OnBeginDrag -= OnBeginDrag;
			KartRotateHelper.OnDrag -= OnRotate;
			KartRotateHelper.OnDragEnd -= OnEndDrag;
		}
		if (rotationTarget == RotationTargetType.CHARACTER)
		{
			CharacterRotateHelper.OnBeginDrag -= OnBeginDrag;
			CharacterRotateHelper.OnDrag -= OnRotate;
			CharacterRotateHelper.OnDragEnd -= OnEndDrag;
		}
	}

	public void OnBeginDrag()
	{
		velocities = new List<float>();
	}
	public void OnRotate(float rotateAmount)
	{
		resetRotationTimer = 0f;
		// Turns the per-frame drag angle into a per-second rate for LateUpdate; the default
		// multiplier of 30 matches drag speed at 30 frames per second.
		velocity = rotateAmount * rotateSpeed * Time.deltaTime * velocityMultiplier;

		// Only four samples are kept: after four, slots 0 to 3 are overwritten in turn.
		if (velocities.Count < 4)
		{
			velocities.Add(velocity);
		}
		else
		{
			if (velocitiesIndex > 3)
				velocitiesIndex = 0;

			velocities[velocitiesIndex] = velocity;
			velocitiesIndex++;
		}
		rotateRoot.RotateAround(rotateRoot.position, -rotateRoot.up, rotateAmount * rotateSpeed * Time.deltaTime);
		rotating = true;
	}
	public void OnEndDrag()
	{
		velocity = GetAverageVelocity();
		rotating = false;
	}

	void LateUpdate()
	{
		if (!rotating)
		{
			// Counts from the last OnRotate call, because each drag move resets it to zero.
			resetRotationTimer += Time.deltaTime;

			if (resetRotationTimer < resetRotationTime)
			{
				// Scales velocity by rotateInertia per second regardless of frame rate, so 0.3
				// leaves 30% after one second.
				velocity *= Mathf.Pow(rotateInertia, Time.deltaTime);
				rotateRoot.RotateAround(rotateRoot.position, -rotateRoot.up, Time.deltaTime * velocity);
			}
			else
			{
				// Moves a fixed fraction each frame, so the return eases out at a speed that
				// depends on frame rate.
				rotateRoot.rotation = Quaternion.Slerp(rotateRoot.rotation, defaultRotation, resetRotationLerpValue);
			}
		}
	}

	private float GetAverageVelocity()
	{
		if (velocities.Count == 0)
			return 0f;

		float average = 0f;
		for (int i = 0; i < velocities.Count; ++i)
		{
			average += velocities[i];
		}
		return average / velocities.Count;
	}
}
