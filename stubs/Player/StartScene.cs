// Stand-in for the engine's scenes: what the start scene holds and the scenes it loads by name, as the engine would
// load them from the game's scene files. Tests build the same start.
using UnityEngine;

public static class StartScene
{
    public static void Build()
    {
        StandIn.RegisterScene("MainMenu", MenuScene.Build);
        var managers = new GameObject("Managers");
        managers.SetActive(false);
        managers.AddComponent<Backend>();
        managers.AddComponent<Shared>();
        managers.AddComponent<GameManager>();
        var levels = managers.AddComponent<LevelManager>();
        levels.Levels.Add(new TrackDef { trackID = "Track01", friendlyName = "Harbour" });
        managers.SetActive(true);
        new GameObject("Startup").AddComponent<Startup>();
    }
}

public static class MenuScene
{
    public static void Build()
    {
        new GameObject("Menu");
    }
}
