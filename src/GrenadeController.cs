/*
 * Throws a sliding bomb that explodes on impact or after lifeTime. The owner launches it ahead of
 * the kart and moves it by hand in UpdateFixedLogic: forward acceleration with capped horizontal
 * speed, gravity, a sweep ray against hitMask, and a ground ray that keeps it above and aligned to
 * the surface, writing the pose through the Rigidbody and InterpolateData. Other clients skip that
 * movement and remove their Rigidbody. Explode runs at most once per grenade, names nearby karts
 * and clears nearby items.
 */
using UnityEngine;

public class GrenadeController : BaseSpawnable
{
    public Transform model;
    public float lifeTime = 5f;
    public LayerMask groundMask;
    public LayerMask hitMask;

    private Vector3 direction = Vector3.forward;

    public float speed = 10f;
    public float acceleration = 20f;
    public float gravity = -55f;
    protected Vector3 velocity = Vector3.zero;
    private float radius = 0.72f;
    /// <summary>
    /// The thrower's own kart is exempt from the blast and from trigger hits for this long after
    /// launch.
    /// </summary>
    private float ignoreCollisionTime = 1f;
    /// <summary>
    /// Guards Explode so overlapping triggers in one step send damage only once.
    /// </summary>
    private bool hasHit = false;
    private Rigidbody rb;
    /// <summary>
    /// Last ground normal; zero while airborne, so the first ground contact never counts as a sharp
    /// change.
    /// </summary>
    private Vector3 oldNormal = Vector3.zero;
    float distanceFromGround = 0f;
    private Vector3 oldPosition;
    private Quaternion oldRotation;
    private float lifeTimer = 0f;

    public override bool SendsUdpData()
    {
        return true;
    }

    protected void Start()
    {
        rb = GetComponent<Rigidbody>();
        velocity = transform.forward * speed * 0.75f;

        oldPosition = transform.position;
        oldRotation = transform.rotation;
    }

    public override void OnSpawn()
    {
        if (IsOwner())
        {
            Debug.Log("init grenade weapon");

            GameObject initKart = player.Kart;
            Vector3 launchDirection = initKart.GetComponent<KartPhysicsController>().GetVelocity() +
                initKart.transform.forward * 55f;
            launchDirection = launchDirection.normalized;

            transform.position = initKart.transform.position + initKart.transform.up * 0.5f;
            transform.rotation = Quaternion.LookRotation(launchDirection, initKart.transform.up);
        }

        if (player.IsMe)
        {
            SoundManager.Instance.PlaySound2D("ITEM_BOMB");
        }

        base.OnSpawn();
    }

    public override void ActivatePhase2()
    {
        base.ActivatePhase2();
        Explode();

        Debug.Log("use grenade weapon, explode phase");
    }

    public override void LateUpdate()
    {
        base.LateUpdate();

        if (IsOwner())
        {
            lifeTimer += Time.deltaTime;
            if (lifeTimer >= lifeTime)
            {
                Explode();
            }
        }
        else
        {
            // Non-owners remove their Rigidbody; UpdateFixedLogic returns early for them anyway.
            Destroy(GetComponent<Rigidbody>());
        }

        model.Rotate(new Vector3(120, 300, 400) * Time.deltaTime * 1.3f);
    }

    public void Explode()
    {
        if (hasHit)
        {
            return;
        }
        hasHit = true;
        Vector3 source = transform.position;
        float explosionRadius = 7f;
        var clients = GameHelper.Instance.GetRoom().Clients;
        var sendDamagePlayerIds = new System.Collections.Generic.List<uint>();
        for (int i = 0; i < clients.Count; i++)
        {
            if (!clients[i].IsGhost)
            {
                GameObject kart = clients[i].Kart;
                if (kart != null)
                {
                    if (Vector3.Distance(source, kart.transform.position) < explosionRadius)
                    {
                        // The thrower is named only after ignoreCollisionTime, so a grenade
                        // exploding within 1 s of launch spares the thrower.
                        if (clients[i] != player || lifeTimer > ignoreCollisionTime)
                        {
                            sendDamagePlayerIds.Add(clients[i].ID);
                        }
                    }
                }
            }
        }

        WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, sendDamagePlayerIds,
            transform.position, false, true);

        player.Kart.GetComponent<WeaponController>().ClearItem(); //exploding by itself, set clear item
        // Also clears other items within 10.5 units.
        WeaponManager.Instance.ClearItems(gameObject, transform.position, explosionRadius * 1.5f);
    }

    public override void UpdateFixedLogic()
    {
        if (!IsOwner())
            return;

        velocity += transform.forward * acceleration * Time.fixedDeltaTime;

        // The cap applies to horizontal speed only: with speed 10, horizontal (12, 0, 5) has
        // length 13 and is scaled to about (9.2, 0, 3.8), while vertical speed keeps gaining
        // gravity each step.
        float verticalSpeed = velocity.y;
        velocity.y = 0f;
        if (velocity.magnitude > speed)
        {
            velocity = velocity.normalized * speed;
        }
        velocity.y = verticalSpeed + gravity * Time.fixedDeltaTime;

        Vector3 position = transform.position;
        Vector3 newPos = position + velocity * Time.fixedDeltaTime;

        RaycastHit hitInfo;
        // Sweep along this step's motion; any hitMask hit explodes.
        if (Physics.Raycast(new Ray(position, (newPos - position).normalized), out hitInfo, (newPos - position).magnitude, hitMask))
        {
            if (IsOwner())
            {
                Explode();
            }
        }

        float castStart = radius + 0.1f;
        // The ground probe starts radius + 0.1 above the new position and reaches as far below it.
        Ray ray = new Ray(newPos + Vector3.up * castStart, -Vector3.up);
        Quaternion newRot = rb.rotation;
        if (Physics.Raycast(ray, out hitInfo, castStart * 2f, groundMask))
        {
            // A turn sharper than about 68 degrees between successive ground normals explodes the
            // grenade.
            if (oldNormal != Vector3.zero && Vector3.Dot(oldNormal, hitInfo.normal) < 0.37f)
            {
                Explode();
            }
            else
            {
                oldNormal = hitInfo.normal;
            }

            Plane groundPlane = new Plane(hitInfo.normal, hitInfo.point);
            float distance = groundPlane.GetDistanceToPoint(newPos);
            float radiusDist = radius + 0.1f;

            Quaternion upQuat = Quaternion.LookRotation(
                Vector3.Cross(transform.right, hitInfo.normal), hitInfo.normal);
            // Tilt a quarter of the way toward the ground-aligned rotation each step, keeping
            // heading.
            newRot = Quaternion.Slerp(rb.rotation, upQuat, 0.25f);
            // Closer than radius + 0.1 to the ground plane: drop the velocity's normal component
            // so it slides, and push out by the overlap; at distance 0.5 that push is 0.32 along
            // the normal.
            if (distance < radiusDist)
            {
                Vector3 projectedForce = Vector3.Project(velocity, hitInfo.normal);
                velocity -= projectedForce;

                Vector3 repulsiveForce = (radiusDist - distance) * hitInfo.normal;
                newPos += repulsiveForce;
            }
        }
        else
        {
            oldNormal = Vector3.zero;

            // Airborne: slowly level the grenade to its horizontal heading.
            Vector3 fwd = transform.forward;
            fwd.y = 0;
            newRot = Quaternion.Slerp(rb.rotation,
                Quaternion.LookRotation(fwd.normalized, Vector3.up), Time.fixedDeltaTime * 0.8f);
        }

        rb.MovePosition(newPos);
        rb.MoveRotation(newRot);

        // The Rigidbody's own velocities are zeroed so only the hand-computed motion moves it.
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        InterpolateData interpolateData = GetComponent<InterpolateData>();
        interpolateData.interpolateRotationFrom = oldRotation;
        interpolateData.interpolateRotationTo = rb.rotation;
        interpolateData.interpolatePositionFrom = oldPosition;
        interpolateData.interpolatePositionTo = rb.position;

        oldPosition = rb.position;
        oldRotation = rb.rotation;
    }

    public void OnTriggerEnter(Collider other)
    {
        // The thrower's own kart triggers nothing during ignoreCollisionTime.
        if (other.gameObject.layer == LayerMask.NameToLayer("player"))
        {
            if (other.gameObject.GetComponentInParent<KartPhysicsController>().gameObject != player.Kart ||
                lifeTimer >= ignoreCollisionTime)
            {
                // When tracked by the owner, a non-owner copy only hides itself; otherwise only
                // the client where the thrower is local explodes it.
                if (IsTrackedByOwner() && !IsOwner())
                {
                    SetVisible(false);
                }
                else
                {
                    Debug.Log("Grenade controller: hit weapon");
                    if (player.IsMe)
                    {
                        Explode();
                    }
                }
            }
        }

        // Touching another weapon also explodes it, again only where the thrower is local.
        if (other.gameObject.layer == LayerMask.NameToLayer("weapons"))
        {
            if (player.IsMe)
            {
                Explode();
            }
        }
    }
}
