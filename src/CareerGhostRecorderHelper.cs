/*
 * Reloads the current track as a time trial for ghost recording. StartRecording reads the current
 * level's track ID and runs Init as a coroutine, which loads the menu, waits half a second, loads
 * the track, waits again, sets the race lap count from lapCount and then raises Recording;
 * EndRecording lowers the flag.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A singleton containing basic helper methods for recording ghosts
/// </summary>
public class CareerGhostRecorderHelper : MonoSingleton<CareerGhostRecorderHelper>
{
    public int lapCount = 3;

    public bool Recording
    {
        get;
        private set;
    }

    public void StartRecording()
    {
        StartCoroutine(Init(LevelManager.Instance.GetCurrentLevel().trackID));
    }

    public void EndRecording(string ghostJson)
    {
        Recording = false;
    }

    IEnumerator Init(string levelID)
    {
        LevelManager.Instance.LoadMenu();
        yield return new WaitForSeconds(0.5f);

        LevelManager.Instance.Load(levelID, global::GameType.TIME_TRIAL);
        yield return new WaitForSeconds(0.5f);
        RaceController.Instance.lapCount = lapCount;

        Recording = true;
    }
}
