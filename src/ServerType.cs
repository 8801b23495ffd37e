/// <summary>
/// Two server kinds, TEST and LIVE.
/// </summary>
public enum ServerType
{
    TEST,
    LIVE
}
