/// <summary>
/// A custom race: a game room joined by name rather than through matchmaking. Each client marks
/// itself ready in its client data ("customReady"); the race starts once all of them are.
/// </summary>
public static class CustomRaceHelper
{
    public static bool IsCustomRace;

    public static void SetReady(bool ready)
    {
        GameHelper.Instance.UpdateClientData("customReady", ready);
    }

    public static bool IsAllReady()
    {
        Room room = GameHelper.Instance.GetRoom();
        return IsCustomRace && room.HasJoinedRoom && room.CheckBooleanOnPlayers("customReady");
    }
}
