/*
 * The kart's pickup trigger: a sphere collider with a normal radius and a larger one while a
 * magnet is active. ActivateMagnet sets the larger radius and a countdown. ManualUpdate, called
 * from outside, runs the countdown down and restores the normal radius.
 */
using UnityEngine;

public class CoinCollectController : MonoBehaviour
{
    public float normalRadius = 1.5f;
    public float coinMagnetRadius = 8f;
    public float coinCharge = 1f;
    void Start()
    {
        GetComponent<SphereCollider>().radius = normalRadius;
    }

    bool magnet;
    float magnetTimer;
    public void ManualUpdate()
    {
        if (magnet)
        {
            magnetTimer -= Time.deltaTime;
            // The countdown uses game time, so a duration of 5 ends after five seconds of
            // Time.deltaTime.
            if(magnetTimer <= 0)
            {
                GetComponent<SphereCollider>().radius = normalRadius;
                magnet = false;
            }
        }
    }

    /// <summary>
    /// The pickup sphere collects coins for every kart, charging only the local ones, and clocks
    /// for the player.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        Player player = GetComponentInParent<MultiplayerCar>().Player;
        BaseCollectable item = other.GetComponent<BaseCollectable>();
        // Ghost players never collect coins.
        if (item is CoinController && !player.IsGhost)
        {
            item.Collect(gameObject);
            if (player.IsLocal)
            {
                GetComponentInParent<KartBatteryController>().ReceiveCharge(coinCharge);
            }
        }
        else if (item is ClockItemController && player.IsMe)
        {
            item.Collect(gameObject);
        }
    }

    public void ActivateMagnet(float duration)
    {
        magnet = true;
        // Calling it again restarts the countdown with the new duration rather than adding to the
        // time left.
        GetComponent<SphereCollider>().radius = coinMagnetRadius;
        magnetTimer = duration;
    }
}
