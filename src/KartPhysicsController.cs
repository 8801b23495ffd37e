/*
 * Moves a kart by hand on a Rigidbody. Velocity is kept in a private field and integrated here,
 * and the Rigidbody's own velocity and angular velocity are zeroed each step. DoPhysicsStep reads
 * the wheel contacts, applies gravity, aligns the kart to the ground and plans a target pose.
 * DoFinalMove or DoFinalMoveSimple then commits that pose, and ManualFixedUpdate applies surface
 * multipliers, acceleration, sideways friction and the speed cap to the velocity used by the next
 * step. Collision callbacks and the impact methods change the same velocity, and each step writes
 * interpolation endpoints for an InterpolateData component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KartPhysicsController : MonoBehaviour
{
	/// <summary>
	/// Sideways velocity divided by speed, so roughly -1..1; for velocity (3,0,4) and right (1,0,0)
	/// it is 3/5.001 ≈ 0.6.
	/// </summary>
	private float sidewaysSpeedSigned;

	/// <summary>
	/// Blended ground normal, set only while grounded in DoPhysicsStep; LimitSpeed and ApplyGravity
	/// read it, and it keeps its last value while airborne.
	/// </summary>
	private Vector3 groundNormal;

	private Rigidbody rb;

	public LayerMask enviroRaycastLayers;

	private KartPhysicsSettings physicsSettings;

	private DriftController driftController;

	private MultiplayerCar multiplayerCar;

	/// <summary>
	/// Sums squared speed once per local step, without multiplying by time; the getters return half
	/// of it.
	/// </summary>
	private float distanceDriven;

	private float distanceDrifted;

	private bool isLocal;

	private Transform kartTransform;

	private InterpolateData interpolate;

	/// <summary>
	/// Pose at the end of the previous step, used as the interpolation start.
	/// </summary>
	private Vector3 oldPosition;

	private Vector3 oldVelocity;

	private Quaternion oldRotation;

	/// <summary>
	/// Set by any contact in the collision callbacks and cleared collisionResetTime seconds after
	/// the last one.
	/// </summary>
	private bool colliding;

	private float collisionTimer;

	private bool engineRunning;

	/// <summary>
	/// Override surface state: the timer is reset each step a wheel touches such a surface and
	/// counts down in ApplyFriction only while grounded.
	/// </summary>
	private bool overrideSurface;

	private SurfaceDef currentOverrideSurface;

	private float overrideSurfaceTimer;

	public Vector3 transformUp;

	public Vector3 transformRight;

	public Vector3 transformForward;

	public Vector3 tireNormal;

	private int groundedTires;

	public Transform dynamicRoot;

	private bool hasDynamicRoot;

	public Vector3 velocityNormalized;

	private float velocityMagnitude;

	/// <summary>
	/// Surface multipliers cached by UpdateMultipliers for Accelerate and ApplyFriction.
	/// </summary>
	private float roadFrictionMultiplier;

	private float roadAccelerationMultiplier;

	/// <summary>
	/// Target pose planned by DoPhysicsStep and committed by DoFinalMove or DoFinalMoveSimple.
	/// </summary>
	private Quaternion finalRotation;

	private Vector3 positionTo;

	/// <summary>
	/// Kart-to-kart hit flag; it lasts 0.6 s after an impact and disables IsCollisionEnabled while
	/// set.
	/// </summary>
	private bool collidingKart;

	private float kartCollisionTimer;

	private WheelController frontRight;

	private WheelController frontLeft;

	private WheelController backRight;

	private WheelController backLeft;

	/// <summary>
	/// Scratch values reused by GetGroundNormal; no other method reads them.
	/// </summary>
	private Vector3 FR;

	private Vector3 FL;

	private Vector3 BR;

	private Vector3 BL;

	private Vector3 left;

	private Vector3 right;

	private Vector3 front;

	private Vector3 back;

	private Vector3 forward;

	private Vector3 groundRight;

	private float length;

	/// <summary>
	/// Raised from ManualFixedUpdate when the grounded flag differs from the previous step's.
	/// </summary>
	public event Action<bool> OnGroundStateChanged;

	private void Awake()
	{
		this.rb = base.GetComponent<Rigidbody>();
		this.physicsSettings = base.GetComponent<KartPhysicsSettings>();
		this.driftController = base.GetComponent<DriftController>();
		this.multiplayerCar = base.GetComponent<MultiplayerCar>();
		this.interpolate = base.GetComponent<InterpolateData>();
		// Only the local player's kart may trigger a reset from a RESET surface.
		this.isLocal = (this.multiplayerCar != null && this.multiplayerCar.Player != null && this.multiplayerCar.Player.IsMe);
		this.kartTransform = base.transform;
		this.kartTransform.rotation = this.rb.rotation;
		this.oldPosition = this.kartTransform.position;
		this.oldRotation = this.kartTransform.rotation;
		// Assumes the wheels list holds at least four entries in the order front-right,
		// front-left, back-right, back-left.
		this.frontRight = this.wheels[0];
		this.frontLeft = this.wheels[1];
		this.backRight = this.wheels[2];
		this.backLeft = this.wheels[3];
		this.UpdateValues();
	}

	public void StartEngine()
	{
		this.engineRunning = true;
	}

	public bool IsEngineRunning()
	{
		return this.engineRunning;
	}

	public void UpdateValues()
	{
		this.transformUp = this.kartTransform.up;
		this.transformRight = this.kartTransform.right;
		this.transformForward = this.kartTransform.forward;
	}

	public bool IsGrounded
	{
		get
		{
			return this.grounded;
		}
	}

	public int GroundedTireCount
	{
		get
		{
			return this.groundedTires;
		}
	}

	/// <summary>
	/// Counts grounded wheels and sums their contact normals and points for DoPhysicsStep.
	/// </summary>
	public void UpdateValuesBeforePhysics()
	{
		this.grounded = false;
		this.groundedTires = 0;
		this.avgGroundNormal = Vector3.zero;
		this.avgPosition = Vector3.zero;
		for (int i = 0; i < this.wheels.Count; i++)
		{
			WheelController.WheelData wheelData = this.wheels[i].wheelData;
			if (wheelData.grounded)
			{
				this.groundedTires++;
				this.grounded = true;
				this.avgGroundNormal.x = this.avgGroundNormal.x + wheelData.hitInfo.normal.x;
				this.avgGroundNormal.y = this.avgGroundNormal.y + wheelData.hitInfo.normal.y;
				this.avgGroundNormal.z = this.avgGroundNormal.z + wheelData.hitInfo.normal.z;
				this.avgPosition.x = this.avgPosition.x + wheelData.hitInfo.point.x;
				this.avgPosition.y = this.avgPosition.y + wheelData.hitInfo.point.y;
				this.avgPosition.z = this.avgPosition.z + wheelData.hitInfo.point.z;
			}
		}
		this.avgGroundNormal = this.avgGroundNormal.normalized;
		// With no grounded tires this divides by zero, but avgPosition is read only while
		// grounded, when the count is at least one.
		this.avgPosition /= (float)this.groundedTires;
	}

	public void ManualFixedUpdate(float fixedDeltaTime)
	{
		// Snapshot taken before this step changes velocity, so GetOldVelocity returns the value
		// from before the step.
		this.oldVelocity = this.velocity;
		// Must run before Accelerate, which reads the acceleration multiplier it caches.
		this.UpdateMultipliers(fixedDeltaTime);
		if (this.engineRunning)
		{
			this.Accelerate(fixedDeltaTime);
		}
		this.ApplyFriction(fixedDeltaTime);
		this.LimitSpeed(fixedDeltaTime);
		this.UpdateVelocity();
		this.UpdateCollisionState(fixedDeltaTime);
		this.UpdateInterpolation();
		// Saved after the interpolation endpoints are written, so the next step interpolates from
		// this step's end pose.
		this.oldPosition = this.rb.position;
		this.oldRotation = this.rb.rotation;
		if (this.previousGrounded != this.IsGrounded && this.OnGroundStateChanged != null)
		{
			this.OnGroundStateChanged(this.IsGrounded);
		}
		this.previousGrounded = this.IsGrounded;
		if (this.multiplayerCar != null && this.multiplayerCar.Player.IsMe)
		{
			this.AddSimpleDrivenDistance();
			if (GameManager.gameType == GameType.DRIFT_CHALLENGE && this.driftController.IsDrifting())
			{
				this.AddDriftChallengeTime();
			}
		}
	}

	/// <summary>
	/// Collapses both interpolation endpoints onto the current pose, so there is no visible slide
	/// after a placement.
	/// </summary>
	public void InitInterpolation()
	{
		InterpolateData interpolateData = base.GetComponent<InterpolateData>();
		if (interpolateData != null)
		{
			interpolateData.interpolateRotationFrom = this.kartTransform.rotation;
			interpolateData.interpolateRotationTo = this.kartTransform.rotation;
			interpolateData.interpolatePositionFrom = this.kartTransform.position;
			interpolateData.interpolatePositionTo = this.kartTransform.position;
		}
		this.oldPosition = this.kartTransform.position;
		this.oldRotation = this.kartTransform.rotation;
	}

	public void UpdateInterpolation()
	{
		if (this.interpolate != null)
		{
			this.interpolate.interpolateRotationFrom = this.oldRotation;
			this.interpolate.interpolateRotationTo = this.rb.rotation;
			this.interpolate.interpolatePositionFrom = this.oldPosition;
			this.interpolate.interpolatePositionTo = this.rb.position;
		}
	}

	public void ResetInterPolation()
	{
		this.oldPosition = this.kartTransform.position;
		this.oldRotation = this.kartTransform.rotation;
	}

	public void UpdateMultipliers(float fixedDeltaTime)
	{
		// Each wheel contributes a quarter: airborne wheels count 1 toward speed and acceleration
		// but 0 toward friction.
		float speedMultiplierSum = 0f;
		float frictionMultiplier = 0f;
		float overrideFriction = 0f;
		float accelerationMultiplierSum = 0f;
		bool onDynamicSurface = false;
		for (int i = 0; i < this.wheels.Count; i++)
		{
			WheelController wheelController = this.wheels[i];
			if (wheelController.IsGrounded)
			{
				if (wheelController.wheelData.isDynamic)
				{
					// With several dynamic surfaces the last grounded one is stored, but the
					// parent changes only on entering or leaving.
					this.dynamicRoot = wheelController.wheelData.dynamicRoot;
					onDynamicSurface = true;
				}
				SurfaceDef surfaceDef = wheelController.wheelData.GetSurfaceDef();
				speedMultiplierSum += surfaceDef.speedMultiplier;
				if (this.isLocal && surfaceDef.surfaceID == SurfaceDef.SurfaceID.RESET)
				{
					base.GetComponent<KartResetController>().ResetToTrack();
				}
				if (surfaceDef.overrideSurface)
				{
					this.overrideSurface = true;
					this.overrideSurfaceTimer = surfaceDef.overrideSurfaceLength;
					this.currentOverrideSurface = surfaceDef;
					overrideFriction = surfaceDef.frictionMultiplier;
				}
				frictionMultiplier += surfaceDef.frictionMultiplier;
				accelerationMultiplierSum += surfaceDef.accelerationMultiplier;
			}
			else
			{
				speedMultiplierSum += 1f;
				accelerationMultiplierSum += 1f;
			}
		}
		if (onDynamicSurface && !this.hasDynamicRoot)
		{
			// Parents the kart to the moving surface while keeping its world pose, so it rides
			// along with it.
			this.kartTransform.SetParent(this.dynamicRoot, true);
			this.hasDynamicRoot = true;
		}
		if (!onDynamicSurface && this.hasDynamicRoot)
		{
			this.dynamicRoot = null;
			this.kartTransform.SetParent(null, true);
			this.hasDynamicRoot = false;
		}
		// For example, two wheels on a surface with speed multiplier 0.6 and two airborne give
		// (0.6+0.6+1+1)*0.25 = 0.8.
		this.groundSpeedMultiplierTo = speedMultiplierSum * 0.25f;
		// Eases toward the target; at a 0.02 s step it closes 4% of the gap per step.
		this.groundSpeedMultiplier = Mathf.Lerp(this.groundSpeedMultiplier, this.groundSpeedMultiplierTo, fixedDeltaTime * 2f);
		if (this.overrideSurface)
		{
			// The blend factor is 0 while the timer is full, giving the override friction, and
			// rises to 1 as the timer runs out, giving the averaged surface friction.
			frictionMultiplier = Mathf.Lerp(overrideFriction, frictionMultiplier * 0.25f, 1f - this.overrideSurfaceTimer / this.currentOverrideSurface.overrideSurfaceLength);
		}
		else
		{
			// An offroadBoostMultiplier of 0 keeps the surface value and 1 ignores the surface
			// entirely.
			frictionMultiplier = Mathf.Lerp(frictionMultiplier * 0.25f, 1f, this.physicsSettings.offroadBoostMultiplier);
		}
		this.roadFrictionMultiplier = frictionMultiplier;
		this.roadAccelerationMultiplier = Mathf.Lerp(accelerationMultiplierSum * 0.25f, 1f, this.physicsSettings.offroadBoostMultiplier);
	}

	public bool IsColliding()
	{
		return this.colliding;
	}

	public void UpdateCollisionState(float fixedDeltaTime)
	{
		// The kart-hit timer counts down from 0.6, while the contact timer counts up from 0 and is
		// reset by every contact.
		if (this.collidingKart)
		{
			this.kartCollisionTimer -= fixedDeltaTime;
			if (this.kartCollisionTimer <= 0f)
			{
				this.collidingKart = false;
			}
		}
		if (this.colliding)
		{
			this.collisionTimer += fixedDeltaTime;
			if (this.collisionTimer >= this.collisionResetTime)
			{
				this.colliding = false;
			}
		}
	}

	public void UpdateVelocity()
	{
		this.velocityNormalized = this.velocity.normalized;
		// The 0.001 keeps the division below finite when the kart is at rest.
		this.velocityMagnitude = this.velocity.magnitude + 0.001f;
		this.sidewaysSpeedSigned = Vector3.Dot(this.velocity, this.transformRight) / this.velocityMagnitude;
		// With the engine off, the right and forward components are removed, leaving only motion
		// along the kart's up axis.
		if (!this.engineRunning)
		{
			Vector3 planarVelocity = Vector3.Project(this.velocity, this.transformRight) + Vector3.Project(this.velocity, this.transformForward);
			this.velocity -= planarVelocity;
		}
	}

	public float GetVelocityMagnitude()
	{
		return this.velocityMagnitude;
	}

	private void Accelerate(float fixedDeltaTime)
	{
		bool isGrounded = this.IsGrounded;
		// The float.Epsilon test treats any nonzero input as pressed.
		if (Mathf.Abs(this.physicsSettings.accelerationInput) > float.Epsilon)
		{
			float accelerationStep = fixedDeltaTime * this.physicsSettings.GetAcceleration(isGrounded) * this.GetRoadAccelerationMultiplier();
			this.velocity += this.transformForward * accelerationStep;
		}
		if (Mathf.Abs(this.physicsSettings.sidestepInput) > float.Epsilon)
		{
			float magnitude = fixedDeltaTime * Mathf.Abs(this.physicsSettings.GetSideStep(isGrounded));
			// Pushes mostly sideways with a slight forward bias: right (1,0,0) and forward (0,0,1)
			// give (0.8,0,0.2), normalized to about (0.97,0,0.24).
			this.velocity += (Vector3.Lerp(this.transformRight * Mathf.Sign(this.physicsSettings.sidestepInput), this.transformForward, 0.2f).normalized * magnitude);
		}
	}

	private void LimitSpeed(float fixedDeltaTime)
	{
		// Splits velocity into a part along the ground normal and a planar part; only the planar
		// part is capped.
		float velocityAlongNormal = this.velocity.x * this.groundNormal.x + this.velocity.y * this.groundNormal.y + this.velocity.z * this.groundNormal.z;
		float normalSqrLength = this.groundNormal.x * this.groundNormal.x + this.groundNormal.y * this.groundNormal.y + this.groundNormal.z * this.groundNormal.z;
		Vector3 normalVelocity = velocityAlongNormal / normalSqrLength * this.groundNormal;
		Vector3 planarVelocity = this.velocity - normalVelocity;
		float maxSpeed = this.GetMaxSpeed();
		float magnitude = planarVelocity.magnitude;
		if (magnitude > maxSpeed)
		{
			planarVelocity = planarVelocity / magnitude * maxSpeed;
			// Eases toward the cap by 18 times the timestep (0.36 at 0.02 s), so excess speed
			// decays over several steps, and the normal part is kept.
			this.velocity = Vector3.Lerp(this.velocity, planarVelocity + normalVelocity, fixedDeltaTime * 18f);
		}
	}

	private void AddDriftChallengeTime()
	{
		// Counts wheels on drift-challenge areas and reports that count each drifting step.
		int driftChallengeWheels = 0;
		for (int i = 0; i < this.wheels.Count; i++)
		{
			if (this.wheels[i].wheelData.isDriftChallenge)
			{
				driftChallengeWheels++;
			}
		}
		MonoSingleton<RaceController>.Instance.AddChallengeTime(driftChallengeWheels, GameType.DRIFT_CHALLENGE);
	}

	private void AddSimpleDrivenDistance()
	{
		float sqrMagnitude = this.velocity.sqrMagnitude;
		this.distanceDriven += sqrMagnitude;
		if (this.driftController.IsDrifting())
		{
			this.distanceDrifted += sqrMagnitude;
		}
	}

	public float GetDistanceDriven()
	{
		return this.distanceDriven * 0.5f;
	}

	public float GetDistanceDrifted()
	{
		return this.distanceDrifted * 0.5f;
	}

	public float GetMaxSpeed()
	{
		return this.physicsSettings.GetMaxSpeed() * this.GetRoadSpeedMultiplier();
	}

	public float GetSpeedT()
	{
		// Uses the full speed, including the vertical part, and the cap is eased in, so this can
		// exceed 1.
		return this.velocity.magnitude / this.GetMaxSpeed();
	}

	public bool HasOverrideSurface()
	{
		return this.overrideSurface;
	}

	public SurfaceDef GetOverrideSurface()
	{
		return this.currentOverrideSurface;
	}

	public void ApplyFriction(float fixedDeltaTime)
	{
		Vector3 sideDirection = this.transformRight;
		float sidewaysSpeed = Vector3.Dot(this.velocity, sideDirection);
		float frictionLimitSpeed = this.physicsSettings.GetMaxSpeed() * this.physicsSettings.frictionLimit;
		float sidewaysCorrection = 0f;
		if (this.IsGrounded)
		{
			// Below the limit the whole sideways speed is the correction; at a 0.02 s step the
			// factor of 50 makes it 1, so sideways motion is cancelled in one step.
			if (Mathf.Abs(sidewaysSpeed) < frictionLimitSpeed)
			{
				sidewaysCorrection = sidewaysSpeed;
			}
			else
			{
				sidewaysCorrection = sidewaysSpeed * this.physicsSettings.GetFriction(true);
			}
			// Both branches apply the same road friction multiplier; the override branch also runs
			// the override timer down.
			if (this.overrideSurface && this.currentOverrideSurface != null)
			{
				sidewaysCorrection *= this.GetRoadFrictionMultiplier();
				this.overrideSurfaceTimer -= fixedDeltaTime;
				if (this.overrideSurfaceTimer <= 0f)
				{
					this.overrideSurface = false;
				}
			}
			else
			{
				sidewaysCorrection *= this.GetRoadFrictionMultiplier();
			}
		}
		else
		{
			// In the air, surface multipliers do not apply.
			sidewaysCorrection = sidewaysSpeed * this.physicsSettings.GetFriction(false);
		}
		// The factor 50 scales per-step friction to a 50 Hz step.
		this.velocity -= sideDirection * (sidewaysCorrection * fixedDeltaTime * 50f);
	}

	public bool IsOffroad()
	{
		for (int i = 0; i < this.wheels.Count; i++)
		{
			// True if any grounded wheel is on a surface that does not allow a normal drift start.
			if (this.wheels[i].IsGrounded && !this.wheels[i].wheelData.GetSurfaceDef().canStartDriftNormal)
			{
				return true;
			}
		}
		return false;
	}

	public float GetRoadFrictionMultiplier()
	{
		return this.roadFrictionMultiplier;
	}

	public float GetRoadSpeedMultiplier()
	{
		// Blends the eased ground speed multiplier toward 1 by offroadBoostMultiplier.
		return Mathf.Lerp(this.groundSpeedMultiplier, 1f, this.physicsSettings.offroadBoostMultiplier);
	}

	public float GetRoadAccelerationMultiplier()
	{
		return this.roadAccelerationMultiplier;
	}

	public void ApplyGravity(float fixedDeltaTime)
	{
		float gravity = this.physicsSettings.gravity * this.physicsSettings.gravityMultiplier;
		if (this.IsGrounded)
		{
			// Applies gravity along the bisector of world up and the ground normal; on flat ground
			// this equals the airborne case.
			this.velocity += (Vector3.up + this.groundNormal).normalized * (gravity * fixedDeltaTime);
			return;
		}
		this.velocity.y = this.velocity.y + gravity * fixedDeltaTime;
	}

	public Vector3 GetPositionTo()
	{
		return this.positionTo;
	}

	public void SetPositionTo(Vector3 pos)
	{
		this.positionTo = pos;
	}

	public void DoPhysicsStep(float fixedDeltaTime)
	{
		this.UpdateValuesBeforePhysics();
		this.ApplyGravity(fixedDeltaTime);
		this.finalRotation = this.kartTransform.rotation;
		// Plans the move from the current transform, including the decaying collision push.
		this.positionTo = this.kartTransform.position + this.velocity * fixedDeltaTime + this.collisionVelocity * fixedDeltaTime;
		float steerAngle = this.physicsSettings.GetSteering(this.IsGrounded) * fixedDeltaTime;
		if (!this.engineRunning)
		{
			steerAngle = 0f;
		}
		Quaternion rotation = this.kartTransform.rotation;
		if (this.IsGrounded)
		{
			int groundedTireCount = this.GroundedTireCount;
			this.tireNormal = this.GetGroundNormal();
			// With all four tires grounded, the tire-plane normal is trusted 70%; otherwise it is
			// mixed 50/50 with the averaged contact normal.
			if (groundedTireCount == 4)
			{
				this.groundNormal = Vector3.Lerp(this.avgGroundNormal, this.tireNormal, 0.7f).normalized;
			}
			else
			{
				this.groundNormal = Vector3.Lerp(this.avgGroundNormal, this.tireNormal, 0.5f).normalized;
			}
			// Alignment strength grows with contact: one tire gives 0.4375 and four give 1.
			float alignRate = 0.25f + (float)groundedTireCount / 4f * 0.75f;
			// Keeps the kart's right axis and makes the ground normal its up axis.
			Quaternion groundAlignedRotation = Quaternion.LookRotation(Vector3.Cross(this.transformRight, this.groundNormal), this.groundNormal);
			// Scales correction by the misalignment up to 50°: at 10°, t = 0.2, and with four
			// tires the slerp fraction is 0.1.
			float t = Mathf.Clamp(Quaternion.Angle(rotation, groundAlignedRotation) / 50f, 0f, 1f);
			this.finalRotation = (Quaternion.Slerp(rotation, groundAlignedRotation, 0.5f * alignRate * t) * Quaternion.Euler(new Vector3(0f, steerAngle, 0f)));
			// Distances are measured from the plane through the averaged contact points, positive
			// on the normal side.
			Plane plane = new Plane(this.groundNormal, this.avgPosition);
			float distanceToPoint = plane.GetDistanceToPoint(this.positionTo);
			float springStrength = 2f * this.physicsSettings.acceleration;
			if (distanceToPoint < this.physicsSettings.hardHitDistance)
			{
				float normalSpeed = Vector3.Dot(this.velocity, this.groundNormal);
				if (normalSpeed < 0f)
				{
					// Removes only velocity into the ground and keeps velocity away from it.
					this.velocity -= this.groundNormal * normalSpeed;
				}
				Vector3 pushOut = (this.physicsSettings.hardHitDistance - distanceToPoint) * this.groundNormal * 1f;
				Vector3 pushedPosition = this.positionTo + pushOut;
				// Pushes the planned position back up toward hardHitDistance, moving at most
				// |gravity*gravityMultiplier*dt*0.08| per step.
				this.positionTo = Vector3.MoveTowards(this.positionTo, pushedPosition, Mathf.Abs(this.physicsSettings.gravity * this.physicsSettings.gravityMultiplier * fixedDeltaTime * 0.08f));
			}
			else if (distanceToPoint < this.physicsSettings.smoothHitDistance)
			{
				this.positionTo = this.rb.position + this.velocity * fixedDeltaTime + this.collisionVelocity * fixedDeltaTime;
				float smoothDistance = this.physicsSettings.smoothHitDistance * 1f;
				// Quadratic spring: at half of smoothHitDistance the factor is 0.25.
				float springFactor = Mathf.Pow((smoothDistance - distanceToPoint) / smoothDistance, 2f);
				float normalDamping = Vector3.Dot(this.velocity, this.groundNormal) * 0.4f;
				float springPush = springFactor * fixedDeltaTime * springStrength;
				float pushFloor = fixedDeltaTime * springStrength * 0.35f;
				// The net push may pull toward the ground by up to pushFloor; anything stronger is
				// skipped for this step.
				if (springPush - normalDamping > -pushFloor)
				{
					this.velocity += this.groundNormal * (springPush - normalDamping);
				}
			}
		}
		else
		{
			Vector3 flatForward = this.transformForward;
			flatForward.y = 0f;
			this.finalRotation = (Quaternion.Slerp(rotation, Quaternion.LookRotation(flatForward.normalized, Vector3.up), fixedDeltaTime * 0.8f) * Quaternion.Euler(new Vector3(0f, steerAngle, 0f)));
		}
		// Zeroed so the physics engine does not move the kart on its own between manual steps.
		this.rb.velocity = Vector3.zero;
		this.rb.angularVelocity = Vector3.zero;
		// The push decays by 5% per step and is dropped once its speed falls below about 2.24
		// (squared magnitude 5).
		this.collisionVelocity *= 0.95f;
		if (this.collisionVelocity.sqrMagnitude < 5f)
		{
			this.collisionVelocity = Vector3.zero;
		}
	}

	public void ApplyCollisionImpact(Vector3 velocityImpact)
	{
		this.collidingKart = true;
		this.kartCollisionTimer = 0.6f;
		// An impact pointing backward is turned into a purely sideways push of the same size,
		// toward the side it leans; Mathf.Sign gives +1 for exactly 0.
		if (Vector3.Dot(velocityImpact, this.kartTransform.forward) < 0f)
		{
			float sideSign = Mathf.Sign(Vector3.Dot(velocityImpact, this.kartTransform.right));
			this.velocity *= 0.9f;
			this.collisionVelocity = this.kartTransform.right * sideSign * velocityImpact.magnitude;
			return;
		}
		this.velocity *= 0.9f;
		this.collisionVelocity = velocityImpact;
	}

	public void ApplyCollisionImpact2(Vector3 impactVelocity)
	{
		this.collidingKart = true;
		this.kartCollisionTimer = 0.6f;
		// Unlike ApplyCollisionImpact, the impact is subtracted directly and no decaying push is
		// set.
		this.velocity = this.velocity * 0.9f - impactVelocity;
	}

	public bool IsCollisionEnabled()
	{
		// Ghost players never collide.
		return !this.collidingKart && !this.multiplayerCar.Player.IsGhost;
	}

	private Vector3 CheckEnvironmentRaycast(Vector3 posTo)
	{
		// Only above speed 60 does a linecast check, from the hit collider along this step's move,
		// for environment hits.
		if (this.velocityMagnitude > 60f)
		{
			Vector3 position = this.physicsSettings.hitCollider.transform.position;
			Vector3 moveDelta = posTo - base.transform.position;
			Vector3 castEnd = position + moveDelta;
			RaycastHit raycastHit;
			if (Physics.Linecast(position, castEnd, out raycastHit, (int)this.enviroRaycastLayers, QueryTriggerInteraction.Ignore))
			{
				// Stops 2.3 units before the hit point along the move direction and halves the
				// velocity.
				posTo = raycastHit.point - moveDelta.normalized * 2.3f;
				this.velocity *= 0.5f;
				return posTo;
			}
		}
		return posTo;
	}

	public void DoFinalMove()
	{
		this.positionTo = this.CheckEnvironmentRaycast(this.positionTo);
		// The AI follow offset is added here and not stored in positionTo.
		this.rb.MovePosition(this.positionTo + this.aiTightFollow);
		this.rb.MoveRotation(this.finalRotation);
		this.rb.velocity = Vector3.zero;
		this.rb.angularVelocity = Vector3.zero;
		this.UpdateValues();
	}

	public void DoFinalMoveSimple()
	{
		// Writes the pose directly, with no environment check and no AI follow offset.
		this.rb.position = (this.kartTransform.position = this.positionTo);
		this.rb.rotation = (this.kartTransform.rotation = this.finalRotation);
		this.rb.velocity = Vector3.zero;
		this.rb.angularVelocity = Vector3.zero;
		this.UpdateValues();
	}

	public void SetAiTightFollow(Vector3 tightFollow)
	{
		this.aiTightFollow = tightFollow;
	}

	public void OnCollisionEnter(Collision collision)
	{
		foreach (ContactPoint contactPoint in collision.contacts)
		{
			// Ignores contacts with the player layer and contacts the kart is already moving away
			// from, then removes the velocity into the surface.
			if (!(contactPoint.otherCollider.gameObject.layer == LayerMask.NameToLayer("player")) && Vector3.Dot(this.velocity, contactPoint.normal) <= 0f)
			{
				Vector3 normalVelocity = Vector3.Project(this.velocity, contactPoint.normal);
				this.velocity -= normalVelocity;
				if (this.velocity.magnitude > this.GetMaxSpeed() * this.physicsSettings.collisionPenaltyThreshold)
				{
					float magnitude = normalVelocity.magnitude;
					float pushingMax = 0.99f;
					float minPenalty = 0.5f;
					float t = magnitude / this.GetMaxSpeed();
					// Penalizes only wall-like contacts, more than 60° from the kart's up; losing
					// half the max speed gives t = 0.5 and a factor of 0.745, while a head-on hit
					// at max speed gives 0.5.
					if (Mathf.Abs(Vector3.Dot(this.transformUp, contactPoint.normal)) < 0.5f)
					{
						this.velocity *= Mathf.Lerp(pushingMax, minPenalty, t);
					}
				}
			}
			// Marks a collision for every contact, including player-layer ones.
			this.colliding = true;
			this.collisionTimer = 0f;
		}
	}

	/// <summary>
	/// Repeats the OnCollisionEnter handling for each contact while touching continues.
	/// </summary>
	public void OnCollisionStay(Collision collision)
	{
		foreach (ContactPoint contactPoint in collision.contacts)
		{
			if (!(contactPoint.otherCollider.gameObject.layer == LayerMask.NameToLayer("player")) && Vector3.Dot(this.velocity, contactPoint.normal) <= 0f)
			{
				Vector3 normalVelocity = Vector3.Project(this.velocity, contactPoint.normal);
				this.velocity -= normalVelocity;
				if (this.velocity.magnitude > this.GetMaxSpeed() * this.physicsSettings.collisionPenaltyThreshold)
				{
					float magnitude = normalVelocity.magnitude;
					float pushingMax = 0.99f;
					float minPenalty = 0.5f;
					float t = magnitude / this.GetMaxSpeed();
					if (Mathf.Abs(Vector3.Dot(this.transformUp, contactPoint.normal)) < 0.5f)
					{
						this.velocity *= Mathf.Lerp(pushingMax, minPenalty, t);
					}
				}
			}
			this.colliding = true;
			this.collisionTimer = 0f;
		}
	}

	/// <summary>
	/// Averages the two side edges into a forward vector and the front and back edges into a right
	/// vector. Their cross product is the tire-plane up, for example (0,1,0) for a flat square. The
	/// result is not normalized, and it is zero if the edges collapse.
	/// </summary>
	public Vector3 GetGroundNormal()
	{
		this.FR = this.frontRight.wheelData.hitInfo.point;
		this.FL = this.frontLeft.wheelData.hitInfo.point;
		this.BR = this.backRight.wheelData.hitInfo.point;
		this.BL = this.backLeft.wheelData.hitInfo.point;
		this.left.x = this.FL.x - this.BL.x;
		this.left.y = this.FL.y - this.BL.y;
		this.left.z = this.FL.z - this.BL.z;
		this.right.x = this.FR.x - this.BR.x;
		this.right.y = this.FR.y - this.BR.y;
		this.right.z = this.FR.z - this.BR.z;
		this.front.x = this.FR.x - this.FL.x;
		this.front.y = this.FR.y - this.FL.y;
		this.front.z = this.FR.z - this.FL.z;
		this.back.x = this.BR.x - this.BL.x;
		this.back.y = this.BR.y - this.BL.y;
		this.back.z = this.BR.z - this.BL.z;
		this.forward = this.left + this.right;
		this.length = this.forward.x * this.forward.x + this.forward.y * this.forward.y + this.forward.z * this.forward.z;
		if (this.length > float.Epsilon)
		{
			this.length = Mathf.Sqrt(this.length);
			this.forward.x = this.forward.x / this.length;
			this.forward.y = this.forward.y / this.length;
			this.forward.z = this.forward.z / this.length;
		}
		else
		{
			this.forward = Vector3.zero;
		}
		this.groundRight = this.front + this.back;
		this.length = this.groundRight.x * this.groundRight.x + this.groundRight.y * this.groundRight.y + this.groundRight.z * this.groundRight.z;
		if (this.length > float.Epsilon)
		{
			this.length = Mathf.Sqrt(this.length);
			this.groundRight.x = this.groundRight.x / this.length;
			this.groundRight.y = this.groundRight.y / this.length;
			this.groundRight.z = this.groundRight.z / this.length;
		}
		else
		{
			this.groundRight = Vector3.zero;
		}
		// Cross(-right, forward) equals Cross(forward, right), which points up in Unity's
		// left-handed axes.
		return Vector3.Cross(-this.groundRight, this.forward);
	}

	public Vector3 GetGroundForward()
	{
		WheelController frontRightWheel = this.wheels[0];
		WheelController frontLeftWheel = this.wheels[1];
		WheelController backRightWheel = this.wheels[2];
		WheelController backLeftWheel = this.wheels[3];
		Vector3 leftEdge = frontLeftWheel.wheelData.hitInfo.point - backLeftWheel.wheelData.hitInfo.point;
		Vector3 rightEdge = frontRightWheel.wheelData.hitInfo.point - backRightWheel.wheelData.hitInfo.point;
		// Same forward vector as GetGroundNormal, without the zero-length guard.
		return (leftEdge + rightEdge).normalized;
	}

	public Vector3 GetVelocity()
	{
		return this.velocity;
	}

	public Vector3 GetOldVelocity()
	{
		return this.oldVelocity;
	}

	public void SetVelocity(Vector3 newVelocity)
	{
		this.velocity = newVelocity;
	}

	public float GetSidewaysSpeed()
	{
		return this.sidewaysSpeedSigned;
	}

	public void Reset()
	{
		// Clears only the steering velocity; the collision push keeps decaying on its own.
		this.velocity = Vector3.zero;
	}

	private Vector3 velocity = Vector3.zero;

	private Vector3 collisionVelocity = Vector3.zero;

	/// <summary>
	/// Order matters: Awake and GetGroundForward read indices 0 to 3 by position.
	/// </summary>
	public List<WheelController> wheels = new List<WheelController>();

	/// <summary>
	/// Starts true, so a kart that is airborne on the first step raises OnGroundStateChanged.
	/// </summary>
	private bool previousGrounded = true;

	private float collisionResetTime = 0.5f;

	private bool grounded = true;

	private Vector3 avgGroundNormal = Vector3.up;

	private Vector3 avgPosition = Vector3.zero;

	private float groundSpeedMultiplier = 1f;

	private float groundSpeedMultiplierTo = 1f;

	private Vector3 aiTightFollow = Vector3.zero;
}
