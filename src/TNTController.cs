/*
 * Places an explosive at the owner's kart with a squash-and-stretch pop-in, settles it on the
 * ground on its first fixed update, and detonates it when the local kart touches it, when
 * ActivatePhase2 is called or once lifeTimer reaches lifeTime. Explode collects every non-ghost
 * kart within 10 units, reports them through WeaponManager, clears the owner's held item and
 * clears items within 15 units of the blast.
 */
using System.Collections.Generic;
using VallaNex;
using UnityEngine;
using static VallaNex.Easing;

public class TNTController : BaseSpawnable
{
    private float lifeTime = 10.0f;
    private float ignoreCollisionTime = 1.0f;

    private ActionHandler actionHandler;
    
    public LayerMask layerMask;

    private bool init = false;
    private float lifeTimer = 0;

    public override bool IsTrackedByOwner() {
        return false;
    }

    public override bool UpdateLocally() {
        return true;
    }

    void Start() {
    }

    public override void OnSpawn() {
        actionHandler = GetComponent<ActionHandler>();

        // Init scale
        Vector3 oldLocalScale = transform.localScale;
        transform.localScale = Vector3.zero;
        Vector3 maxScalePopup = new Vector3(oldLocalScale.x * 0.6f, oldLocalScale.y * 1.2f, oldLocalScale.z * 0.6f);
        Vector3 maxScaleCompress = new Vector3(oldLocalScale.x * 1.2f, oldLocalScale.y * 0.6f, oldLocalScale.z * 1.2f);

        // Spawn position initial offset
        if (IsOwner()) {
            transform.position = player.Kart.transform.position;
        }
        // Only the owning client, when it is the local player, adds a minimap icon that tracks
        // this transform.
        if (IsOwner() && player.IsMe) {
            // UI
            UIController.Instance.GetComponentInChildren<MinimapController>().AddWeaponIcon(transform);
        }

        if (player.IsMe) {
            SoundManager.Instance.PlaySound2D("ITEM_TNT");
        }
        
        base.OnSpawn();
        
        // Animation
        actionHandler
            .ScaleTo(gameObject, new Vector3(0.3f, 0.3f, 0.3f), maxScalePopup, 0.15f, EasingType.SINE_IN_OUT)
            .ScaleTo(gameObject, maxScalePopup, maxScaleCompress, 0.1f, EasingType.SINE_IN_OUT)
            .ScaleTo(gameObject, maxScaleCompress, oldLocalScale, 0.1f, EasingType.SINE_IN_OUT);
    }

    public void Init() {
        if (init) return;
        // Get track
        RaycastHit hit;
        if (Physics.Raycast(new Ray(transform.position, -transform.up), out hit, 50, layerMask)) {
            // Position on ground
            transform.position = hit.point;
            
            // Orient to floor normal vector
            Vector3 groundForward = Vector3.Cross(transform.right, hit.normal);
            // Yaw is the owner kart's heading plus 160 to 199 degrees, so the charge faces roughly
            // back the way the kart came.
            transform.rotation = Quaternion.LookRotation(groundForward, hit.normal)
                                 * Quaternion.Euler(new Vector3(0, player.Kart.transform.eulerAngles.y + UnityEngine.Random.Range(160, 200), 0));
        }

        init = true;
    }

    public override void ActivatePhase2() {
        base.ActivatePhase2();
        Explode();
        Debug.Log("use TNT weapon, explode phase");
    }

    public void Explode() {
        Vector3 tntPos = transform.position;
        float radius = 10.0f;

        List<Player> players = GameHelper.Instance.GetRoom().Clients;
        List<uint> playersHit = new List<uint>();
        for (int i = 0; i < players.Count; i++) {
            if (!players[i].IsGhost) {
                GameObject kartObj = players[i].Kart;
                if (Vector3.Distance(tntPos, kartObj.transform.position) < radius) {
                    // The owner's kart is spared until lifeTimer passes ignoreCollisionTime, while
                    // other karts are hit at any time; a blast at lifeTimer 0.5 skips the owner.
                    if (player != players[i] || lifeTimer > ignoreCollisionTime) {
                        playersHit.Add(players[i].ID);
                    }
                }
            }
        }
        
        WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, playersHit, transform.position, false, true);
        player.Kart.GetComponent<WeaponController>().ClearItem();
        // Clears other items within 1.5 times the blast radius, 15 units.
        WeaponManager.Instance.ClearItems(gameObject, transform.position, radius * 1.5f);
    }

    public override void UpdateFixedLogic() {
        Init();
        // Counts toward lifeTime (10 s); Explode runs from here once the limit is reached.
        lifeTimer += Time.deltaTime;
        if (lifeTimer >= lifeTime) {
            Explode();
        }
    }

    public void OnTriggerEnter(Collider other) {
        if (other.gameObject.layer == LayerMask.NameToLayer("player")) {
            // Only the local player's kart sets off the charge here, so each client reacts to its
            // own kart.
            if (other.gameObject.GetComponentInParent<DamageController>().GetPlayer().IsMe) {
                // The dropping kart is ignored until lifeTimer reaches ignoreCollisionTime (1 s),
                // so the charge does not go off under its owner.
                if (other.gameObject.GetComponentInParent<KartPhysicsController>().gameObject != player.Kart 
                    || lifeTimer >= ignoreCollisionTime) 
                {
                    IsCollidingWithKart = true;
                    if (IsTrackedByOwner() && !IsOwner()) {
                        // Since object was already spawned on other clients, simply disable visibility
                        SetVisible(false);
                        return;
                    }
                
                    Debug.Log("hit weapon");

                    Explode();


                }
            }
        }
    }
}
