/*
 * On each enable, shows the league icon for the local user's skill rating and warns once about the
 * disconnect penalty when the stored RaceStarted flag is set. The shown flag is stored even when
 * another popup blocks the warning, so the warning is then skipped.
 */
using UnityEngine;
using UnityEngine.UI;

public class MultiplayerMenuController : MonoBehaviour
{
    public Image leagueIcon;

    private void OnEnable()
    {
        leagueIcon.sprite = MonoSingleton<LeagueManager>.Instance.GetLeagueIcon(User.Me.SkillRating);
        if (PlayerPrefs.GetInt("RaceStarted", 0) > 0 && PlayerPrefs.GetInt("DisconnectPopupShown", 0) == 0)
        {
            PlayerPrefs.SetInt("DisconnectPopupShown", 1);
            if (!MonoSingleton<PopupManager>.Instance.IsPopupActive())
            {
                MonoSingleton<PopupManager>.Instance.ErrorPopup("You have not finished your previous race and you have received disconnect penalty of -30 trophies", "Disconnect penalty", null);
            }
        }
    }
}
