/*
 * Emits simple particles on a UI canvas from a fixed pool of Image objects, in continuous or burst
 * mode. Start clones one hidden template maxParticleCount times under this transform, and a
 * particle counts as free while its object is inactive. Update picks free particles on a timer and
 * hands each to LaunchParticle, which rolls speed, lifetime, rotation, size and colours between
 * the inspector bounds, places the particle inside the circle or box emit shape, picks its
 * direction and calls Launch. The editor gizmo draws the emit shape in world units.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ParticleSystemUI : MonoBehaviour
{ 
	public enum DirectionType
    {
		SHAPE, RANDOM, VECTOR2
    }

	public enum EmitMode
    {
		CONTINOUS, BURST
    }
	[Space]
	public EmitMode emitMode;

	public enum EmitShape
	{
		CIRCLE, BOX
	}
	[Space]
	public EmitShape emitShape;

	public int maxParticleCount = 100;
	public Material particleMaterial;

	[Space]
	public DirectionType directionType;
	[Space]
	public Vector2 particleDirection;
	[Space]
	public float emitRadiusCircle;
	[Space]
	public Vector2 boxHalfExtents;
	[Space]
	public float minSpeed;
	public float maxSpeed;
	public float minLifetime;
	public float maxLifetime;
	public float minRotationSpeed;
	public float maxRotationSpeed;
	public float minParticleSize;
	public float maxParticleSize;
	public float particleGravity;
	public Color startColorA;
	public Color startColorB;
	public Color endColorA;
	public Color endColorB;
	public AnimationCurve sizeCurve;
	[Space]
	public float continousInterval = 0.1f;
	public float burstInterval = 3f;
	public int burstParticleCount = 5;
	[Space]
	public bool drawRadius = true;

    /// <summary>
    /// Filled once in Start and never grown, so at most maxParticleCount particles are alive at a
    /// time.
    /// </summary>
    private List<UIParticle> pooledParticles;
    private float continousTimer;
	private float burstTimer;
	/// <summary>
	/// Free particles reserved for the next burst; the list fills over one or more frames until
	/// burstParticleCount is reached.
	/// </summary>
	private List<UIParticle> burstParticles = new List<UIParticle>(200);
	private int addedBurstParticlesCount = 0;

	private void Start()
    {
		pooledParticles = new List<UIParticle>();

        // The template stays behind as an inactive child outside the pool; clones copy its Image
        // material and disabled raycast, so particles never take UI clicks.
        GameObject template = new GameObject();
        template.transform.SetParent(transform, false);
		template.AddComponent<Image>().material = particleMaterial;
		template.GetComponent<Image>().raycastTarget = false;
        template.AddComponent<UIParticle>();
        template.SetActive(false);

        for (int i = 0; i < maxParticleCount; i++)
        {
            // Instantiate gives no parent, so each clone is re-parented with worldPositionStays
            // false to keep its UI-local layout.
            GameObject particle = Instantiate(template);
            particle.GetComponent<RectTransform>().SetParent(transform, false);
            pooledParticles.Add(particle.GetComponent<UIParticle>());
        }
    }

    private void Update()
    {
        if (emitMode == EmitMode.CONTINOUS)
        {
			continousTimer += Time.deltaTime;
            // At most one particle launches per frame. The timer resets only when a free particle
            // is found, so with the whole pool busy it keeps growing and the next freed particle
            // launches at once.
            if(continousTimer >= continousInterval)
            {
                for (int i = 0; i < pooledParticles.Count; i++)
                {
					if (!pooledParticles[i].gameObject.activeSelf)
                    {
						continousTimer = 0;
                        LaunchParticle(pooledParticles[i]);
                        return;
                    }
                }
            }
        }
        else if (emitMode == EmitMode.BURST)
        {
			burstTimer += Time.deltaTime;
			// If burstParticleCount is larger than the pool, the list can never reach it and no
			// burst fires; otherwise particles reserved here wait, across frames, until enough are
			// free.
			if (burstTimer >= burstInterval)
			{
				for (int i = 0; i < pooledParticles.Count; i++)
				{
					if (!pooledParticles[i].gameObject.activeInHierarchy && !burstParticles.Contains(pooledParticles[i]))
					{
						burstParticles.Add(pooledParticles[i]);
						if (burstParticles.Count >= burstParticleCount)
							break;
					}
				}

				if (burstParticles.Count >= burstParticleCount)
				{
					// Launching and clearing happen together, so a burst never reuses a particle,
					// and the timer restarts only after a full burst.
					for (int i = 0; i < burstParticles.Count; i++)
					{
						LaunchParticle(burstParticles[i]);
					}
					burstTimer = 0;
					burstParticles.Clear();
				}
			}
		}
    }

    private void LaunchParticle(UIParticle particle)
    {
		// Each value is drawn uniformly between its bounds; colours are drawn per channel, so
		// start colours (1,0,0,1) and (0,0,1,1) may give any red and blue from 0 to 1 with green 0
		// and alpha 1.
		float speed = UnityEngine.Random.Range(minSpeed, maxSpeed);
		float lifetime =  UnityEngine.Random.Range(minLifetime, maxLifetime);
        float rotationSpeed = UnityEngine.Random.Range(minRotationSpeed, maxRotationSpeed);
		float size = UnityEngine.Random.Range(minParticleSize, maxParticleSize);
		Color startColor = new Color(UnityEngine.Random.Range(startColorA.r, startColorB.r), UnityEngine.Random.Range(startColorA.g, startColorB.g), UnityEngine.Random.Range(startColorA.b, startColorB.b), UnityEngine.Random.Range(startColorA.a, startColorB.a));
		Color endColor = new Color(UnityEngine.Random.Range(endColorA.r, endColorB.r), UnityEngine.Random.Range(endColorA.g, endColorB.g), UnityEngine.Random.Range(endColorA.b, endColorB.b), UnityEngine.Random.Range(endColorA.a, endColorB.a));

		Vector2 tempDir;
		RectTransform particleRect = particle.GetComponent<RectTransform>();
		// Reset so the offset below is measured from the emitter's centre rather than added to a
		// previous launch's position.
		particleRect.anchoredPosition = Vector2.zero;
		if (emitShape == EmitShape.CIRCLE)
        {
			// Circle: a random direction scaled by a distance drawn uniformly in [0,
			// emitRadiusCircle]; tempDir keeps the unit direction for SHAPE mode.
			tempDir = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized;
			particleRect.anchoredPosition += tempDir * UnityEngine.Random.Range(0f, emitRadiusCircle);
        }
		else
        {
			// Box: tempDir is the offset itself, uniform within plus or minus the half extents on
			// each axis.
			tempDir = new Vector2(UnityEngine.Random.Range(-boxHalfExtents.x, boxHalfExtents.x), UnityEngine.Random.Range(-boxHalfExtents.y, boxHalfExtents.y));
			particleRect.anchoredPosition += tempDir;
		}

		Vector2 dir;
		if (directionType == DirectionType.SHAPE)
        {
			if (emitShape == EmitShape.CIRCLE)
				dir = tempDir;
			else
            {
				// Picks the face the point is nearest in relative terms, comparing |x|/halfX with
				// |y|/halfY by cross-multiplying so a zero extent causes no division. Example:
				// half extents (100, 50) and offset (60, 40) give 60·50 = 3000 against 40·100 =
				// 4000, so the particle moves up.
				if(Mathf.Abs(tempDir.x) * boxHalfExtents.y > Mathf.Abs(tempDir.y) * boxHalfExtents.x)
                {
					if(tempDir.x < 0)
						dir = Vector3.left;
					else
						dir = Vector3.right;
                }
                else
                {
					if (tempDir.y < 0)
						dir = Vector3.down;
					else
						dir = Vector3.up;
				}
			} 
		}
		else if(directionType == DirectionType.VECTOR2)
        {
			dir = particleDirection.normalized;
        }
        else
        {
			// RANDOM: a direction independent of where the particle spawned.
			dir = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)).normalized;
		}

		particle.Launch(speed, lifetime, startColor, endColor, rotationSpeed, size, particleGravity, dir, sizeCurve);
    }

    private void OnDrawGizmosSelected()
    {
		if(drawRadius == false)
        {
			return;
        }
		Vector3 pos1 = transform.position;
		// Nudging the anchored position by one UI unit and reading the world position back
		// measures how long one UI unit is in world space; the next line restores the position.
		transform.GetComponent<RectTransform>().anchoredPosition += Vector2.up;
		Vector3 pos2 = transform.position;
		transform.GetComponent<RectTransform>().anchoredPosition -= Vector2.up;

		float uiToWorldScale = Vector2.Distance(pos1, pos2);
		float radius = uiToWorldScale * emitRadiusCircle;

		if(emitShape == EmitShape.CIRCLE)
			Gizmos.DrawWireSphere(transform.position, radius);
		else
        {
			// The box is drawn in a matrix carrying the emitter's world rotation, so it turns with
			// the UI; its size is the full box, twice the half extents, in world units.
			Gizmos.matrix = Matrix4x4.TRS(transform.position, Quaternion.Euler(transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z), Vector3.one);
			Gizmos.DrawWireCube(Vector3.zero, boxHalfExtents * uiToWorldScale * 2);
		}

	}
}
