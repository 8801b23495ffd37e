/*
 * Places a hazard at the owner's kart with a squash-and-stretch pop-in, snaps it to the ground on
 * its first fixed update and damages a kart that enters its trigger. OnSpawn moves it to the kart
 * and starts the scale chain; Init then raycasts down from there once, guarded by the init flag.
 * Hits are sent through WeaponManager, and the kart that dropped it is ignored until lifeTimer
 * reaches ignoreCollisionTime.
 */
using System.Collections.Generic;
using VallaNex;
using UnityEngine;
using static VallaNex.Easing;

public class MineController : BaseSpawnable
{
    private float lifeTime = 100.0f;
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
    
    public override void OnSpawn() {
        actionHandler = GetComponent<ActionHandler>();

        // Init scale
        Vector3 oldLocalScale = transform.localScale;
        transform.localScale = Vector3.zero;
        // With an original scale of (1,1,1) the popup pose is (0.6,1.2,0.6) and the squash pose
        // (1.2,0.6,1.2); the chain grows from 0.3 into the tall pose, flattens, then returns to
        // the original scale over 0.35 s in all.
        Vector3 maxScalePopup = new Vector3(oldLocalScale.x * 0.6f, oldLocalScale.y * 1.2f, oldLocalScale.z * 0.6f);
        Vector3 maxScaleCompress = new Vector3(oldLocalScale.x * 1.2f, oldLocalScale.y * 0.6f, oldLocalScale.z * 1.2f);
        
        // Spawn position initial offset
        if (IsOwner()) {
            transform.position = player.Kart.transform.position;
        }

        if (player.IsMe) {
            SoundManager.Instance.PlaySound2D("ITEM_SOAP");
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
        // Casts up to 50 units along the object's own down axis, against layerMask only; with no
        // hit the object keeps its spawn pose, yet init is still set so the cast is not retried.
        if (Physics.Raycast(new Ray(transform.position, -transform.up), out hit, 50, layerMask)) {
            // Position on ground
            transform.position = hit.point;
            
            // Orient to floor normal vector
            Vector3 right = Vector3.Cross(transform.right, hit.normal);
            // The cross product gives a forward axis lying in the ground plane, and the extra yaw
            // of 0 to 179 degrees (the integer Range excludes its max) randomizes the facing.
            transform.rotation = Quaternion.LookRotation(right, hit.normal)
                                 * Quaternion.Euler(new Vector3(0, UnityEngine.Random.Range(0, 180), 0));
        }

        init = true;
    }

    public override void UpdateFixedLogic() {
        Init();
        lifeTimer += Time.deltaTime;
    }

    public void OnTriggerEnter(Collider other) {
        if (other.gameObject.layer == LayerMask.NameToLayer("player")) {

            Player otherPlayer = other.gameObject.GetComponentInParent<DamageController>().GetPlayer();
            // A hit is handled only by the victim's own client, or by the master client when the
            // victim is a bot.
            if (otherPlayer.IsMe || (otherPlayer.IsBot && GameHelper.Instance.GetPlayer().IsMaster)) {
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
                    uint playerID = other.gameObject.GetComponentInParent<DamageController>().GetPlayerID();
                    List<uint> playersHit = new List<uint>() { playerID };
                    
                    WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, playersHit, transform.position, false, true);
                }
            }
        }
    }
}
