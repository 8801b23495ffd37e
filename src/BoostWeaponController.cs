/*
 * As soon as it starts, gives the owner's kart an item boost of boostLength and destroys itself.
 */
using UnityEngine;

public class BoostWeaponController : BaseSpawnable
{
    public float boostLength = 1.3f;

    protected void Start()
    {
        OwnerInit();
    }

    private void OwnerInit()
    {
        player.Kart.GetComponent<KartBoostController>().StartItemBoost(BoostType.ITEM, boostLength, false);
        Destroy(gameObject);
    }
}
