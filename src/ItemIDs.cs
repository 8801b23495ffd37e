/// <summary>
/// Reserved PlayerItem ids. Spawned items get ids from their spawn and weapon numbers, never
/// negative, so the kart's own item cannot clash with one.
/// </summary>
public static class ItemIDs
{
    public const int Player = -1;
}
