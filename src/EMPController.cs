/*
 * On the owning client only, sends one damage message naming every non-ghost player except the
 * owner, then destroys the object at once; distance plays no part.
 */
using System.Collections.Generic;
using UnityEngine;

public class EMPController : BaseSpawnable
{
    public override bool IsTrackedByOwner()
    {
        return false;
    }

    public override void OnSpawn()
    {
        base.OnSpawn();

        if (IsOwner())
        {
            List<Player> clients = GameHelper.Instance.GetRoom().Clients;
            List<uint> receivingPlayers = new List<uint>();
            for (int i = 0; i < clients.Count; i++)
            {
                if (!clients[i].IsGhost)
                {
                    // Compared by ID, so the owner is never in the list.
                    if (clients[i].ID != player.ID)
                    {
                        receivingPlayers.Add(clients[i].ID);
                    }
                }
            }

            WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, receivingPlayers,
                transform.position, false, true);

            Destroy(gameObject);
        }
    }
}
