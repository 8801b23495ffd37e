using System.Collections.Generic;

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
}
