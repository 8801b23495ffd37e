/*
 * Applies hit effects and a timed slowdown to a kart. ReceiveDamageThisClient plays sound and
 * particles chosen by weapon ID. If at least 1.5 s have passed since the last accepted hit and the
 * kart has no invincibility, it also raises the static OnTakeDamage event, spins the kart, clears
 * boosts, halves velocity and opens a recovery window. The owner calls ManualFixedUpdate each
 * physics step to advance damageTimer. For 0.8 s after a hit, that step damps velocity by a factor
 * rising from 0.85 to 1. IsTakingDamage exposes the window, and DriftController uses it to force a
 * drift to end.
 */
using System;
using UnityEngine;

public class DamageController : MonoBehaviour
{
    /// <summary>
    /// Starts at 10 so the very first hit already passes the 1.5 s cooldown; it is reset to 0 on
    /// each accepted hit and grows by the fixed step in UpdateDamage.
    /// </summary>
    private float damageTimer = 10f;
    private bool takingDamage;
    private KartPhysicsController kartPhysics;
    private MultiplayerCar multiplayer;

    /// <summary>
    /// Arguments are shooter ID, this kart's player ID and weapon ID; raised only for hits that
    /// pass both the cooldown and the invincibility check.
    /// </summary>
    public static event Action<uint, uint, string> OnTakeDamage;
    private void Start()
    {
        kartPhysics = GetComponent<KartPhysicsController>();
        multiplayer = GetComponent<MultiplayerCar>();
    }

    private void OnDestroy()
    {
        if (MonoSingleton<GameHelper>.Instance != null)
        {
            
        }
    }

    public uint GetPlayerID()
    {
        return multiplayer.Player.ID;
    }

    public Player GetPlayer()
    {
        return multiplayer.Player;
    }

    public void ManualFixedUpdate()
    {
        UpdateDamage();
    }

    public void OnTriggerEnter(Collider other)
    {

    }

    public void OnTriggerExit(Collider other)
    {
        if (other.tag == "weapon")
        {
            // Searches from the weapon's parent when it has one, so a trigger collider on a child
            // object still finds a spawnable elsewhere under that parent.
            if (((other.transform.parent != null) ? other.transform.parent : other.transform).GetComponentInChildren<BaseSpawnable>() is BaseSpawnable baseSpawnable)
            {
                baseSpawnable.IsCollidingWithKart = false;
            }
        }
    }

    private void UpdateDamage()
    {
        damageTimer += Time.fixedDeltaTime;
        if (takingDamage)
        {
            // t goes from 0 to 1 over 0.8 s; at 0.4 s, t = 0.5 and the factor is Lerp(0.85, 1,
            // 0.5) = 0.925, applied every step so the slowdown compounds.
            float t = Mathf.Clamp01(damageTimer / 0.8f);
            kartPhysics.SetVelocity(kartPhysics.GetVelocity() * Mathf.Lerp(0.85f, 1f, t));
            if (damageTimer >= 0.8f)
            {
                takingDamage = false;
            }
        }
    }

    public void ReceiveDamageThisClient(uint shooterID, string weaponID)
    {
        Debug.Log("receive damage local, applying effects");
        if(multiplayer.Player.IsMe)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound2D("EXPLOSION");
        }
        if (weaponID == "HORN")
        {
            if (shooterID == multiplayer.Player.ID)
            {
                ParticleManager.ptr.CreateExplosion(transform.position, weaponID, transform);
            }
            else
            {
                // Draws lightning from the shooter's kart to this one, looking the shooter up in
                // the current room by ID.
                Transform start = MonoSingleton<GameHelper>.Instance.GetRoom().GetPlayer(shooterID, false).Kart.GetComponentInChildren<MyInterpolateController>().transform;
                Transform target = GetComponentInChildren<MyInterpolateController>().transform;
                ParticleManager.ptr.CreateLightningRod(start, target);
            }

        }
        else if(weaponID == "EMP")
        {
            if (shooterID == multiplayer.Player.ID)
            {
                ParticleManager.ptr.CreateExplosion(transform.position, weaponID, transform);
            }
            else
            {
                ParticleManager.ptr.CreateExplosion(transform.position, "EMP_HIT", transform);
            }
        }
        else if(weaponID == "BIG_ROCKET")
        {
            Debug.Log("do nothing");
        }
        else
        {
            ParticleManager.ptr.CreateExplosion(transform.position, weaponID, null);
        }

        // The effects above play for every hit, but the gameplay penalty is rate-limited: a hit
        // within 1.5 s of an accepted one only shows particles.
        if (damageTimer >= 1.5f ) 
        {
            if(!GetComponent<WeaponController>().HasInvincibility())
            {
                if (OnTakeDamage != null)
                {
                    OnTakeDamage(shooterID, this.multiplayer.Player.ID, weaponID);
                }

                GetComponent<KartVisualController>().SpinAnimation();
                GetComponent<KartBoostController>().ClearBoosts();

                // Immediate halving on the hit itself; UpdateDamage then adds per-step damping for
                // the next 0.8 s.
                kartPhysics.SetVelocity(kartPhysics.GetVelocity() * 0.5f);

                takingDamage = true;
                damageTimer = 0f;
            }
        }
    }

    public bool IsTakingDamage()
    {
        return takingDamage;
    }
}
