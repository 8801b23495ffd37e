/*
 * Samples the ground under one wheel each physics step and stores the result in wheelData. A ray
 * is cast along the kart's down direction from one length above the wheel, over twice that length,
 * using either Unity physics or the OptimizedRaycast triangle tree; in tree mode, Unity physics
 * still handles dynamic surfaces. raycastInterval and a per-wheel offset spread full casts over
 * frames, with cheaper estimates in between. Hits set grounded status by slope and copy surface
 * properties, falling back to the scene's default surface.
 */
using UnityEngine;

public class WheelController : MonoBehaviour
{
    private int dynamicMask;

    public float length;

    public LayerMask layerMask;

    /// <summary>
    /// Per-wheel contact result; SetSurfaceDef replaces null with the scene's default surface.
    /// </summary>
    public class WheelData
    {
        public bool grounded;
        public OptimizedRaycast.RaycastHit hitInfo;
        private SurfaceDef surfaceDef;
        public bool isDynamic;
        public bool isDriftChallenge;
        public Transform dynamicRoot;

        public void SetSurfaceDef(SurfaceDef surf)
        {
            if(surf == null)
            {
                surfaceDef = SceneReferences.Instance.defaultSurface;
            }
            else
            {
                surfaceDef = surf;
            }
        }

        public SurfaceDef GetSurfaceDef()
        {
            return surfaceDef;
        }
    }

    public WheelData wheelData = new WheelData();

    public int raycastInterval = 1;
    private int raycastDistribution;
    /// <summary>
    /// Shared counter that gives each wheel its own offset; with raycastInterval 4, wheels with
    /// offsets 0 to 3 do their full casts on different frames.
    /// </summary>
    private static int raycastDistCounter;

    private bool useUnityRaycasts;
    private bool isDynamicSurface;

    public void ToggleRaycast()
    {
        useUnityRaycasts = !useUnityRaycasts;
    }

    KartPhysicsController kartPhysics;

    /// <summary>
    /// The cached collider and its SurfaceData avoid a GetComponent call while the wheel stays on
    /// the same collider.
    /// </summary>
    private RaycastHit unityHit;
    private Collider cachedCollider;
    private SurfaceData cachedSurfaceData;

    bool init = false;

    Transform wheelTransform;
    /// <summary>
    /// Runs once, on the first ManualFixedUpdate; Unity raycasts are forced when the scene has no
    /// collision tree.
    /// </summary>
    private void Init()
    {
        if (!init)
        {
            init = true;

            raycastDistribution = raycastDistCounter++;

            kartPhysics = GetComponentInParent<KartPhysicsController>();
            // Bit mask holding only the dynamic_ground layer, used for the dynamic-surface cast in
            // tree mode.
            dynamicMask = 1 << LayerMask.NameToLayer("dynamic_ground");

            if (SceneReferences.Instance.collisionTree == null)
            {
                useUnityRaycasts = true;
            }

            wheelTransform = transform;
        }

    }


    public void ManualFixedUpdate()
    {
        Init();
        Vector3 up = kartPhysics.transformUp;
        float radius = length;

        Vector3 pos = wheelTransform.position;
        Vector3 dir = -up;

        // Starting one radius above the wheel and casting length + radius lets the ray find ground
        // the wheel has already sunk into.
        Vector3 start = pos + up * radius;

        bool hit = false;

        if (useUnityRaycasts)
        {
            if ((Time.frameCount + raycastDistribution) % raycastInterval == 0)
            {
                hit = Physics.Raycast(new Ray(start, dir), out unityHit, length + radius, layerMask);

                wheelData.hitInfo.point = unityHit.point;
                wheelData.hitInfo.distance = unityHit.distance;
                wheelData.hitInfo.normal = unityHit.normal;
                wheelData.hitInfo.triangle = null;
            }
            else if(wheelData.grounded)
            {
                //If we're not raycasting, just assume the ground is the last poly we hit.
                float t = 0;
                // On an off-frame in Unity mode, the ray meets the plane of the last hit instead
                // of casting, and the result is accepted only within the range of a full cast.
                OptimizedRaycast.Raycast.RaycastPlane(start, dir, wheelData.hitInfo.point, wheelData.hitInfo.normal, out t);

                if (t >= 0 && t <= length + radius)
                {
                    hit = true;
                    wheelData.hitInfo.point = start + dir * t;
                    wheelData.hitInfo.distance = t;
                    wheelData.hitInfo.triangle = null;
                }
            }
        }
        else
        {
            // Where the tree reports dynamic surfaces near the start point, a physics cast against
            // dynamic_ground is tried first and wins if it hits.
            if(OptimizedRaycast.Raycast.triangleContainer.NodeHasDynamicSurfaces(start) && Physics.Raycast(start, dir, out unityHit, length + radius, dynamicMask))
            {
                hit = true;
                wheelData.hitInfo.point = unityHit.point;
                wheelData.hitInfo.distance = unityHit.distance;
                wheelData.hitInfo.normal = unityHit.normal;
                wheelData.hitInfo.triangle = null;

                isDynamicSurface = true;
            }
            else
            {
                isDynamicSurface = false;
                // Full tree casts run on this wheel's staggered frames; DoQuickRaycast is used in
                // between.
                if((Time.frameCount + raycastDistribution) % raycastInterval == 0)
                {
                    hit = OptimizedRaycast.Raycast.DoRaycast(start, start + dir * (length + radius), ref wheelData.hitInfo);
                }
                else
                {
                    hit = OptimizedRaycast.Raycast.DoQuickRaycast(start, start + dir * (length + radius), ref wheelData.hitInfo);
                }
            }
        }
        
        if (hit)
        {
            Vector3 wheelHitNormal = wheelData.hitInfo.normal;
            // A normal with y above 0.6 counts as ground, so slopes steeper than about 53 degrees
            // leave the wheel ungrounded unless the surface ignores the angle limit.
            if (wheelHitNormal.y > 0.6f)
            {
                wheelData.grounded = true;
            }
            else
            {
                wheelData.grounded = false;
            }

            // Distance is re-measured from the wheel position: with length 0.5 the ray starts 0.5
            // above, so a hit 0.7 along it becomes 0.2 below the wheel.
            wheelData.hitInfo.distance -= radius;

            //Dodging the collision tree makes static collision from the collision tree
            //read as null, so account for that
            SurfaceData surfData;
            // Unity-mode and dynamic hits carry no triangle, so surface data comes from the hit
            // collider instead.
            if(useUnityRaycasts || isDynamicSurface)
            {
                if(cachedCollider == unityHit.collider)
                {
                    surfData = cachedSurfaceData;
                }
                else
                {
                    cachedCollider = unityHit.collider;
                    cachedSurfaceData = surfData = unityHit.collider.GetComponent<SurfaceData>();
                }
            }
            else
            {
                surfData = wheelData.hitInfo.triangle.surfaceData;
            }

            if(surfData != null)
            {
                if (surfData.surfaceDef.ignoreAngleLimit)
                {
                    if (wheelHitNormal.y > 0)
                    {
                        wheelData.grounded = true;
                    }
                    else
                    {
                        wheelData.grounded = false;
                    }
                }
                wheelData.isDynamic = surfData.isDynamic;
                wheelData.isDriftChallenge = surfData.isDriftChallenge;
                wheelData.dynamicRoot = surfData.dynamicRoot;
                wheelData.SetSurfaceDef(surfData.surfaceDef);
            }
            else
            {
                wheelData.isDynamic = false;
                wheelData.isDriftChallenge = false;
                wheelData.SetSurfaceDef(null);
            }
        }
        else
        {
            // On a miss the surface definition keeps its previous value and the contact point is
            // placed one length below the wheel.
            wheelData.isDynamic = false;
            wheelData.isDriftChallenge = false;
            wheelData.grounded = false;
            wheelData.hitInfo.point = pos + dir * length;
        }
    }

    public bool IsGrounded
    {
        get
        {
            return wheelData.grounded;
        }
    }
}
