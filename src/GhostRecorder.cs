/*
 * Records a kart's pose, boost, drift and steering state into a reusable sample list while a race
 * runs, then serializes it as ghost JSON when the race ends. Static race start and end events
 * toggle recording, and FixedUpdate writes one sample every third physics step, reusing
 * preallocated slots and appending past them. At race end the JSON string goes either to the
 * career ghost helper or, as bytes, to a highscore post with the scene name, kart ID and total
 * time.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class GhostRecorder : MonoBehaviour
{
	public CharacterDef characterDef;

	private List<GhostDataSample> ghostDataSamples;

	private KartBoostController boostController;

	private DriftController driftController;

	private KartInputController inputController;

	private bool isRecording;

	private int count;

	private int maxSize;

	private GhostDataSample current;

	private const int frameInterval = 3;

	/// <summary>
	/// Starts at -1 so the first recorded step advances it to 0 and takes a sample immediately.
	/// </summary>
	private int frame = -1;

	private void Start()
	{
		// If (int)(1f / fixedDeltaTime) is 50, this preallocates 6000 slots, which at one sample
		// per three steps covers 360 seconds.
		maxSize = 120 * (int)(1f / Time.fixedDeltaTime);
		boostController = base.GetComponent<KartBoostController>();
		driftController = base.GetComponent<DriftController>();
		inputController = base.GetComponent<KartInputController>();
		ghostDataSamples = new List<GhostDataSample>(maxSize);
		// Filling the slots up front lets FixedUpdate overwrite existing objects instead of
		// allocating during the race.
		for (int i = 0; i < maxSize; i++)
		{
			ghostDataSamples.Add(new GhostDataSample());
		}
	}

	private void OnEnable()
	{
		RaceController.OnRaceStart += StartRecording;
		RaceController.OnRaceEnd += EndRecording;
	}

	private void OnDisable()
	{
		// Unsubscribing mirrors OnEnable so the static events keep no handler for a disabled
		// recorder.
		RaceController.OnRaceStart -= StartRecording;
		RaceController.OnRaceEnd -= EndRecording;
	}

	private void FixedUpdate()
	{
		if (!isRecording)
		{
			return;
		}
		// Cycles through 0, 1, 2; a sample is taken only when frame wraps to 0, which is steps 1,
		// 4, 7 and so on after recording starts.
		frame++;
		if (frame >= frameInterval)
		{
			frame = 0;
		}
		if (frame > 0)
		{
			return;
		}
		// Past the preallocated capacity, new samples are appended, so the list length stays equal
		// to count.
		if (count >= maxSize)
		{
			current = new GhostDataSample();
			ghostDataSamples.Add(current);
		}
		else
		{
			current = ghostDataSamples[count];
		}
		current.position = base.transform.position;
		current.rotation = base.transform.rotation;
		boostController.GetBoostStatuses(ref current.isDriftBoostOn, ref current.isPadBoostOn, ref current.isItemBoostOn, ref current.isLandingBoostOn);
		current.isDrifting = driftController.IsDrifting();
		current.input = inputController.GetLastSteerInput();
		current.boostStage = boostController.CurrentBoostStageIndex;
		current.sparkStage = boostController.CurrentSparkStage;
		count++;
	}

	public void StartRecording()
	{
		isRecording = true;
		Debug.Log("Start recording ghost!");
	}

	public void EndRecording()
	{
		isRecording = false;
		// Career recordings take the JSON string and skip the highscore post.
		if (CareerGhostRecorderHelper.Instance.Recording)
		{
			CareerGhostRecorderHelper.Instance.EndRecording(GetGhostData().ToString(Formatting.None));
			return;
		}
		LapCheck.PlayerResult playerResult = GetComponent<LapCheck>().GetPlayerResult();
		byte[] data = Extensions.ToBytes(GetComponent<GhostRecorder>().GetGhostData().ToString(Formatting.None), null);
		Backend.Instance.PostHighscore(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, KartManager.Instance.GetSelectedKart().kartID, playerResult.totalTime, data, delegate(HttpRequest req)
		{
			Debug.Log("Highscore post: " + req.IsSuccess);
		});
	}

	public JObject GetGhostData()
	{
		LapCheck.PlayerResult playerResult = GetComponent<LapCheck>().GetPlayerResult();
		PlayerDataHelper.GetCharacterJson(characterDef);
		// The ghost keeps the step FixedUpdate records with (frameInterval); playback timing rests on it.
		GhostData ghostData = new GhostData
		{
			trackName = LevelManager.Instance.GetCurrentLevel().trackID,
			totalTime = playerResult.totalTime,
			lapTimes = new float[playerResult.completedLaps.Count],
			timestep = Time.fixedDeltaTime,
			frameInterval = GhostRecorder.frameInterval,
			kartJson = JsonExtensions.GetValue<JObject>(User.Me.UserData, "KART", null),
			characterJson = JsonExtensions.GetValue<JObject>(User.Me.UserData, "CHARACTER", null),
			drivezonePos = SceneReferences.Instance.driveZone.position,
			drivezoneScale = SceneReferences.Instance.driveZone.localScale,
			data = GetGhostDataSamples()
		};
		// Each completed lap's time fills the array sized to the lap count above.
		for (int i = 0; i < playerResult.completedLaps.Count; i++)
		{
			ghostData.lapTimes[i] = playerResult.completedLaps[i].GetLapTime();
		}
		return GhostDataProcessor.GetJSON(ghostData);
	}

	private List<GhostDataSample> GetGhostDataSamples()
	{
		// Below capacity only the first count slots hold samples; at or past it, every entry in
		// the list has been written.
		if (count < maxSize)
		{
			return ghostDataSamples.GetRange(0, count);
		}
		return ghostDataSamples;
	}

	private void PrintData(int start, int count)
	{
		// Indexes start through start + count - 1 must lie within the list.
		for (int i = start; i < start + count; i++)
		{
			GhostDataSample ghostDataSample = ghostDataSamples[i];
			Debug.Log(i + " Pos: " + ghostDataSample.position.ToString() + " Rot: " + ghostDataSample.rotation.eulerAngles.ToString());
			Debug.Log(i + " Boosts: " + ghostDataSample.isDriftBoostOn.ToString() + ", " + ghostDataSample.isPadBoostOn.ToString() + ", " + ghostDataSample.isItemBoostOn.ToString());
			Debug.Log(i + " Drift: " + ghostDataSample.isDrifting.ToString());
		}
	}
}
