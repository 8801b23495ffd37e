// Stand-in for the engine's part of the start: builds the start scene (the objects the engine would load from it),
// registers the scenes it can load, runs frames in real time and prints the game's log.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        var seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 10f;
        StandIn.Reset();
        PlayerPrefs.StandInFile = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        StandIn.RealTime = true;
        StartScene.Build();
        StartScene.Network();
        StandIn.Run(seconds);
        Debug.Log("Player stopping after " + seconds + " s");
        return 0;
    }
}
