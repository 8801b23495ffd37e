using System;

/// <summary>
/// Where the game's servers are: a setting (the environment variables KART_BACKEND_HOST and
/// KART_MATCHMAKING_HOST), this machine by default.
/// </summary>
public static class Hosts
{
    public static string BackendHost = Setting("KART_BACKEND_HOST");
    public static string MatchmakingHost = Setting("KART_MATCHMAKING_HOST");

    static string Setting(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return String.IsNullOrEmpty(value) ? "localhost" : value;
    }
}
