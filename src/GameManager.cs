using System.Collections.Generic;
using System.Linq;

/// <summary>
/// What the next level is played as, carried from the menu to the track scene.
/// </summary>
public class GameManager : MonoSingleton<GameManager>
{
    public static GameType gameType = GameType.SINGLE_PLAYER;
    public static CareerLevelDef careerLevel;
    public static HighscoreItem timeTrialData;
    public static List<HighscoreItem> ghosts = new List<HighscoreItem>();

    public void BackToMenu()
    {
        LevelManager.Instance.LoadMenu();
    }

    /// <summary>
    /// The leader's lead over the second racer, in track units; ghosts do not count.
    /// </summary>
    public float GetDistanceBetweenFirstAndSecond()
    {
        var racers = GameHelper.Instance.Karts.Where(k => !k.multiplayerCar.Player.IsGhost).OrderByDescending(k => k.GetProgress()).ToList();
        return racers.Count < 2 ? 0f : (racers[0].GetProgress() - racers[1].GetProgress()) * racers[0].splineLength;
    }
}
