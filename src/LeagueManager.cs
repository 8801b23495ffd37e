using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The skill rating leagues, each starting at its rank; a rating belongs to the highest league it
/// reaches, and a rating below every league to the lowest.
/// </summary>
public class LeagueManager : MonoSingleton<LeagueManager>
{
    public List<League> leagues = new List<League>();

    public List<League> GetLeagues()
    {
        return leagues;
    }

    public Sprite GetLeagueIcon(int rating)
    {
        League lowest = null;
        League reached = null;
        foreach (League league in leagues)
        {
            if (lowest == null || league.startRank < lowest.startRank)
            {
                lowest = league;
            }
            if (league.startRank <= rating && (reached == null || league.startRank > reached.startRank))
            {
                reached = league;
            }
        }
        League result = reached ?? lowest;
        return result != null ? result.leagueIcon : null;
    }
}
