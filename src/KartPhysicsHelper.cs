/*
 * Runs one kart's physics step in two phases. PhysicsStep updates the wheels and drift, plans the
 * move with DoPhysicsStep and records the start position and velocity. FinalMove or
 * FinalMoveSimple then commits the move and updates velocity for the next step.
 */
using UnityEngine;

public class KartPhysicsHelper : MonoBehaviour
{
	private void Awake()
	{
		this.kartPhysics = base.GetComponent<KartPhysicsController>();
		this.multiplayerCar = base.GetComponent<MultiplayerCar>();
		this.driftController = base.GetComponent<DriftController>();
		this.kartTransform = base.transform;
	}

	private void Start()
	{
	}

	private void Update()
	{
	}

	public void PhysicsStep(float fixedDeltaTime)
	{
		this.kartPositionFrom = this.kartPhysics.transform.position;
		for (int i = 0; i < this.kartPhysics.wheels.Count; i++)
		{
			this.kartPhysics.wheels[i].ManualFixedUpdate();
		}
		this.driftController.ManualFixedUpdate(fixedDeltaTime);
		this.kartPhysics.DoPhysicsStep(fixedDeltaTime);
		this.kartVelocity = this.kartPhysics.GetVelocity();
		// The part of the planned move not explained by velocity, such as ground and collision
		// pushes.
		this.offset = this.kartPhysics.GetPositionTo() - this.kartPositionFrom - this.kartVelocity * fixedDeltaTime;
	}

	public void FinalMove(float fixedDeltaTime)
	{
		this.kartPhysics.DoFinalMove();
		this.kartPhysics.ManualFixedUpdate(fixedDeltaTime);
	}

	public void FinalMoveSimple(float fixedDeltaTime)
	{
		this.kartPhysics.DoFinalMoveSimple();
		this.kartPhysics.ManualFixedUpdate(fixedDeltaTime);
	}

	/// <summary>
	/// Only advances collision timers, with no movement.
	/// </summary>
	public void MultiplayerUpdate(float fixedDeltaTime)
	{
		this.kartPhysics.UpdateCollisionState(fixedDeltaTime);
	}

	public Vector3 GetTarget(float t)
	{
		// Straight-line extrapolation from the step's start position, with t in seconds.
		return this.kartPositionFrom + this.kartVelocity * t;
	}

	public float kartRadius = 0.5f;

	[HideInInspector]
	public Vector3 collisionNormal;

	[HideInInspector]
	public float collisionT = 1.1f;

	[HideInInspector]
	public KartPhysicsHelper collider;

	public bool ignoreCollision;

	[HideInInspector]
	public KartPhysicsController kartPhysics;

	[HideInInspector]
	public MultiplayerCar multiplayerCar;

	[HideInInspector]
	public Transform kartTransform;

	[HideInInspector]
	public Vector3 kartVelocity = Vector3.zero;

	[HideInInspector]
	public Vector3 kartPositionFrom = Vector3.zero;

	[HideInInspector]
	public DriftController driftController;

	private Vector3 offset = Vector3.zero;
}
