using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The race screen: the local player's place, the item timer, the rocket lock warning and the restart button.
/// The minimap is one of its children.
/// </summary>
public class UIController : MonoSingleton<UIController>
{
    public static event Action OnRestartButton;

    public TargetLockController targetLockController;
    public UITimerIndicator timerIndicator;
    public PositionUIController positionUI;

    public override bool DontDestroy()
    {
        return false;
    }

    void Update()
    {
        GameObject kart = GameHelper.Instance.GetPlayer().Kart;
        if (positionUI != null && kart != null)
        {
            positionUI.SetPosition(kart.GetComponent<LapCheck>().GetCurrentPosition() + 1);
        }
    }

    public void SetTimerIndicator(float time)
    {
        timerIndicator.gameObject.SetActive(true);
        timerIndicator.Set(time);
    }

    public void DisableTimerIndicator()
    {
        timerIndicator.gameObject.SetActive(false);
    }

    /// <summary>
    /// Outside multiplayer the race starts again: the offline room is cleared and the track loaded anew.
    /// </summary>
    public void RestartButton()
    {
        OnRestartButton?.Invoke();
        if (GameManager.gameType != GameType.MULTIPLAYER)
        {
            LevelManager.Instance.Load(SceneManager.GetActiveScene().name, GameManager.gameType);
        }
    }
}
