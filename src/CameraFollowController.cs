/*
 * Moves a kart camera rig each physics step according to one of six modes: a trailing follow, an
 * orbit that blends into follow, a timed scripted path, and three spectator modes that are
 * re-picked every 8 seconds. The setters SetPath, SetOrbit, SetFollow and SetSpectate change
 * currentMode and seed that mode's state, which FixedUpdate then advances. After each step,
 * UpdateInterpolation writes the previous and current pose into the rig's InterpolateData, so
 * oldPosition and oldRotation must always hold the last written pose. While a reset started by
 * InitReset is running, FixedUpdate skips every mode and eases the camera toward a pose behind the
 * kart's respawn point. Boost events from the target's KartBoostController drive the FOV widening
 * and the speed particles in LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraFollowController : MonoBehaviour {
	/// <summary>
	/// Assigned in Awake, so the most recently awakened controller overwrites it.
	/// </summary>
	public static CameraFollowController Instance;
	/// <summary>
	/// Found among the children in Awake; LateUpdate lerps its field of view toward the
	/// boost-dependent target.
	/// </summary>
	public Camera cam {
		get;
		private set;
	}
	public AnimationCurve boostCurve;
	//set default initial variable values here
	public Vector3 targetOffset = new Vector3(0, 1.3f, -5);
	/// <summary>
	/// Only y and z are read. Follow position = focus + camera forward * z + up * y, so the default
	/// z of -5 puts the camera 5 units back along its own view direction.
	/// </summary>
	public Vector3 offset = new Vector3(0, 1.3f, -5);
	/// <summary>
	/// Roll in degrees per unit of smoothed sideways speed; a smoothed value of 0.5 gives a 5
	/// degree roll at the default.
	/// </summary>
	public float driftRotateAngle = 10;
	/// <summary>
	/// Per-second lerp factor for position; at 20 with a 0.02 s step the camera closes 40% of the
	/// remaining gap each step.
	/// </summary>
	public float stickiness = 20;
	public float rotationSpeed = 7;
	/// <summary>
	/// Blend weight between the kart's forward (0) and the direction from camera to focus (1).
	/// </summary>
	public float forwardLookLerp = 0.7F;
	public float normalFOV = 55;
	public float boostFOV = 65;
	public ParticleSystem speedParticles;
	/// <summary>
	/// Distance in track units ahead along the spline; it becomes a percent by dividing by the
	/// spline length.
	/// </summary>
	public float lookAtPlayerOffset = 16;
	public float lookAtPlayerDistance = 7;
	public float lookAtPlayerYOffset = 3;
	public float resetTime = 1;
	/// <summary>
	/// Overwritten by SetPath; the path percent is pathTimer / pathTime.
	/// </summary>
	private float pathTime = 2.5F;
	private CameraMode currentMode = CameraMode.PATH;

	//editor debug variables
	private bool useFixedUpdate = true;

	private List<Vector3> spectateTrackPositions;

	private LapCheck lapCheck;
	private MyInterpolateController targetInterpolateController;
	private KartPhysicsController physicsController;

	private Vector3 spectateTarget;
	private Vector3 camDirection;
	private Quaternion toRotation;
	private SplineSampler splineSampler;

	/// <summary>
	/// Spline percent used by LOOK_AT_PLAYER on the previous step. SetLookAtPlayer overwrites it
	/// when a target exists.
	/// </summary>
	private float prevCamPercent = 10;

	//local working variables
	public Transform target = null;
	public CameraPathHelper pathHelper;
	public List<CameraMode> spectatorCameraModes;
	[HideInInspector]
	public bool isReseting = false;
	private float pathTimer = 0;
	/// <summary>
	/// Kart-local unit direction the spectator follow camera swings from, toward spectateAxisTo.
	/// </summary>
	private Vector3 spectateAxis = Vector3.up;
	private Vector3 spectateAxisTo = Vector3.up;
	private bool spectating;
	private float resetTimer = 0;
	private Vector3 resetFromPosition;
	private Vector3 resetToPosition;
	private Quaternion resetFromRotation;
	private Quaternion resetToRotation;
	private Vector3 kartResetPosition;
	private Quaternion kartResetRotation;
	private Vector3 oldPosition;
	private Quaternion oldRotation;
	/// <summary>
	/// Set to -1 when SPECTATE_TRACK is entered, so the first nearest-point search never matches
	/// and always moves the camera.
	/// </summary>
	private int lastClosestPointIndex = 100;
	private float sidewaysLerp;
	private float orbTimer;
	private float spectateTimer;
	/// <summary>
	/// Number of active boosts per type. Starts increment it and ends decrement it, so overlapping
	/// boosts of one type stack.
	/// </summary>
	private Dictionary<BoostType, int> boosting = new Dictionary<BoostType, int>();
	private float spectateTrackTimer;
	private float boostIntensity;

	public void SetGhostCamera(bool value) {
	}

	/// <summary>
	/// Snaps the camera to the path start, facing the path's look target. With firstInit true,
	/// UpdateInterpolation collapses the from-pose onto this pose; otherwise the rig blends from
	/// the last written pose to the path start.
	/// </summary>
	public void SetPath(CameraPathHelper newPath, float time, bool firstInit = false) {
		currentMode = CameraMode.PATH;
		pathHelper = newPath;
		pathTimer = 0;
		pathTime = time;
		float percent = 0;
		transform.position = pathHelper.GetPosition(percent);
		Vector3 lookTarget = pathHelper.GetLookTarget(percent);
		transform.rotation = Quaternion.LookRotation((lookTarget - transform.position).normalized, Vector3.up); ;
		UpdateInterpolation(firstInit);
	}

	public void SetOrbit() {
		currentMode = CameraMode.ORB;
		orbTimer = 0;
	}

	public void SetFollow(bool setPosition = false) {
		currentMode = CameraMode.FOLLOW;
		spectating = false;
		if (setPosition) {
			Vector3 focusPosition = target.position + new Vector3(0, targetOffset.y, 0);
			// The follow position depends on transform.forward, and the rotation depends on that
			// position, so repeating the pair 20 times lets the pose settle before
			// ResetInterpolation removes any blend from the old pose.
			for (int i = 0; i < 20; i++) {
				Vector3 followPosition = focusPosition + transform.forward * offset.z + new Vector3(0, offset.y, 0);
				transform.position = followPosition;
				Quaternion followRotation =
					Quaternion.LookRotation(
						Vector3.Lerp(target.forward,
							(focusPosition - transform.position).normalized
						, forwardLookLerp), Vector3.up);
				transform.rotation = followRotation;
			}
			ResetInterpolation();
		}
	}

	public void SetSpectate() {
		spectating = true;
		PickRandomSpectateMode();
	}

	public enum CameraMode {
		FOLLOW,
		ORB,
		PATH,
		SPECTATE_FOLLOW,
		SPECTATE_TRACK,
		LOOK_AT_PLAYER
	}

	private void PickRandomSpectateMode() {
		// The integer Random.Range excludes its upper bound, so index lies in [0, Count).
		int index = Random.Range(0, spectatorCameraModes.Count);
		if (currentMode != spectatorCameraModes[index] || spectatorCameraModes.Count == 1) {
			currentMode = spectatorCameraModes[index];
			// Each mode seeds its own state: new swing axes, an immediate look-at placement, or a
			// cleared track timer and point index.
			if (currentMode == CameraMode.SPECTATE_FOLLOW) {
				SetNewSpectateFollow();
			} else if (currentMode == CameraMode.LOOK_AT_PLAYER) {
				SetLookAtPlayer();
			} else if (currentMode == CameraMode.SPECTATE_TRACK) {
				spectateTrackTimer = 0;
				lastClosestPointIndex = -1;
			}

		} else {
			// A repeat pick of the current mode rolls again; a single entry restarts its mode
			// instead, and an empty list throws on the index.
			PickRandomSpectateMode();
		}
	}

	private void SetNewSpectateFollow() {
		// insideUnitCircle gives x,y in the unit disk; y moves to z for a horizontal direction,
		// then a downward y in (-0.5, 0] is added before normalizing. For example, (0, -0.3, 1)
		// normalizes to about (0, -0.29, 0.96); scaled by offset.z * 1.5 = -7.5, it puts the
		// camera about 2.2 units up and 7.2 units back in kart space.
		spectateAxis = Random.insideUnitCircle; spectateAxis.z = spectateAxis.y; spectateAxis.y = -Random.Range(0, 0.5F); spectateAxis.Normalize();
		spectateAxisTo = Random.insideUnitCircle; spectateAxisTo.z = spectateAxisTo.y; spectateAxisTo.y = -Random.Range(0, 0.5F); spectateAxisTo.Normalize();
	}

	/// <summary>
	/// Places the camera once: it projects the kart onto the spline near its lap percent and moves
	/// lookAtPlayerOffset units ahead. The camera then sits lookAtPlayerDistance from the kart
	/// toward that spline point, raised by lookAtPlayerYOffset. splineSampler is assigned in Start,
	/// so this needs Start to have run.
	/// </summary>
	private void SetLookAtPlayer() {
		if (target != null) {
			// Components are fetched lazily in case no SetTarget call cached them for an
			// inspector-assigned target.
			if (targetInterpolateController == null) {
				targetInterpolateController = target.GetComponentInChildren<MyInterpolateController>();
			}
			if (lapCheck == null) {
				lapCheck = target.GetComponent<LapCheck>();
			}
			if (physicsController == null) {
				physicsController = target.GetComponent<KartPhysicsController>();
			}
			spectateTarget = targetInterpolateController.GetPosition();
			float camPercent = GetSpectateTargetPercent(lapCheck.GetSplineData().GetPercent());
			// Example: splineLength 800 and an offset of 16 add 0.02, so a percent of 0.99 becomes
			// 1.01 and wraps to 0.01. Only a single wrap is handled.
			camPercent += lookAtPlayerOffset / lapCheck.splineLength;
			if (camPercent > 1) camPercent -= 1;
			else if (camPercent < 0) camPercent += 1;
			prevCamPercent = camPercent;
			Vector3 look = (splineSampler.Evaluate(camPercent).GetPosition() - spectateTarget).normalized * lookAtPlayerDistance;
			transform.position = spectateTarget + look + lookAtPlayerYOffset * Vector3.up;
			transform.LookAt(spectateTarget);
		}
	}

	private void Awake() {
		Instance = this;
		cam = GetComponentInChildren<Camera>();
	}

	public void Start() {
		oldPosition = transform.position;
		oldRotation = transform.rotation;
		// Candidate spectator positions come from a CameraPositionsGenerator on the same object.
		spectateTrackPositions = GetComponent<CameraPositionsGenerator>().positions;
		splineSampler = SceneReferences.Instance.defaultSplineSampler;
		// Hooks boost events for a target assigned in the inspector; SetTarget handles later
		// changes.
		AttachEvents();
	}

	private void OnDestroy() {
		// Removes the handlers from the current target's boost controller.
		DetachEvents();
	}

	/// <summary>
	/// Requires a KartBoostController on the target. Each attach adds one more subscription, so
	/// SetTarget detaches before switching.
	/// </summary>
	public void AttachEvents() {
		if (target != null) {
			KartBoostController boostController = target.GetComponent<KartBoostController>();
			boostController.OnBoostStart += OnBoostStart;
			boostController.OnBoostEnd += OnBoostEnd;
			boostController.OnBoostUpdate += OnBoostUpdate;
		}
	}

	public void DetachEvents() {
		if (target != null) {
			KartBoostController boostController = target.GetComponent<KartBoostController>();
			boostController.OnBoostStart -= OnBoostStart;
			boostController.OnBoostEnd -= OnBoostEnd;
			boostController.OnBoostUpdate -= OnBoostUpdate;
		}
	}
	/// <summary>
	/// Detaches from the old target first, so the old kart's boost events stop feeding the counts,
	/// then caches the new target's components.
	/// </summary>
	public void SetTarget(GameObject newTarget) {
		DetachEvents();
		target = newTarget.transform;
		targetInterpolateController = target.GetComponentInChildren<MyInterpolateController>();
		lapCheck = target.GetComponent<LapCheck>();
		physicsController = target.GetComponent<KartPhysicsController>();
		AttachEvents();
	}

	/// <summary>
	/// Starts an eased camera move to a pose behind the respawn point; the kart itself is placed
	/// only when the ease finishes. Example: dir (0,0,1), offset.y 1.3, offset.z -5 and
	/// targetOffset.y 1.3 give (0,-1.3,1) normalized, about (0,-0.79,0.61), times -5 =
	/// (0,3.96,-3.05). Adding the focus height and 2.6 gives respawn + (0,7.86,-3.05).
	/// </summary>
	public void InitReset(Vector3 resetToPos, Quaternion resetToRot, Vector3 dir) {
		isReseting = true;
		resetTimer = 0;
		kartResetPosition = resetToPos;
		kartResetRotation = resetToRot;
		resetFromPosition = transform.position;
		Vector3 focusPosition = kartResetPosition + new Vector3(0, targetOffset.y, 0);
		resetToPosition = focusPosition + (dir + new Vector3(0, offset.y * -1, 0)).normalized * offset.z + new Vector3(0, targetOffset.y + offset.y, 0);
		resetFromRotation = transform.rotation;
		resetToRotation = Quaternion.LookRotation((focusPosition - resetToPosition).normalized, Vector3.up);

		// Both interpolation controllers stay disabled until InterpolateCameraToReset completes
		// and re-enables them.
		target.GetComponentInChildren<MyInterpolateController>().enabled = false;
		GetComponentInChildren<MyInterpolateController>().enabled = false;
	}

	public void FixedUpdate() {
		// The reset takes priority over every camera mode and skips UpdateInterpolation until it
		// ends.
		if (isReseting) {
			InterpolateCameraToReset();
			return;
		}
		if (useFixedUpdate == false) {
			return;
		}
		if (spectating) {
			spectateTimer += Time.fixedDeltaTime;
			// Spectator modes are re-picked every 8 seconds. The return also skips this step's
			// UpdateInterpolation.
			if (spectateTimer >= 8) {
				spectateTimer = 0;
				PickRandomSpectateMode();
				return;
			}
		}

		if (currentMode == CameraMode.ORB) {
			if (target != null) {
				// The orbit start is 4 right, 2 up and 1 forward in the kart's local frame.
				Vector3 orbPosition = target.position + target.TransformDirection(new Vector3(4, 2, 1));
				Quaternion orbRotation = Quaternion.LookRotation((target.position - orbPosition).normalized, Vector3.up);
				Vector3 focusPosition = target.position + new Vector3(0, targetOffset.y, 0);
				// Uses the current, partly blended camera forward, so the follow end of the blend
				// moves as t grows.
				Vector3 followPosition = focusPosition + transform.forward * offset.z + new Vector3(0, offset.y, 0);
				Quaternion followRotation =
					Quaternion.LookRotation(
						Vector3.Lerp(target.forward,
							(focusPosition - transform.position).normalized
						, forwardLookLerp), Vector3.up);
				orbTimer += Time.fixedDeltaTime;
				// The orbit blends from a side view into the follow pose over 1.5 seconds from
				// SetOrbit.
				float t = Mathf.Clamp01(orbTimer / (1.5F));
				transform.position = Vector3.Lerp(orbPosition, followPosition, t);
				transform.rotation = Quaternion.Slerp(orbRotation, followRotation, t);

			}
		} else if (currentMode == CameraMode.FOLLOW) {  //regular camera mode
			if (target != null) {
				// Focuses on the kart's interpolation target rather than its transform.
				Vector3 focusPosition = target.GetComponent<InterpolateData>().interpolatePositionTo + new Vector3(0, targetOffset.y, 0);
				Vector3 followPosition = focusPosition + transform.forward * offset.z + new Vector3(0, offset.y, 0);
				transform.position = Vector3.Lerp(transform.position,
					followPosition,
					stickiness * Time.fixedDeltaTime);
				Quaternion followRotation =
					Quaternion.LookRotation(
						Vector3.Lerp(target.forward,
							(focusPosition - transform.position).normalized
						, forwardLookLerp), Vector3.up);
				float sideways;
				// A squared speed above 100 means faster than 10 units per second; slower karts
				// get no drift roll.
				if (target.GetComponent<KartPhysicsController>().GetVelocity().sqrMagnitude > 100) {
					sideways = target.GetComponent<KartPhysicsController>().GetSidewaysSpeed();
				} else {
					sideways = 0;
				}
				// Smooths the sideways speed at 8 per second, so the roll eases in and out instead
				// of jumping.
				sidewaysLerp = Mathf.Lerp(sidewaysLerp, sideways, Time.fixedDeltaTime * 8);
				// Rolls around the camera's view axis by the smoothed sideways speed times
				// driftRotateAngle.
				followRotation *= Quaternion.Euler(new Vector3(0, 0, sidewaysLerp * driftRotateAngle));
				followRotation = Quaternion.Slerp(transform.rotation, followRotation,
					rotationSpeed * Time.fixedDeltaTime);

				transform.rotation = followRotation;
			}
		} else if (currentMode == CameraMode.SPECTATE_FOLLOW) {  //spectator follow cam
			if (target != null) {
				Vector3 focusPosition = target.GetComponent<InterpolateData>().interpolatePositionTo + new Vector3(0, targetOffset.y, 0);
				// Vector3.Angle returns degrees but RotateTowards takes radians; a max magnitude
				// delta of 0 keeps the axis at unit length.
				float angle = Vector3.Angle(spectateAxis, spectateAxisTo) * Mathf.Deg2Rad;
				// The swing grows by 12% per second of spectateTimer, so it reaches 96% of the
				// angle at the 8 second re-pick.
				float swingAngle = Mathf.Clamp01(spectateTimer * 0.12f) * angle;
				Vector3 swungAxis = Vector3.RotateTowards(spectateAxis, spectateAxisTo, swingAngle, 0f);
				Vector3 worldAxis = target.TransformDirection(swungAxis);
				// Sits 1.5 times the normal follow distance from the focus.
				Vector3 followPosition = focusPosition + worldAxis * offset.z * 1.5f + new Vector3(0, offset.y, 0);
				transform.position = Vector3.Lerp(transform.position,
					followPosition,
					stickiness * Time.fixedDeltaTime);
				Quaternion followRotation = Quaternion.LookRotation((focusPosition - transform.position).normalized, Vector3.up);

				transform.rotation = followRotation;
			}
		} else if (currentMode == CameraMode.PATH) {
			if (pathHelper != null) {
				pathTimer += Time.fixedDeltaTime;
				// Percent stops at 1, so the camera rests at the path end after pathTime. A
				// pathTime of 0 gives +infinity, which clamps to 1 and jumps straight to the end.
				float percent = Mathf.Clamp01(pathTimer / pathTime);
				Vector3 followPosition = pathHelper.GetPosition(percent);
				transform.position = Vector3.Lerp(transform.position, followPosition, 20 * Time.fixedDeltaTime);
				Vector3 lookTarget = pathHelper.GetLookTarget(percent);
				transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation((lookTarget - transform.position).normalized, Vector3.up), Time.fixedDeltaTime * 15);
			}
		} else if (currentMode == CameraMode.SPECTATE_TRACK) {
			if (target != null) {
				if (targetInterpolateController == null) {
					targetInterpolateController = target.GetComponentInChildren<MyInterpolateController>();
				}
				spectateTarget = targetInterpolateController.GetPosition();
				// Every 2 seconds the camera jumps to the precomputed position nearest the kart's
				// spline point; between jumps it only turns to track the kart. Inside FixedUpdate,
				// Unity reports Time.deltaTime as the fixed step.
				if (spectateTrackTimer > 2) {
					//find the nearest track point and set the position;
					float closestDist = float.MaxValue;
					float tempDist;
					int newClosestPointIndex = 0;

					if (lapCheck == null) {
						lapCheck = target.GetComponent<LapCheck>();
					}

					for (int i = 0; i < spectateTrackPositions.Count; i++) {
						// Squared distances are enough for choosing the minimum and avoid a square
						// root. With an empty list the index stays 0 and the later indexing
						// throws.
						tempDist = Vector3.SqrMagnitude(spectateTrackPositions[i] - lapCheck.GetSplineData().GetPosition());
						if (tempDist < closestDist) {
							closestDist = tempDist;
							newClosestPointIndex = i;
						}
					}
					// The camera moves only when the nearest point changes, so it holds a fixed
					// vantage while the kart stays in one region.
					if (lastClosestPointIndex != newClosestPointIndex) {
						lastClosestPointIndex = newClosestPointIndex;
						transform.position = spectateTrackPositions[newClosestPointIndex];
						transform.LookAt(spectateTarget);
					}
					spectateTrackTimer = 0;
				} else {
					camDirection = (spectateTarget - transform.position).normalized;
					toRotation = Quaternion.LookRotation(camDirection, Vector3.up);
					transform.rotation = Quaternion.Slerp(transform.rotation, toRotation, 10 * Time.deltaTime);
					spectateTrackTimer += Time.deltaTime;
				}
			}
		} else if (currentMode == CameraMode.LOOK_AT_PLAYER) {
			// Relies on targetInterpolateController and lapCheck having been cached by SetTarget
			// or SetLookAtPlayer.
			if (target != null && SceneReferences.Instance.defaultSplineSampler != null) {
				spectateTarget = targetInterpolateController.GetPosition();
				float camPercent = GetSpectateTargetPercent(lapCheck.GetSplineData().GetPercent());
				camPercent += lookAtPlayerOffset / lapCheck.splineLength;
				if (camPercent > 1) camPercent -= 1;
				else if (camPercent < 0) camPercent += 1;
				// Smoothing applies only when the new percent is less than 0.2 behind the previous
				// one. A wrap from 0.99 to 0.01 fails the test (0.21 < 0.99), so the camera snaps
				// across the start line instead of sweeping back around the whole track.
				if (camPercent + 0.2F > prevCamPercent) {
					camPercent = Mathf.Lerp(prevCamPercent, camPercent, 5 * Time.fixedDeltaTime);
				}
				prevCamPercent = camPercent;
				Vector3 look = (splineSampler.Evaluate(camPercent).GetPosition() - spectateTarget).normalized * lookAtPlayerDistance;
				transform.position = spectateTarget + look + lookAtPlayerYOffset * Vector3.up;
				transform.LookAt(spectateTarget);
			}
		}
		// Records this step's pose as the interpolation target and the previous pose as its
		// source.
		UpdateInterpolation();
	}

	public void LateUpdate() {
		// With useFixedUpdate off, the same modes run per rendered frame; FOLLOW then uses the
		// kart's transform and has no speed gate on the drift roll.
		if (useFixedUpdate == false) {
			if (currentMode == CameraMode.ORB) {
				if (target != null) {
					Vector3 orbPosition = target.position + target.TransformDirection(new Vector3(4, 2, 1));
					Quaternion orbRotation = Quaternion.LookRotation((target.position - orbPosition).normalized, Vector3.up);
					Vector3 focusPosition = target.position + new Vector3(0, targetOffset.y, 0);
					Vector3 followPosition = focusPosition + transform.forward * offset.z + new Vector3(0, offset.y, 0);
					Quaternion followRotation =
						Quaternion.LookRotation(
							Vector3.Lerp(target.forward,
								(focusPosition - transform.position).normalized
							, forwardLookLerp), Vector3.up);
					orbTimer += Time.deltaTime;
					float t = Mathf.Clamp01(orbTimer / (1.5F));
					transform.position = Vector3.Lerp(orbPosition, followPosition, t);
					transform.rotation = Quaternion.Slerp(orbRotation, followRotation, t);
				}
			} else if (currentMode == CameraMode.FOLLOW) {  //regular camera mode
				if (target != null) {
					Vector3 focusPosition = target.position + new Vector3(0, targetOffset.y, 0);
					Vector3 followPosition = focusPosition + transform.forward * offset.z + new Vector3(0, offset.y, 0);
					transform.position = Vector3.Lerp(transform.position,
						followPosition,
						stickiness * Time.deltaTime);
					Quaternion followRotation =
						Quaternion.LookRotation(
							Vector3.Lerp(target.forward,
								(focusPosition - transform.position).normalized
							, forwardLookLerp), Vector3.up);
					float sideways = target.GetComponent<KartPhysicsController>().GetSidewaysSpeed();
					sidewaysLerp = Mathf.Lerp(sidewaysLerp, sideways, Time.deltaTime * 8);
					followRotation *= Quaternion.Euler(new Vector3(0, 0, sidewaysLerp * driftRotateAngle));
					followRotation = Quaternion.Slerp(transform.rotation, followRotation,
						rotationSpeed * Time.deltaTime);

					transform.rotation = followRotation;
				}
			} else if (currentMode == CameraMode.SPECTATE_FOLLOW) {
				if (targetInterpolateController == null) {
					targetInterpolateController = target.GetComponentInChildren<MyInterpolateController>();
				}
				if (target != null) {
					spectateTimer += Time.fixedDeltaTime;
					if (spectateTimer >= 8) {
						SetSpectate();
					}
					Vector3 focusPosition = target.GetComponent<InterpolateData>().interpolatePositionTo + new Vector3(0, targetOffset.y, 0);
					float angle = Vector3.Angle(spectateAxis, spectateAxisTo) * Mathf.Deg2Rad;
					float swingAngle = Mathf.Clamp01(spectateTimer * 0.12f) * angle;
					Vector3 swungAxis = Vector3.RotateTowards(spectateAxis, spectateAxisTo, swingAngle, 0f);
					Vector3 worldAxis = target.TransformDirection(swungAxis);
					Vector3 followPosition = focusPosition + worldAxis * offset.z * 1.5f + new Vector3(0, offset.y, 0);
					transform.position = Vector3.Lerp(transform.position,
						followPosition,
						stickiness * Time.deltaTime);
					Quaternion followRotation = Quaternion.LookRotation((focusPosition - transform.position).normalized, Vector3.up);

					transform.rotation = followRotation;
				}
			} else if (currentMode == CameraMode.PATH) {
				if (pathHelper != null) {
					pathTimer += Time.fixedDeltaTime;
					float percent = Mathf.Clamp01(pathTimer / pathTime);
					Vector3 followPosition = pathHelper.GetPosition(percent);
					transform.position = Vector3.Lerp(transform.position, followPosition, 20 * Time.deltaTime);
					Vector3 lookTarget = pathHelper.GetLookTarget(percent);
					transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation((lookTarget - transform.position).normalized, Vector3.up), Time.fixedDeltaTime * 15);
				}
			} else if (currentMode == CameraMode.SPECTATE_TRACK) {
				if (target != null) {
					if (targetInterpolateController == null) {
						targetInterpolateController = target.GetComponentInChildren<MyInterpolateController>();
					}
					spectateTarget = targetInterpolateController.GetPosition();
					if (spectateTrackTimer > 2) {
						//find the nearest track point and set the position;
						float closestDist = float.MaxValue;
						float tempDist;
						int newClosestPointIndex = 0;

						if (lapCheck == null) {
							lapCheck = target.GetComponent<LapCheck>();
						}

						for (int i = 0; i < spectateTrackPositions.Count; i++) {
							tempDist = Vector3.SqrMagnitude(spectateTrackPositions[i] - lapCheck.GetSplineData().GetPosition());
							if (tempDist < closestDist) {
								closestDist = tempDist;
								newClosestPointIndex = i;
							}
						}
						if (lastClosestPointIndex != newClosestPointIndex) {
							lastClosestPointIndex = newClosestPointIndex;
							transform.position = spectateTrackPositions[newClosestPointIndex];
							transform.LookAt(spectateTarget);
						}
						spectateTrackTimer = 0;
					} else {
						camDirection = (spectateTarget - transform.position).normalized;
						toRotation = Quaternion.LookRotation(camDirection, Vector3.up);
						transform.rotation = Quaternion.Slerp(transform.rotation, toRotation, 10 * Time.deltaTime);
						spectateTrackTimer += Time.deltaTime;
					}
				}
			} else if (currentMode == CameraMode.LOOK_AT_PLAYER) {
				if (target != null && SceneReferences.Instance.defaultSplineSampler != null) {
					if (targetInterpolateController == null) {
						targetInterpolateController = target.GetComponentInChildren<MyInterpolateController>();
					}
					if (lapCheck == null) {
						lapCheck = target.GetComponent<LapCheck>();
					}
					if (physicsController == null) {
						physicsController = target.GetComponent<KartPhysicsController>();
					}
					spectateTarget = targetInterpolateController.GetPosition();
					float camPercent = GetSpectateTargetPercent(lapCheck.GetSplineData().GetPercent());
					camPercent += lookAtPlayerOffset / lapCheck.splineLength;
					if (camPercent > 1) camPercent -= 1;
					else if (camPercent < 0) camPercent += 1;
					if (camPercent + 0.2F > prevCamPercent) {
						camPercent = Mathf.Lerp(prevCamPercent, camPercent, 5 * Time.fixedDeltaTime);
					}
					prevCamPercent = camPercent;
					Vector3 look = (splineSampler.Evaluate(camPercent).GetPosition() - spectateTarget).normalized * lookAtPlayerDistance;
					transform.position = spectateTarget + look + lookAtPlayerYOffset * Vector3.up;
					transform.LookAt(spectateTarget);
				}
			}
			UpdateInterpolation();
		}
		// Example: normal 55, boost 65 and intensity 0.5 target 60 degrees; the camera approaches
		// that target at 4 per second.
		float camFOV = Mathf.Lerp(normalFOV, boostFOV, boostIntensity);
		var main = speedParticles.main;
		// Speed particles fade from black at no boost to white at full intensity.
		main.startColor = Color.Lerp(Color.black, Color.white, boostIntensity);
		cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, camFOV, Time.deltaTime * 4);
		if (IsBoosting()) {
			// Emits 0 to 2 particles per frame while any boost count is positive.
			speedParticles.Emit(Random.Range(0, 3));
		}
	}

	/// <summary>
	/// Projects spectateTarget onto the spline within ±5 track units of the given percent. With
	/// splineLength 500 the window is ±0.01. The window is clamped to [0,1] rather than wrapped
	/// near the start line.
	/// </summary>
	private float GetSpectateTargetPercent(float percent) {
		float subSegment = 5 / lapCheck.splineLength;
		if (SceneReferences.Instance.defaultSplineSampler == null) {
			return 0;
		}
		return splineSampler.Project(spectateTarget,
			Mathf.Clamp01(percent - subSegment),
			Mathf.Clamp01(percent + subSegment)).GetPercent();
	}


	private void InterpolateCameraToReset() {
		// On completion it places the kart and sets its interpolation from and to to the reset
		// pose, so it does not blend from its old location. It then re-enables both controllers,
		// resets the kart physics and pins the camera's interpolation to its current pose.
		if (resetTimer >= resetTime) {
			target.position = kartResetPosition;
			target.rotation = kartResetRotation;
			InterpolateData kartInterpolateData = target.GetComponentInChildren<InterpolateData>();
			kartInterpolateData.interpolatePositionFrom = kartResetPosition;
			kartInterpolateData.interpolatePositionTo = kartResetPosition;
			kartInterpolateData.interpolateRotationFrom = kartResetRotation;
			kartInterpolateData.interpolateRotationTo = kartResetRotation;

			isReseting = false;
			resetTimer = 0;
			target.GetComponentInChildren<MyInterpolateController>().enabled = true;
			GetComponentInChildren<MyInterpolateController>().enabled = true;
			target.GetComponent<KartPhysicsController>().ResetInterPolation();
			target.GetComponent<KartPhysicsController>().Reset();
			ResetInterpolation();
		} else {
			// Eases position and rotation with a sine in-out curve over resetTime, advancing by
			// fixed steps.
			float lerp = VallaNex.Easing.SineInOut(resetTimer / resetTime);
			transform.position = Vector3.Lerp(resetFromPosition, resetToPosition, lerp);
			transform.rotation = Quaternion.Lerp(resetFromRotation, resetToRotation, lerp);
			resetTimer += Time.fixedDeltaTime;
		}
	}

	/// <summary>
	/// Sets from and to to the current pose so the rig holds still, and stores it as the source for
	/// the next UpdateInterpolation.
	/// </summary>
	private void ResetInterpolation() {
		InterpolateData interpolateData = GetComponent<InterpolateData>();
		interpolateData.interpolateRotationFrom = transform.rotation;
		interpolateData.interpolateRotationTo = transform.rotation;
		interpolateData.interpolatePositionFrom = transform.position;
		interpolateData.interpolatePositionTo = transform.position;
		oldPosition = transform.position;
		oldRotation = transform.rotation;
	}

	/// <summary>
	/// From is the pose written last time and to is the current pose. instant collapses from onto
	/// to, for a cut with no blend.
	/// </summary>
	private void UpdateInterpolation(bool instant = false) {
		InterpolateData interpolateData = GetComponent<InterpolateData>();
		interpolateData.interpolateRotationFrom = oldRotation;
		interpolateData.interpolateRotationTo = transform.rotation;
		interpolateData.interpolatePositionFrom = oldPosition;
		interpolateData.interpolatePositionTo = transform.position;
		if (instant) {
			interpolateData.interpolateRotationFrom = transform.rotation;
			interpolateData.interpolatePositionFrom = transform.position;
		}
		oldPosition = transform.position;
		oldRotation = transform.rotation;
	}

	/// <summary>
	/// Counts overlapping starts: two starts and one end of the same type leave 1, so IsBoosting
	/// stays true.
	/// </summary>
	public void OnBoostStart(BoostType boostType) {
		if (!boosting.ContainsKey(boostType)) {
			boosting[boostType] = 1;
		} else {
			boosting[boostType]++;
		}
	}

	public void OnBoostUpdate(float boostIntensity) {
		// Written by the boost controller; LateUpdate reads it for FOV and particle colour.
		this.boostIntensity = boostIntensity;
	}

	/// <summary>
	/// True if any type has a positive count; an empty dictionary gives false.
	/// </summary>
	public bool IsBoosting() {
		bool isBoosting = false;
		foreach (KeyValuePair<BoostType, int> boost in boosting) {
			if (boost.Value > 0) {
				isBoosting = true;
				break;
			}
		}
		return isBoosting;
	}

	public void OnBoostEnd(BoostType boostType) {
		// An end for a type never started is ignored.
		if (boosting.ContainsKey(boostType)) {
			boosting[boostType]--;
		}
		// When no boost remains, intensity drops to 0, so the FOV returns to normal without
		// waiting for another update event.
		if (!IsBoosting()) {
			boostIntensity = 0f;
		}
	}
}
