/*
 * Gives the owner a boost that ends in a self-hit unless the item's second phase is triggered
 * first. The owner picks explodeTime between safeBoostAreaLength and that plus hazardAreaLength,
 * starts a boost that long and shows a timer; UpdateFixedLogic counts up and, if GetPhase() is
 * still 0 at explodeTime, damages only the owner. ActivatePhase2 instead grants an end boost that
 * grows the later it is triggered.
 */
using System.Collections.Generic;
using UnityEngine;

public class ExplosiveBoostController : BaseSpawnable
{
    public float safeBoostAreaLength = 5f;
    public float hazardAreaLength = 2f;
    public float minEndBoostLength = 0.1f;
    public float maxEndBoostLength = 20f;
    public AnimationCurve endBoostCurve;

    private float explodeTime;
    private float timer = 0;

    public float ExplodeTime { get { return explodeTime; } }

    public override void OnSpawn()
    {
        if (IsOwner())
        {
            GameObject initKart = player.Kart;

            // With the defaults, 5 to 7 seconds.
            explodeTime = safeBoostAreaLength + Random.Range(0f, hazardAreaLength);

            initKart.GetComponent<KartBoostController>().StartItemBoost(BoostType.ITEM, explodeTime, true);

            if (player.IsMe)
            {
                UIController.Instance.SetTimerIndicator(explodeTime);
            }
        }

        base.OnSpawn();
    }

    public override void UpdateFixedLogic()
    {
        timer += Time.fixedDeltaTime;
        if (timer >= explodeTime)
        {
            if (GetPhase() == 0)
            {
                List<uint> receivingPlayers = new List<uint>();
                receivingPlayers.Add(player.ID);

                WeaponManager.Instance.SendDamageToAll(player.ID, itemId, weaponIdString, receivingPlayers,
                    transform.position, false, true);

                player.Kart.GetComponent<WeaponController>().ClearItem();
                Destroy(gameObject);
            }
        }
    }

    public override void ActivatePhase2()
    {
        base.ActivatePhase2();
        GameObject kart = player.Kart;

        // The fourth power keeps the reward small until late: an elapsed fraction of 0.5 gives
        // 0.0625 and 0.95 about 0.81, before endBoostCurve maps it into the min..max range.
        float percentInHazard = Mathf.Clamp01(Mathf.Pow(timer / (explodeTime), 4f));
        float boostLength = minEndBoostLength + endBoostCurve.Evaluate(percentInHazard) * (maxEndBoostLength - minEndBoostLength);
        kart.GetComponent<KartBoostController>().StartItemBoost(BoostType.ITEM, boostLength, false);

        Debug.Log("positive activate explosive boost");

        Destroy(gameObject);
    }

    public void OnDestroy()
    {
        if (IsOwner() && player.IsMe)
        {
            UIController.Instance.DisableTimerIndicator();
        }
    }
}
