/*
 * Infinite scroll list content specialized for HighscoreItem rows.
 */
using UnityEngine;

public class LeaderboardContent : InfiniteScrollContent<HighscoreItem>
{

}
