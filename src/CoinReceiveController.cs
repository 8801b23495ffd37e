/*
 * On spawn, only the owning client adds receiveAmount of charge to the owner's kart; the charge
 * effect and self-destruction have no owner check, and the sound plays only for the local owner.
 */
using UnityEngine;

public class CoinReceiveController : BaseSpawnable
{
    public float receiveAmount = 1.5f;

    public override bool IsTrackedByOwner()
    {
        return false;
    }

    public override void OnSpawn()
    {
        base.OnSpawn();

        if (IsOwner())
        {
            player.Kart.GetComponent<KartBatteryController>().ReceiveCharge(receiveAmount);
        }

        ParticleManager.ptr.CreateChargeEffect(player.Kart.GetComponentInChildren<MyInterpolateController>().transform, Vector3.zero);

        if (player.IsMe)
        {
            SoundManager.Instance.PlaySound2D("ITEM_BATTERY");
        }

        Destroy(gameObject);
    }
}
