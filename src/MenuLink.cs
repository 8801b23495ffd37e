/*
 * Sends a UI link to a URL, the garage or a menu state, all held in menuState. A value starting
 * with "http" opens in the browser. With goThroughGarage the garage opens and keeps the target as
 * its forward state. Otherwise the state opens directly, and BACK steps back in the hierarchy.
 */
using UnityEngine;

public class MenuLink : MonoBehaviour
{
    
    public string menuState = "";
    public bool goThroughGarage = false;
    public bool clearGarage = false;

    public void ActivateLink()
    {
        if (menuState.StartsWith("http"))
        {
            Application.OpenURL(menuState);
        }
        else if (goThroughGarage)
        {
            // A multiplayer career race goes to matchmaking, because OpenMenu would load the track
            // for START_CAREER_RACE.
            if (menuState == "START_CAREER_RACE" && GameManager.careerLevel.gameType == GameType.MULTIPLAYER)
            {
                MonoSingleton<RaceGoalManager>.Instance.SetMultiplayerCareer(true);
                
                MenuStateController.Instance.SetGarageForward("MATCHMAKING");
            }
            else
            {
                MenuStateController.Instance.SetGarageForward(menuState);
            }

            MenuStateController.Instance.OpenMenu("GARAGE");
        }
        else
        {
            if (clearGarage)
                MenuStateController.Instance.SetGarageForward("");
            string state = menuState;
            if (menuState == "START_CAREER_RACE" && GameManager.careerLevel.gameType == GameType.MULTIPLAYER)
            {
                state = "MATCHMAKING";
            }
            
            // Leaving through BACK also turns the multiplayer career flag off.
            if(menuState == "BACK")
            {
                MonoSingleton<RaceGoalManager>.Instance.SetMultiplayerCareer(false);
                MenuStateController.Instance.BackInHierarchy();
            }
            else
            {
                MenuStateController.Instance.OpenMenu(state);
            }
        }
    }

}
