/*
 * Drives a kart's visual effects: drift smoke and spark particles, grass and sand dust from the
 * rear tires, and three boost effect objects. Init must run before the ManualFixedUpdate and
 * ManualLateUpdate calls, because it caches sibling components and subscribes to the boost
 * controller's events; OnDestroy removes those subscriptions. ManualFixedUpdate emits particles
 * each physics step through one shared EmitParams value, and ManualLateUpdate keeps the drift
 * particle systems at the rear tires. Boost events and the SetBoosting overloads all end in
 * SetBoost, which keeps a count per boost size so an effect object stays shown while any boost of
 * that size is on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KartEffectsController : MonoBehaviour
{
	private void Start()
	{
	}

	/// <summary>
	/// Guarded by the init flag so repeated calls never subscribe the handlers twice; the physics,
	/// drift and boost controllers must sit on this same GameObject.
	/// </summary>
	public void Init()
	{
		if (!this.init)
		{
			this.init = true;
			this.kartPhysics = base.GetComponent<KartPhysicsController>();
			this.driftController = base.GetComponent<DriftController>();
			this.boostController = base.GetComponent<KartBoostController>();
			this.kartVisibility = this.kartPhysics.GetComponentInChildren<KartVisibilityController>();
			this.boostController.OnBoostStart += this.OnBoostStart;
			this.boostController.OnBoostEnd += this.OnBoostEnd;
			this.boostController.OnSparkStateChanged += this.OnSparkStateChanged;
		}
	}

	private void OnDestroy()
	{
		// Null when Init never ran, in which case there is nothing to unsubscribe.
		if (this.boostController != null)
		{
			this.boostController.OnBoostStart -= this.OnBoostStart;
			this.boostController.OnBoostEnd -= this.OnBoostEnd;
			this.boostController.OnSparkStateChanged -= this.OnSparkStateChanged;
		}
	}

	/// <summary>
	/// While disabled, both update methods return at once, and boost start, boost end and spark
	/// changes are ignored; the SetBoosting overloads still apply.
	/// </summary>
	public void DisableGhost()
	{
		this.disabled = true;
	}

	public void EnableGhost()
	{
		this.disabled = false;
	}

	/// <summary>
	/// Scales only the alpha channel, e.g. particleColor's alpha 0.5 times the alpha field's
	/// initial 1 gives 0.5.
	/// </summary>
	public Color ColorAlpha(Color c)
	{
		c.a *= this.alpha;
		return c;
	}

	public void ManualFixedUpdate()
	{
		if (this.disabled)
		{
			return;
		}
		// Its parity thins the drift smoke below.
		this.frameCount++;
		Vector3 velocity = this.kartPhysics.GetVelocity();
		bool isDrifting = this.driftController.IsDrifting();
		if (isDrifting)
		{
			// SetActive is called only when the state actually differs, so a steady drift makes no
			// calls per step.
			if (!this.driftParticlesLeft.gameObject.activeSelf)
			{
				this.driftParticlesLeft.gameObject.SetActive(true);
			}
			if (!this.driftParticlesRight.gameObject.activeSelf)
			{
				this.driftParticlesRight.gameObject.SetActive(true);
			}
		}
		else
		{
			if (this.driftParticlesLeft.gameObject.activeSelf)
			{
				this.driftParticlesLeft.gameObject.SetActive(false);
			}
			if (this.driftParticlesRight.gameObject.activeSelf)
			{
				this.driftParticlesRight.gameObject.SetActive(false);
			}
		}
		// Random.Range with ints excludes the upper bound, so it gives 0 to 9 and only 6 to 9
		// pass; smoke therefore emits on every even step and on about 40% of odd ones, roughly 70%
		// of steps overall.
		if (isDrifting && (this.frameCount % 2 == 0 || UnityEngine.Random.Range(0, 10) > 5))
		{
			if (this.rearLeft.wheel.IsGrounded)
			{
				// Smoke starts 40% of the tire radius below the tire point and carries 60% of the
				// kart's velocity; every field is set here because particleParams is shared and
				// still holds the previous emission's values.
				this.particleParams.position = this.rearLeft.GetTirePositionLocal(new Vector3(0f, -this.rearLeft.tireRadius * 0.4f, 0f));
				this.particleParams.velocity = velocity * 0.6f;
				this.particleParams.startLifetime = UnityEngine.Random.Range(0.3f, 0.5f);
				this.particleParams.startSize = UnityEngine.Random.Range(1f, 1.5f);
				this.particleParams.rotation = 0f;
				this.particleParams.angularVelocity = 0f;
				this.particleParams.randomSeed = 0U;
				this.particleParams.startColor = this.ColorAlpha(this.particleColor);
				ParticleManager.ptr.smokeParticles.Emit(this.particleParams, 3);
			}
			if (this.rearRight.wheel.IsGrounded)
			{
				this.particleParams.position = this.rearRight.GetTirePositionLocal(new Vector3(0f, -this.rearRight.tireRadius * 0.4f, 0f));
				this.particleParams.velocity = velocity * 0.6f;
				this.particleParams.startLifetime = UnityEngine.Random.Range(0.3f, 0.5f);
				this.particleParams.startSize = UnityEngine.Random.Range(1f, 1.5f);
				this.particleParams.rotation = 0f;
				this.particleParams.angularVelocity = 0f;
				this.particleParams.randomSeed = 0U;
				this.particleParams.startColor = this.ColorAlpha(this.particleColor);
				ParticleManager.ptr.smokeParticles.Emit(this.particleParams, 3);
			}
			// sparkIndex stays -1 until OnSparkStateChanged gives a stage, and a non-negative
			// value must be a valid index into sparkDefs.
			if (this.sparkIndex >= 0)
			{
				if (this.rearLeft.wheel.IsGrounded)
				{
					// The Reset calls drop the position, velocity, rotation and angular overrides
					// left by the smoke emission, so sparks take those from the drift particle
					// system itself, which ManualLateUpdate places at the tire.
					this.particleParams.ResetAngularVelocity();
					this.particleParams.ResetRotation();
					this.particleParams.ResetPosition();
					this.particleParams.ResetVelocity();
					this.particleParams.ResetStartSize();
					this.particleParams.startLifetime = this.sparkDefs[this.sparkIndex].lifeTime;
					this.particleParams.startSize = this.sparkDefs[this.sparkIndex].size;
					this.particleParams.startColor = this.sparkDefs[this.sparkIndex].color;
					this.driftParticlesLeft.Emit(this.particleParams, 3);
				}
				if (this.rearRight.wheel.IsGrounded)
				{
					this.particleParams.ResetAngularVelocity();
					this.particleParams.ResetRotation();
					this.particleParams.ResetPosition();
					this.particleParams.ResetVelocity();
					this.particleParams.startLifetime = this.sparkDefs[this.sparkIndex].lifeTime;
					this.particleParams.startSize = this.sparkDefs[this.sparkIndex].size;
					this.particleParams.startColor = this.sparkDefs[this.sparkIndex].color;
					this.driftParticlesRight.Emit(this.particleParams, 3);
				}
			}
		}
		// Surface dust runs whether or not the kart drifts, one particle per step for each
		// grounded rear wheel on grass or sand.
		if (this.rearRight.wheel.IsGrounded)
		{
			SurfaceDef rightSurface = this.rearRight.wheel.wheelData.GetSurfaceDef();
			if (rightSurface.surfaceID == SurfaceDef.SurfaceID.GRASS)
			{
				this.particleParams.position = this.rearRight.GetTirePositionLocal(new Vector3(0f, -this.rearRight.tireRadius * 0.4f, 0f));
				// The upward term is small: with a fixed step of 0.02 s it adds 0.1 units per
				// second upward to 80% of the kart's velocity.
				this.particleParams.velocity = velocity * 0.8f + Vector3.up * Time.fixedDeltaTime * 5f;
				this.particleParams.startLifetime = UnityEngine.Random.Range(0.4f, 0.6f);
				this.particleParams.startSize = UnityEngine.Random.Range(0.5f, 1f);
				this.particleParams.rotation = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.angularVelocity = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.randomSeed = 0U;
				this.particleParams.startColor = Color.white;
				ParticleManager.ptr.grassParticles.Emit(this.particleParams, 1);
			}
			else if (rightSurface.surfaceID == SurfaceDef.SurfaceID.SAND)
			{
				this.particleParams.position = this.rearRight.GetTirePositionLocal(new Vector3(0f, -this.rearRight.tireRadius * 0.4f, 0f));
				this.particleParams.velocity = velocity * 0.8f + Vector3.up * Time.fixedDeltaTime * 5f;
				this.particleParams.startLifetime = UnityEngine.Random.Range(0.4f, 0.6f);
				this.particleParams.startSize = UnityEngine.Random.Range(0.5f, 1f);
				this.particleParams.rotation = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.angularVelocity = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.randomSeed = 0U;
				this.particleParams.startColor = Color.white;
				ParticleManager.ptr.sandParticles.Emit(this.particleParams, 1);
			}
		}
		// Same grass and sand choice as for the right wheel, here for the left.
		if (this.rearLeft.wheel.IsGrounded)
		{
			SurfaceDef leftSurface = this.rearLeft.wheel.wheelData.GetSurfaceDef();
			if (leftSurface.surfaceID == SurfaceDef.SurfaceID.GRASS)
			{
				this.particleParams.position = this.rearLeft.GetTirePositionLocal(new Vector3(0f, -this.rearRight.tireRadius * 0.4f, 0f));
				this.particleParams.velocity = velocity * 0.8f + Vector3.up * Time.fixedDeltaTime * 5f;
				this.particleParams.startLifetime = UnityEngine.Random.Range(0.4f, 0.6f);
				this.particleParams.startSize = UnityEngine.Random.Range(0.5f, 1f);
				this.particleParams.rotation = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.angularVelocity = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.randomSeed = 0U;
				this.particleParams.startColor = Color.white;
				ParticleManager.ptr.grassParticles.Emit(this.particleParams, 1);
				return;
			}
			if (leftSurface.surfaceID == SurfaceDef.SurfaceID.SAND)
			{
				this.particleParams.position = this.rearLeft.GetTirePositionLocal(new Vector3(0f, -this.rearRight.tireRadius * 0.4f, 0f));
				this.particleParams.velocity = velocity * 0.8f + Vector3.up * Time.fixedDeltaTime * 5f;
				this.particleParams.startLifetime = UnityEngine.Random.Range(0.4f, 0.6f);
				this.particleParams.startSize = UnityEngine.Random.Range(0.5f, 1f);
				this.particleParams.rotation = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.angularVelocity = UnityEngine.Random.Range(0f, 360f);
				this.particleParams.randomSeed = 0U;
				this.particleParams.startColor = Color.white;
				ParticleManager.ptr.sandParticles.Emit(this.particleParams, 1);
			}
		}
	}

	/// <summary>
	/// Runs after physics so the drift systems follow the tires, pushed 0.25 outward to each side
	/// and 0.92 tire radii down, near the ground contact.
	/// </summary>
	public void ManualLateUpdate()
	{
		if (this.disabled)
		{
			return;
		}
		if (this.driftController.IsDrifting())
		{
			float sideOffset = 0.25f;
			this.driftParticlesLeft.transform.position = this.rearLeft.GetTirePositionLocal(new Vector3(-sideOffset, -this.rearLeft.tireRadius * 0.92f, 0f));
			this.driftParticlesRight.transform.position = this.rearRight.GetTirePositionLocal(new Vector3(sideOffset, -this.rearLeft.tireRadius * 0.92f, 0f));
		}
	}

	private void OnBoostStart(BoostType boostType)
	{
		if (this.disabled)
		{
			return;
		}
		// GetBoostEffect maps the boost type to a visual size; the matching OnBoostEnd must arrive
		// for the count to return to zero.
		this.SetBoost(KartBoostController.GetBoostEffect(boostType), true);
	}

	private void OnBoostEnd(BoostType boostType)
	{
		if (this.disabled)
		{
			return;
		}
		this.SetBoost(KartBoostController.GetBoostEffect(boostType), false);
	}

	/// <summary>
	/// Karts whose player is local get their effects from boost events, so this path only acts for
	/// other players' karts and always shows the small effect.
	/// </summary>
	public void SetBoosting(bool boosting)
	{
		if (base.GetComponent<MultiplayerCar>().Player.IsMe)
		{
			return;
		}
		// isBoostActive keeps repeated calls with the same value from counting the small effect
		// twice.
		if (boosting && !this.isBoostActive)
		{
			this.SetBoost(BoostEffect.SMALL, true);
			return;
		}
		if (!boosting && this.isBoostActive)
		{
			this.SetBoost(BoostEffect.SMALL, false);
		}
	}

	/// <summary>
	/// Switches from the last effect to a new one, ending the old one first so counts stay
	/// balanced; e.g. MEDIUM then LARGE drops mediumCount to 0, hiding yellowBoost, then raises
	/// largeCount to 1, showing violetBoost. Passing NONE only ends the current effect.
	/// </summary>
	public void SetBoosting(BoostEffect effect)
	{
		if (effect == this.lastActiveBoost)
		{
			return;
		}
		if (this.lastActiveBoost != BoostEffect.NONE)
		{
			this.SetBoost(this.lastActiveBoost, false);
		}
		this.lastActiveBoost = effect;
		if (effect != BoostEffect.NONE)
		{
			this.SetBoost(effect, true);
		}
	}

	/// <summary>
	/// Each size keeps a counter, and its object is shown while the counter is above zero; e.g. two
	/// overlapping large boosts give 2, one ending leaves 1 and violetBoost stays on, the second
	/// ending gives 0 and hides it. Any effect other than LARGE or MEDIUM counts as small.
	/// </summary>
	private void SetBoost(BoostEffect boostEffect, bool enable)
	{
		// Records only the last call's enable value, whatever the size, so it does not reflect the
		// other counters.
		this.isBoostActive = enable;
		if (boostEffect == BoostEffect.LARGE)
		{
			if (enable)
			{
				this.largeCount++;
			}
			else
			{
				this.largeCount--;
			}
			if (this.largeCount > 0)
			{
				if (!this.violetBoost.activeSelf)
				{
					this.violetBoost.SetActive(true);
					return;
				}
			}
			else if (this.violetBoost.activeSelf)
			{
				this.violetBoost.SetActive(false);
				return;
			}
		}
		else if (boostEffect == BoostEffect.MEDIUM)
		{
			if (enable)
			{
				this.mediumCount++;
			}
			else
			{
				this.mediumCount--;
			}
			if (this.mediumCount > 0)
			{
				if (!this.yellowBoost.activeSelf)
				{
					this.yellowBoost.SetActive(true);
					return;
				}
			}
			else if (this.yellowBoost.activeSelf)
			{
				this.yellowBoost.SetActive(false);
				return;
			}
		}
		else
		{
			if (enable)
			{
				this.smallCount++;
			}
			else
			{
				this.smallCount--;
			}
			if (this.smallCount > 0)
			{
				if (!this.blueBoost.activeSelf)
				{
					this.blueBoost.SetActive(true);
					return;
				}
			}
			else if (this.blueBoost.activeSelf)
			{
				this.blueBoost.SetActive(false);
			}
		}
	}

	/// <summary>
	/// The stage is stored as given; a negative value stops spark emission in ManualFixedUpdate.
	/// </summary>
	public void OnSparkStateChanged(int sparkStage)
	{
		if (this.disabled)
		{
			return;
		}
		this.sparkIndex = sparkStage;
	}

	/// <summary>
	/// One entry per spark stage, indexed by sparkIndex, giving spark color, size and lifetime.
	/// </summary>
	public List<KartEffectsController.SparkDef> sparkDefs = new List<KartEffectsController.SparkDef>();

	private float alpha = 1f;

	private KartPhysicsController kartPhysics;

	private DriftController driftController;

	private KartBoostController boostController;

	public TireVisualController rearLeft;

	public TireVisualController rearRight;

	private Color particleColor = new Color(0.85f, 0.85f, 0.85f, 0.5f);

	/// <summary>
	/// One mutable struct reused by every emission in ManualFixedUpdate, so each emission must set
	/// or reset every field it relies on.
	/// </summary>
	private ParticleSystem.EmitParams particleParams;

	public ParticleSystem driftParticlesLeft;

	public ParticleSystem driftParticlesRight;

	private KartVisibilityController kartVisibility;

	public GameObject blueBoost;

	public GameObject yellowBoost;

	public GameObject violetBoost;

	private int frameCount;

	private bool init;

	private bool disabled;

	private bool isBoostActive;

	private BoostEffect lastActiveBoost;

	/// <summary>
	/// Counts of active boosts per size, raised on enable and lowered on disable in SetBoost.
	/// </summary>
	private int smallCount;

	private int mediumCount;

	private int largeCount;

	private int sparkIndex = -1;

	[Serializable]
	public class SparkDef
	{
		public Color color;

		public float size;

		public float lifeTime;
	}
}
