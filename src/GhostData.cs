using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// A recorded run: its samples, taken every frameInterval physics steps of timestep, with the
/// track, times, drive zone and the driver's kart and character.
/// </summary>
public class GhostData
{
    public string trackName;
    public float totalTime;
    public float[] lapTimes;
    public float timestep;
    public int frameInterval;
    public Vector3 drivezonePos;
    public Vector3 drivezoneScale;
    public JObject kartJson;
    public JObject characterJson;
    public List<GhostDataSample> data = new List<GhostDataSample>();
}
