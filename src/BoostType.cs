/// <summary>
/// Where a boost comes from: the three drift spark stages, a boost pad, a jump's landing, an item.
/// </summary>
public enum BoostType
{
    DRIFT_SMALL,
    DRIFT_MEDIUM,
    DRIFT_LARGE,
    PAD,
    LAND,
    ITEM
}
