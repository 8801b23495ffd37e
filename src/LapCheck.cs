using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Follows a kart along the track's spline: its percent of the lap, shortcuts, completed laps with
/// their times, its place among the karts and the finish, which it writes to the player's client data.
/// </summary>
public class LapCheck : MonoBehaviour
{
    public class Lap
    {
        public float startTime;
        public float endTime;

        public float GetLapTime()
        {
            return endTime - startTime;
        }
    }

    public class PlayerResult
    {
        public List<Lap> completedLaps = new List<Lap>();
        public bool finished;
        public float totalTime;
    }

    public static event Action<LapCheck> OnFinishedLap;
    public event Action<int> OnPositionChanged;

    [HideInInspector] public MultiplayerCar multiplayerCar;
    [HideInInspector] public float splineLength;
    [HideInInspector] public bool OnShortcut;
    [HideInInspector] public ShortcutDef CurrentShortcut;

    // Half the width, in track units, of the spline stretch searched around the last percent.
    public float searchDistance = 30f;

    SplineSampler sampler;
    List<ShortcutDef> shortcuts;
    MySplineResult splineData;
    float percent;
    // Line crossings: forward adds one, backward takes one; a kart on the grid behind the line starts at -1.
    int lapIndex;
    int position = -1;
    int checkpoint;
    bool racing;
    float raceStartTime;
    float lapStartTime;
    PlayerResult result = new PlayerResult();

    void Awake()
    {
        multiplayerCar = GetComponent<MultiplayerCar>();
    }

    void OnEnable()
    {
        RaceController.OnRaceStart += StartRace;
    }

    void OnDisable()
    {
        RaceController.OnRaceStart -= StartRace;
    }

    void Init()
    {
        sampler = SceneReferences.Instance.defaultSplineSampler;
        shortcuts = SceneReferences.Instance.shortcuts ?? new List<ShortcutDef>();
        splineLength = sampler.SplineLength;
        splineData = sampler.Project(transform.position, 0f, 1f);
        percent = splineData.GetPercent();
        lapIndex = percent > 0.5f ? -1 : 0;
    }

    void StartRace()
    {
        racing = true;
        raceStartTime = lapStartTime = Time.time;
    }

    void FixedUpdate()
    {
        if (sampler == null)
        {
            Init();
        }
        float last = percent;
        Vector3 pos = transform.position;
        splineData = ProjectNear(pos);
        percent = splineData.GetPercent();
        UpdateShortcut(pos);

        if (last > 0.75f && percent < 0.25f)
        {
            lapIndex++;
            if (!UsesCheckpoints() && lapIndex > result.completedLaps.Count)
            {
                CompleteLap();
            }
        }
        else if (last < 0.25f && percent > 0.75f)
        {
            lapIndex--;
        }
        UpdatePosition();
    }

    MySplineResult ProjectNear(Vector3 pos)
    {
        float searchPercent = searchDistance / splineLength;
        MySplineResult best = sampler.Project(pos, Mathf.Clamp01(percent - searchPercent), Mathf.Clamp01(percent + searchPercent), true);
        // Near the line the search also covers the other end of the spline.
        if (percent + searchPercent > 1f)
        {
            best = Closer(pos, best, sampler.Project(pos, 0f, percent + searchPercent - 1f, true));
        }
        if (percent - searchPercent < 0f)
        {
            best = Closer(pos, best, sampler.Project(pos, percent - searchPercent + 1f, 1f, true));
        }
        return best;
    }

    static MySplineResult Closer(Vector3 pos, MySplineResult a, MySplineResult b)
    {
        return (b.GetPosition() - pos).sqrMagnitude < (a.GetPosition() - pos).sqrMagnitude ? b : a;
    }

    /// <summary>
    /// A kart nearer to a shortcut's spline than to the track's is on it; its percent then runs from
    /// the shortcut's start to its end as it drives along.
    /// </summary>
    void UpdateShortcut(Vector3 pos)
    {
        CurrentShortcut = null;
        foreach (ShortcutDef s in shortcuts)
        {
            bool inside = s.startPercent <= s.endPercent ? percent >= s.startPercent && percent <= s.endPercent : percent >= s.startPercent || percent <= s.endPercent;
            if (!inside)
            {
                continue;
            }
            MySplineResult shortcutPoint = s.sampler.Project(pos, 0f, 1f);
            if ((shortcutPoint.GetPosition() - pos).sqrMagnitude < (splineData.GetPosition() - pos).sqrMagnitude)
            {
                CurrentShortcut = s;
                float end = s.endPercent < s.startPercent ? s.endPercent + 1f : s.endPercent;
                percent = Mathf.Repeat(Mathf.Lerp(s.startPercent, end, shortcutPoint.GetPercent()), 1f);
                splineData = sampler.Evaluate(percent);
                break;
            }
        }
        OnShortcut = CurrentShortcut != null;
    }

    bool UsesCheckpoints()
    {
        return CheckpointManager.Instance != null && CheckpointManager.Instance.checkpoints.Count > 0;
    }

    /// <summary>
    /// Where the track has checkpoints, a lap is done when the last one is passed after all the others in order.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        if (!UsesCheckpoints() || !CheckpointManager.Instance.checkpoints.Contains(other.gameObject))
        {
            return;
        }
        int next = CheckpointManager.Instance.CheckCheckpoint(other.gameObject, checkpoint);
        if (next >= 0)
        {
            checkpoint = next;
            if (next == 0)
            {
                CompleteLap();
            }
        }
    }

    void CompleteLap()
    {
        if (!racing || result.finished)
        {
            return;
        }
        result.completedLaps.Add(new Lap { startTime = lapStartTime, endTime = Time.time });
        lapStartTime = Time.time;
        Debug.Log(name + " lap " + result.completedLaps.Count + ": " + result.completedLaps[result.completedLaps.Count - 1].GetLapTime());
        if (result.completedLaps.Count >= MonoSingleton<RaceController>.Instance.lapCount)
        {
            Finish();
        }
        OnFinishedLap?.Invoke(this);
    }

    /// <summary>
    /// Ends this kart's race with the time since the start; the local player and, on the master, bots and
    /// ghosts write it to their client data, where the room reads it.
    /// </summary>
    public void Finish()
    {
        if (result.finished)
        {
            return;
        }
        result.finished = true;
        result.totalTime = Time.time - raceStartTime;
        Debug.Log(name + " finished in " + result.totalTime);
        Player player = multiplayerCar.Player;
        if (player.IsMe)
        {
            GameHelper.Instance.UpdateClientData("finished", true);
            GameHelper.Instance.UpdateClientData("time", result.totalTime);
        }
        else if ((player.IsBot || player.IsGhost) && GameHelper.Instance.GetPlayer().IsMaster)
        {
            player.ClientData["finished"] = true;
            player.ClientData["time"] = result.totalTime;
            GameHelper.Instance.UpdateBotData();
        }
    }

    public float GetProgress()
    {
        return lapIndex + percent;
    }

    bool IsAheadOf(LapCheck other)
    {
        if (result.finished || other.result.finished)
        {
            return result.finished && (!other.result.finished || result.totalTime < other.result.totalTime);
        }
        return GetProgress() > other.GetProgress();
    }

    void UpdatePosition()
    {
        if (multiplayerCar.Player.IsGhost)
        {
            return;
        }
        int place = 0;
        foreach (LapCheck other in GameHelper.Instance.Karts)
        {
            if (other != this && other != null && !other.multiplayerCar.Player.IsGhost && other.IsAheadOf(this))
            {
                place++;
            }
        }
        if (place != position)
        {
            position = place;
            OnPositionChanged?.Invoke(place);
        }
    }

    /// <summary>
    /// The place in the race, 0 for the leader.
    /// </summary>
    public int GetCurrentPosition()
    {
        return Mathf.Max(position, 0);
    }

    /// <summary>
    /// How far behind the leader this kart is, in track units.
    /// </summary>
    public float GetDistanceToFirst()
    {
        float first = GetProgress();
        foreach (LapCheck other in GameHelper.Instance.Karts)
        {
            if (other != null && !other.multiplayerCar.Player.IsGhost)
            {
                first = Mathf.Max(first, other.GetProgress());
            }
        }
        return (first - GetProgress()) * splineLength;
    }

    public int GetCompletedLaps()
    {
        return result.completedLaps.Count;
    }

    public PlayerResult GetPlayerResult()
    {
        return result;
    }

    public MySplineResult GetSplineData()
    {
        if (sampler == null)
        {
            Init();
        }
        return splineData;
    }
}
