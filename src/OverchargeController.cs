/*
 * Gives the owner's kart a timed ramming boost: for length seconds the kart is boosted, ignores
 * collisions, turns red and carries a particle effect. Each fixed step the owning client reports
 * karts that come within 2.5 units, and when the timer runs out the object destroys itself and
 * OnDestroy restores collisions and materials.
 */
using System.Collections.Generic;
using UnityEngine;

public class OverchargeController : BaseSpawnable
{
    public float length = 7.0f;
    private float timer = 0;
    private bool active = true;

    /// <summary>
    /// IDs already damaged during this run, so each player is hit at most once per overcharge even
    /// while staying in range.
    /// </summary>
    private List<uint> previouslyHitPlayers = new List<uint>();
    
    public override void OnSpawn() {
        if (IsOwner()) {
            player.Kart.GetComponent<KartBoostController>().StartItemBoost(BoostType.ITEM, length, false);
            player.Kart.GetComponent<KartPhysicsHelper>().ignoreCollision = true;
        }
        // The effect sits on the kart's interpolated child, 0.8 units up, for the boost's length;
        // this and the red tint run on every client, not just the owner.
        ParticleManager.ptr.CreateOverChargeEffect(player.Kart.GetComponentInChildren<MyInterpolateController>().transform
            , new Vector3(0, 0.8f, 0), length);
        
        player.Kart.GetComponent<KartMaterialController>().ChangeColor(Color.red);

        
        if (player.IsMe) {
            SoundManager.Instance.PlaySound2D("ITEM_CHILI");
        }

        base.OnSpawn();
    }

    public override bool UpdateLocally() {
        return true;
    }

    public override void UpdateFixedLogic() {
        if (!active) return;
        timer += Time.fixedDeltaTime;
        
        if (IsOwner()) {
            CheckDamage();
        }
        
        // active blocks further steps between the Destroy call and the object's actual removal at
        // the end of the frame.
        if (timer >= length) {
            active = false;
            Destroy(gameObject);
        }
    }

    private void OnDestroy() {
        if (IsOwner())
            player.Kart.GetComponent<KartPhysicsHelper>().ignoreCollision = false;
        player.Kart.GetComponent<KartMaterialController>().ResetMaterials();
    }

    private void CheckDamage() {
        float hitDist = 2.5f;

        Vector3 kartPosition = player.Kart.transform.position;
        List<Player> players = GameHelper.Instance.GetRoom().Clients;

        List<uint> playersHit = new List<uint>();
        for (int i = 0; i < players.Count; i++) {
            if (!players[i].IsGhost && !previouslyHitPlayers.Contains(players[i].ID)) {
                GameObject kartObj = players[i].Kart;
                if (Vector3.Distance(kartPosition, kartObj.transform.position) < hitDist) {
                    // The owner's kart is always within range of itself, so it is filtered by ID
                    // here.
                    if (players[i].ID != player.ID) {
                        playersHit.Add(players[i].ID);
                        previouslyHitPlayers.Add(players[i].ID);
                    }
                }
            }
        }
        
        if (playersHit.Count > 0) {
            Debug.Log("Overcharge, hit players: " + playersHit.Count);
            WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, playersHit, transform.position, false, false);
        }
    }
}
