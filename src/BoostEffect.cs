/// <summary>
/// The exhaust flame a boost shows: none, blue, yellow or violet.
/// </summary>
public enum BoostEffect
{
    NONE,
    SMALL,
    MEDIUM,
    LARGE
}
