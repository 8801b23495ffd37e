/// <summary>
/// Which ranking a leaderboard shows: high scores or skill rating.
/// </summary>
public enum LeaderboardType
{
    HIGHSCORE,
    SKILL_RATING
}
