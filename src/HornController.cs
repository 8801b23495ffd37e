/*
 * On spawn, the owning client moves the horn to its kart and sends one damage message naming every
 * other non-ghost player within hornRadius. Clearing other items within twice that radius has no
 * owner check, and the sound plays only for the local owner.
 */
using System.Collections.Generic;
using UnityEngine;

public class HornController : BaseSpawnable
{
    public float hornRadius = 10f;

    public override bool IsTrackedByOwner()
    {
        return false;
    }

    public override void OnSpawn()
    {
        base.OnSpawn();

        if (IsOwner())
        {
            transform.position = player.Kart.transform.position;
            Explode();
        }
        if (player.IsMe)
        {
            SoundManager.Instance.PlaySound2D("ITEM_TESLA");
        }

        WeaponManager.Instance.ClearItems(gameObject, transform.position, hornRadius * 2f);
    }

    private void Explode()
    {
        Vector3 source = transform.position;
        List<Player> clients = GameHelper.Instance.GetRoom().Clients;
        var sendDamagePlayerIds = new System.Collections.Generic.List<uint>();
        for (int i = 0; i < clients.Count; i++)
        {
            if (!clients[i].IsGhost)
            {
                GameObject kart = clients[i].Kart;
                if (Vector3.Distance(source, kart.transform.position) < hornRadius)
                {
                    // The thrower is excluded by ID.
                    if (clients[i].ID != player.ID)
                    {
                        sendDamagePlayerIds.Add(clients[i].ID);
                    }
                }
            }
        }

        Debug.Log("horn explosion: " + sendDamagePlayerIds.Count);

        // Sent even when nobody is in range, with an empty list.
        WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, sendDamagePlayerIds,
            transform.position, false, true);
    }
}
