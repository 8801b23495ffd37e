/// <summary>
/// Four node kinds: MATCH, LOCK, REWARD and CORNER.
/// </summary>
public enum NodeType
{
    MATCH,
    LOCK,
    REWARD,
    CORNER
}
