/// <summary>
/// The four upgradable parts of a kart, in the order of the user data's upgrade levels.
/// </summary>
public enum KartUpgradeType
{
    SPEED,
    ACCELERATION,
    HANDLING,
    BATTERY
}
