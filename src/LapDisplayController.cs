/*
 * Shows "current lap/total laps" for the local player, starting at 1. It updates from the static
 * LapCheck.OnFinishedLap event and unsubscribes when destroyed.
 */
using TMPro;
using UnityEngine;


public class LapDisplayController : MonoBehaviour
{
    public TextMeshProUGUI lapCount;

    // Start is called before the first frame update
    void Start()
    {
        LapCheck.OnFinishedLap += OnLapCompleted;

        lapCount.text = Mathf.Clamp(1, 1, MonoSingleton<RaceController>.Instance.lapCount).ToString() + "/" + MonoSingleton<RaceController>.Instance.lapCount;
    }

    // Update is called once per frame
    void Update()
    {

    }

    void OnDestroy()
    {
        LapCheck.OnFinishedLap -= OnLapCompleted;
    }


    public void OnLapCompleted(LapCheck sender)
    {
        // Events for other players are ignored. The lap is completed laps plus one, clamped to the
        // total, so after 3 of 3 laps it still shows 3/3.
        if (sender.multiplayerCar.Player.IsMe)
            lapCount.text = Mathf.Clamp(sender.GetCompletedLaps() + 1, 1, MonoSingleton<RaceController>.Instance.lapCount).ToString() + "/" + MonoSingleton<RaceController>.Instance.lapCount;
    }

}
