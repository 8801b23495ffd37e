using UnityEngine;

/// <summary>
/// The kart's battery: coins charge it, it runs down while driving, and its charge raises the
/// kart's max speed by up to maxSpeedBonus. The battery upgrade adds capacity.
/// </summary>
public class KartBatteryController : MonoBehaviour
{
    public float capacity = 10f;
    public float capacityPerLevel = 1f;
    public float drainPerSecond = 0.25f;
    public float maxSpeedBonus = 0.1f;

    public float Charge { get; private set; }

    private KartPhysicsSettings settings;

    void Awake()
    {
        settings = GetComponentInParent<KartPhysicsSettings>();
    }

    public float GetCapacity()
    {
        int level = settings.upgradeLevels != null && settings.upgradeLevels.Length > (int)KartUpgradeType.BATTERY ? settings.upgradeLevels[(int)KartUpgradeType.BATTERY] : 0;
        return capacity + level * capacityPerLevel;
    }

    public void ReceiveCharge(float amount)
    {
        Charge = Mathf.Min(Charge + amount, GetCapacity());
        Debug.Log("battery charge " + Charge);
    }

    void FixedUpdate()
    {
        Charge = Mathf.Max(0f, Charge - drainPerSecond * Time.fixedDeltaTime);
        settings.batterySpeedMultiplier = 1f + Charge / GetCapacity() * maxSpeedBonus;
    }
}
