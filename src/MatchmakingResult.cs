using System.Collections.Generic;

/// <summary>
/// Carries a matched game, its users and the local wait time.
/// </summary>
public class MatchmakingResult
{
    public float matchmakingTime;

    public MatchmakingGame Game { get; set; }
    public List<User> Clients { get; set; }
}
