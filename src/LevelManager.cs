/*
 * Holds the track and cup lists and routes every scene change through LoadScene. LoadScene sets
 * IsLoading and, when a loading transition exists, loads only after it has opened. OnSceneLoaded
 * clears IsLoading and runs the one callback given to LoadMenu once the menu scene is active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The tracks and career cups, the selected track, and scene loading behind the loading screen.
/// </summary>
public class LevelManager : MonoSingleton<LevelManager>
{
    public static CareerCupDef selectedCup;

    public string menuScene = "mainmenu";
    public List<TrackDef> Levels = new List<TrackDef>();
    public List<CareerCupDef> CareerCups = new List<CareerCupDef>();
    public TrackDef SelectedLevel;
    public bool IsLoading;

    Action onMenuLoaded;

    public string SelectedLevelId
    {
        get { return SelectedLevel != null ? SelectedLevel.trackID : null; }
    }

    public override void OnAwake()
    {
        // Defaults to the first track when none was assigned.
        if (SelectedLevel == null && Levels.Count > 0)
        {
            SelectedLevel = Levels[0];
        }
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        IsLoading = false;
        if (IsMainmenu() && onMenuLoaded != null)
        {
            var callback = onMenuLoaded;
            // Cleared before the call, so a callback that calls LoadMenu again keeps its new
            // callback.
            onMenuLoaded = null;
            callback();
        }
    }

    public TrackDef GetLevel(string trackID)
    {
        return Levels.Find(l => l.trackID == trackID);
    }

    public TrackDef GetCurrentLevel()
    {
        // A track is found by the active scene's name, so trackID must match the scene name.
        return GetLevel(SceneManager.GetActiveScene().name);
    }

    public void SelectLevel(TrackDef level)
    {
        SelectedLevel = level;
    }

    public bool IsLevel()
    {
        return GetCurrentLevel() != null;
    }

    public bool IsMainmenu()
    {
        return SceneManager.GetActiveScene().name == menuScene;
    }

    public void Load(string scene, GameType gameType)
    {
        Debug.Log("Load " + scene + " as " + gameType);
        GameManager.gameType = gameType;
        LoadScene(scene);
    }

    public void LoadMenu(Action callback = null)
    {
        // Replaces any pending callback. A callback left from an earlier LoadMenu stays pending
        // through Load calls until the menu scene loads.
        onMenuLoaded = callback;
        LoadScene(menuScene);
    }

    void LoadScene(string scene)
    {
        IsLoading = true;
        var transition = LoadingTransitionController.Instance;
        if (transition != null)
        {
            transition.LoadingTransitionOpen(() => SceneManager.LoadScene(scene));
        }
        else
        {
            SceneManager.LoadScene(scene);
        }
    }
}
