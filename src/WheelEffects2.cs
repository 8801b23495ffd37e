/*
 * Draws skid marks under a drifting tire. While the kart drifts and the wheel has been grounded
 * for a few frames, a trail object is created with the current surface's tire-mark material and
 * moved to the tire's bottom each frame. The trail ends when the wheel leaves the ground, the
 * surface changes or drifting stops; EndSkidTrail moves it under a shared parent and destroys it
 * after 10 seconds, so the mark stays where it was drawn.
 */
using UnityEngine;

public class WheelEffects2 : MonoBehaviour
{
    public GameObject SkidTrailPrefab;
    /// <summary>
    /// Shared by all instances and created by the first one that starts without it.
    /// </summary>
    public static Transform skidTrailsDetachedParent;

    private Transform m_SkidTrail;
    public bool skidding { get; private set; }

    private DriftController driftController;
    private TireVisualController tireVisualController;

    private SurfaceDef currentSurface;

    // Use this for initialization
    void Start()
    {
        driftController = GetComponentInParent<DriftController>();
        tireVisualController = GetComponent<TireVisualController>();

        if (skidTrailsDetachedParent == null)
        {
            skidTrailsDetachedParent = new GameObject("Skid Trails - Detached").transform;
        }
    }

    /// <summary>
    /// Grounded drifting frames, counted since the last reset, needed before a trail starts; with
    /// 7, the trail begins on the seventh such frame.
    /// </summary>
    public int afterAirSkidmarkFrames = 7;
    private int airFrameTimer;

    public void LateUpdate()
    {
        if (driftController.IsDrifting())
        {
            // start the skid trail
            if (!skidding && tireVisualController.wheel.IsGrounded)
            {
                airFrameTimer++;
                if (airFrameTimer < afterAirSkidmarkFrames)
                {
                    return;
                }
                
                skidding = true;
                m_SkidTrail = Instantiate(SkidTrailPrefab).transform;
                
                ///Start override

                SurfaceDef surf = tireVisualController.wheel.wheelData.GetSurfaceDef();
                // A missing surface keeps the last known one, so only a real surface replaces the
                // trail material.
                if(surf != null)
                {
                    currentSurface = surf;
                }

                if (currentSurface != null)
                {
                    m_SkidTrail.GetComponent<TrailRenderer>().sharedMaterial = currentSurface.tireMarkMaterial;
                }
                m_SkidTrail.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
                m_SkidTrail.localScale = Vector3.one;
                airFrameTimer = 0;
            }

            // else if the skid trail is started and the tire is still drifting
            if (m_SkidTrail != null && skidding)
            {
				if (!tireVisualController.wheel.IsGrounded)
				{
					EndSkidTrail();
                    airFrameTimer = 0;
					return;
				}

                // interpolate between the current frame's position and last frame's
                float r = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;

				// The offset of 0.9 tire radius downward is passed to GetTirePositionLocal to
				// place the trail near the contact patch.
				Vector3 normalBottom = tireVisualController.GetTirePositionLocal(new Vector3(0, -tireVisualController.tireRadius * 0.9f, 0));

				Vector3 bottomCopy = new Vector3(normalBottom.x, normalBottom.y, normalBottom.z);
                
                m_SkidTrail.position = Vector3.Lerp(normalBottom, bottomCopy, r);// position needs updating for skid effects, but needs none for particle skids because they are local space
                ///Start Override//
                SurfaceDef surf = tireVisualController.wheel.wheelData.GetSurfaceDef();
                if(surf != null)
                {
                    // A surface change ends the trail so the next one picks up the new material,
                    // unless the current surface is marked overrideSurface and the kart reports an
                    // override surface.
                    if(currentSurface != surf && (!currentSurface.overrideSurface || !driftController.GetComponent<KartPhysicsController>().HasOverrideSurface()))
                    {
                        EndSkidTrail();
                        return;
                    }
                }
                /// End override//
            }
        }
        else
        {
            // When not drifting, any active trail is ended; EndSkidTrail returns early when
            // nothing is skidding.
            if (skidding || !tireVisualController.wheel.IsGrounded)
            {
                EndSkidTrail();
            }
        }
    }

    // Ends the skid trail, detaches it from the tires.
    public void EndSkidTrail()
    {
        if (!skidding)
        {
            return;
        }

        skidding = false;
        m_SkidTrail.parent = skidTrailsDetachedParent;
        Destroy(m_SkidTrail.gameObject, 10);
    }
}
