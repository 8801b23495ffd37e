/*
 * Start reads the career level's laps and time, settles the ghost list and offline room outside
 * multiplayer, builds every kart and then initialises the start helper. Each frame, Update
 * advances the start helper and each kart's network item, then steps raceState from INTRO through
 * COUNTDOWN and RACE to FINISHED, never back. StartRace and UpdateRace raise the static
 * OnRaceStart and OnRaceEnd events that other components listen to, such as RaceGoalManager's goal
 * tracking. Kart poses travel between clients as 28-byte packets made by PoseBytes and read by
 * SetPose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Runs the race of a track scene: builds a kart for each player, bot and ghost of the room at its place
/// in the spawn order, plays the intro and the countdown (RaceStartHelper), starts the engines and the
/// bots, and ends the race when the local player finishes or a challenge's time runs out.
/// </summary>
public class RaceController : MonoSingleton<RaceController>
{
    /// <summary>
    /// Static, so listeners subscribe without holding the instance; each event is raised once per
    /// race.
    /// </summary>
    public static event Action OnRaceStart;
    public static event Action OnRaceEnd;

    /// <summary>
    /// Default for races outside the career; Start replaces it with the career level's lap count.
    /// </summary>
    public int lapCount = 3;
    public RaceState raceState = RaceState.INTRO;
    public List<Transform> spawnPoints = new List<Transform>();
    public GameObject namePlatePrefab;
    public Color ghostColor = new Color(0.6f, 0.8f, 1f, 0.5f);
    // Challenge seconds won per second of drifting, for each wheel on a drift surface.
    public float driftTimePerWheel = 0.5f;
    /// <summary>
    /// Seconds left in a challenge: Start loads the career level's start time, UpdateRace counts it
    /// down to zero and AddChallengeTime adds to it.
    /// </summary>
    [HideInInspector] public float challengeTime;

    readonly RaceStartHelper startHelper = new RaceStartHelper();
    /// <summary>
    /// Every kart built, in build order; kartItems holds their network items, which Update advances
    /// each frame.
    /// </summary>
    readonly List<GameObject> karts = new List<GameObject>();
    readonly List<PlayerItem> kartItems = new List<PlayerItem>();
    LapCheck playerLap;
    CameraFollowController cam;
    float introTimer;
    /// <summary>
    /// Starts at -1 so the first PlayIntro call always starts camera run 0; countdown keeps the
    /// last whole second that was logged.
    /// </summary>
    int introRun = -1;
    int countdown;

    public override bool DontDestroy()
    {
        return false;
    }

    /// <summary>
    /// The game types that take their laps, time, opponents and ghosts from
    /// GameManager.careerLevel.
    /// </summary>
    static bool IsCareer()
    {
        return GameManager.gameType == GameType.CAREER || GameManager.gameType == GameType.CHALLENGE || GameManager.gameType == GameType.DRIFT_CHALLENGE;
    }

    void Start()
    {
        if (IsCareer())
        {
            lapCount = GameManager.careerLevel.lapCount;
            challengeTime = GameManager.careerLevel.startTime;
        }
        if (GameManager.gameType != GameType.MULTIPLAYER)
        {
            // The ghost list is settled before the offline room is built.
            if (GameManager.gameType == GameType.TIME_TRIAL || GameManager.gameType == GameType.GHOST)
            {
                PrepareGhosts();
            }
            GameHelper.Instance.InitOfflineRoom();
        }
        cam = CameraFollowController.Instance;
        SpawnKarts();
        startHelper.Init();
        Debug.Log("Race " + GameManager.gameType + ": " + lapCount + " laps, " + karts.Count + " karts");
    }

    /// <summary>
    /// The ghost chosen in the ghost popup is the only one watched or raced; one of another track is dropped.
    /// </summary>
    static void PrepareGhosts()
    {
        HighscoreItem data = GameManager.timeTrialData;
        // The list is rebuilt at every race start, so ghosts of an earlier race never carry over.
        GameManager.ghosts.Clear();
        if (data != null)
        {
            GameManager.ghosts.Add(data);
        }
        string track = SceneManager.GetActiveScene().name;
        GameManager.ghosts.RemoveAll(g => g.MetadataJson.GetValue<JObject>("Metadata").GetValue<string>("TrackName") != track);
    }

    void SpawnKarts()
    {
        Player me = GameHelper.Instance.GetPlayer();
        Room room = GameHelper.Instance.GetRoom();
        // spawnOrder lists player IDs; a room without one yields an empty list, so every player
        // falls back to the first spawn point.
        List<uint> order = room.RoomData.GetValue<List<uint>>("spawnOrder", new List<uint>());
        MinimapController minimap = FindObjectOfType<MinimapController>();
        var ghosts = new List<(GameObject, GhostData)>();
        int ghostIndex = 0;
        // botIndex counts the bots given a career opponent. Clients are ordered by IsMe, and
        // OrderBy is stable with false before true, so the other players keep their room order and
        // ToList fixes that order before any kart is built.
        int botIndex = 0;
        // The local kart is built last, as building a kart selects it in KartManager.
        foreach (Player player in room.Clients.OrderBy(p => p.IsMe).ToList())
        {
            // Ghost players take the ghost entries in turn: the first ghost client gets entry 0,
            // the next gets entry 1.
            GhostData ghost = player.IsGhost ? LoadGhost(ghostIndex++) : null;
            // IndexOf gives -1 for an ID missing from spawnOrder, which the clamp turns into spawn
            // 0, and positions past the last spawn point share the last one; with order [7, 3],
            // player 3 gets spawn 1.
            Transform spawn = spawnPoints[Mathf.Clamp(order.IndexOf(player.ID), 0, spawnPoints.Count - 1)];
            GameObject kart = BuildKart(player, KartID(player, ghost, out int[] upgrades), spawn);
            // KartID also yields the upgrade levels, which are set on the physics settings once
            // the kart exists.
            kart.GetComponent<KartPhysicsSettings>().upgradeLevels = upgrades;
            // Bots take the career level's opponents in order; bots beyond that list keep the
            // kart's own AI definition.
            if (player.IsBot && IsCareer() && botIndex < GameManager.careerLevel.opponents.Count)
            {
                kart.GetComponentInChildren<KartAIController>().aiDef = GameManager.careerLevel.opponents[botIndex++];
            }
            // Other players' karts, and bots on a client that is not the master, move by the network.
            if (!player.IsMe && !player.IsGhost && !(player.IsBot && me.IsMaster))
            {
                // Input stays on for the local kart, for ghosts (whose input SetGhost turns off
                // anyway) and for bots on the master client.
                kart.GetComponent<KartInputController>().enabled = false;
            }
            // Ghost karts are set up only after the loop; the minimap entry here is only for karts
            // that are not ghosts.
            if (ghost != null)
            {
                ghosts.Add((kart, ghost));
            }
            else if (minimap != null)
            {
                minimap.AddKart(kart.transform, player.IsMe);
            }
            if (player.IsMe)
            {
                // playerLap marks the local kart; it drives the challenge timer, the finish check
                // and the camera target.
                playerLap = kart.GetComponent<LapCheck>();
                if (GameManager.gameType == GameType.TIME_TRIAL)
                {
                    // Only time trials record the local run.
                    kart.AddComponent<GhostRecorder>();
                }
                if (SceneReferences.Instance.occlusionSegments != null)
                {
                    kart.AddComponent<CustomOcclusionController>();
                }
            }
        }
        foreach (var (kart, data) in ghosts)
        {
            SetGhost(kart, data, minimap);
        }
        GameHelper.Instance.ClearKartCache();
        // Without a local kart, the camera follows the first kart built.
        GameObject target = playerLap != null ? playerLap.gameObject : karts.FirstOrDefault();
        if (cam != null && target != null)
        {
            cam.SetTarget(target);
        }
    }

    /// <summary>
    /// The kart wakes only once its player is set, since its controllers read the player when they wake.
    /// It is the player's item, relaying its pose in multiplayer.
    /// </summary>
    GameObject BuildKart(Player player, string kartID, Transform spawn)
    {
        GameObject prefab = KartManager.Instance.sharedKart;
        // sharedKart is held inactive while the instance is fetched, then put back as it was; the
        // kart.SetActive(true) further down, after the player is assigned, is what wakes the new
        // kart.
        bool prefabActive = prefab.activeSelf;
        prefab.SetActive(false);
        GameObject kart = KartManager.Instance.GetKartInstance(kartID);
        prefab.SetActive(prefabActive);
        kart.name = "Kart " + player.ID + " " + player.Username;
        kart.transform.position = spawn.position;
        kart.transform.rotation = spawn.rotation;
        kart.GetComponent<MultiplayerCar>().Player = player;
        player.Kart = kart;
        // Multiplayer races send the pose every 0.1 seconds; received packets go through SetPose
        // at their offset.
        var item = new PlayerItem
        {
            ItemId = ItemIDs.Player,
            Owner = player,
            GameObject = kart,
            ControlledByOwner = true,
            SendsData = GameManager.gameType == GameType.MULTIPLAYER,
            SendInterval = 0.1f,
            GetBytes = () => PoseBytes(kart.transform),
            OnReceiveData = (data, offset) => SetPose(kart, data, offset)
        };
        // Keyed by ItemId, so this replaces any earlier Player item of this player.
        player.PlayerItems[item.ItemId] = item;
        kartItems.Add(item);
        kart.SetActive(true);
        // Name plates are made only for other players' karts and are linked to the kart through
        // LinkedItems.
        if (namePlatePrefab != null && !player.IsMe)
        {
            GameObject plate = Instantiate(namePlatePrefab);
            plate.GetComponentInChildren<PlayerNameController>().Set(kart.transform, player.Username);
            kart.GetComponent<MultiplayerCar>().LinkedItems.Add(plate);
        }
        karts.Add(kart);
        return kart;
    }

    static string KartID(Player player, GhostData ghost, out int[] upgrades)
    {
        // The ghost's recorded kart takes precedence over the user's saved KART data; a player
        // with no User gives null, and a random kart is drawn below.
        JObject kart = ghost != null ? ghost.kartJson : player.User?.UserData.GetValue<JObject>("KART");
        // new int[4] is the default handed over for missing upgrade levels.
        upgrades = kart.GetValue("upgrades", new int[4]);
        if (kart != null)
        {
            return PlayerDataHelper.LoadKartID(kart);
        }
        List<KartDef> all = KartManager.Instance.karts;
        // Random.Range with ints excludes the upper bound, so any index from 0 to Count - 1 can be
        // drawn.
        return all[UnityEngine.Random.Range(0, all.Count)].kartID;
    }

    static GhostData LoadGhost(int index)
    {
        // Career ghosts come from the level's ghost list through GhostDataProcessor.GetGhost;
        // other modes index GameManager.ghosts, which PrepareGhosts leaves with at most one entry.
        HighscoreItem item = IsCareer() ? GhostDataProcessor.GetGhost(GameManager.careerLevel.ghosts[index]) : GameManager.ghosts[index];
        return GhostDataProcessor.ParseJSON(item.MetadataJson);
    }

    /// <summary>
    /// A ghost kart replays its recording (GhostPlayer) instead of driving; it is see-through and fades by
    /// distance to the player, and a career level's ghost stays hidden until CareerGhostController shows it.
    /// </summary>
    void SetGhost(GameObject kart, GhostData data, MinimapController minimap)
    {
        // Physics, input, drift and interpolation are switched off so that only GhostPlayer moves
        // the kart, and ignoreCollision lets other karts pass through it.
        kart.GetComponent<KartPhysicsController>().enabled = false;
        kart.GetComponent<KartInputController>().enabled = false;
        kart.GetComponent<DriftController>().enabled = false;
        kart.GetComponentInChildren<MyInterpolateController>().enabled = false;
        kart.GetComponent<KartPhysicsHelper>().ignoreCollision = true;
        GhostPlayer ghost = kart.GetComponent<GhostPlayer>();
        // Reuses a GhostPlayer the kart already carries instead of adding a second one.
        if (ghost == null)
        {
            ghost = kart.AddComponent<GhostPlayer>();
        }
        ghost.AssignGhost(data);
        // In GHOST mode the kart keeps its normal look; other modes tint it, and a career ghost
        // returns before the minimap indicator is added.
        if (GameManager.gameType != GameType.GHOST)
        {
            // Renderer.materials gives this kart's own material instances, so the tint does not
            // touch shared assets.
            List<Material> materials = kart.GetComponentsInChildren<Renderer>().SelectMany(r => r.materials).ToList();
            ghost.SetMaterials(materials, ghostColor);
            if (IsCareer())
            {
                kart.AddComponent<CareerGhostController>().Set(materials, ghostColor);
                return;
            }
        }
        if (minimap != null)
        {
            minimap.AddGhostIndicator(kart.transform);
        }
    }

    static byte[] PoseBytes(Transform t)
    {
        Vector3 p = t.position;
        Quaternion q = t.rotation;
        // Layout: seven 4-byte floats, position x, y, z then rotation x, y, z, w, copied raw in
        // the machine's byte order, 28 bytes in all.
        var bytes = new byte[28];
        Buffer.BlockCopy(new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w }, 0, bytes, 0, 28);
        return bytes;
    }

    static void SetPose(GameObject kart, byte[] data, int offset)
    {
        var values = new float[7];
        // Reads the same 28-byte layout, starting at offset within the packet.
        Buffer.BlockCopy(data, offset, values, 0, 28);
        InterpolateData interpolate = kart.GetComponent<InterpolateData>();
        // The current pose becomes the interpolation start, and the received pose becomes both the
        // end and the transform's new value.
        interpolate.interpolatePositionFrom = kart.transform.position;
        interpolate.interpolateRotationFrom = kart.transform.rotation;
        interpolate.interpolatePositionTo = kart.transform.position = new Vector3(values[0], values[1], values[2]);
        interpolate.interpolateRotationTo = kart.transform.rotation = new Quaternion(values[3], values[4], values[5], values[6]);
    }

    void Update()
    {
        // The start helper and the kart items advance every frame, whatever the race state.
        startHelper.Update();
        foreach (PlayerItem item in kartItems)
        {
            item.Update(Time.deltaTime);
        }
        if (raceState == RaceState.INTRO)
        {
            // The intro's camera runs play until the countdown may start; then the camera switches
            // to following its target.
            if (startHelper.CanStartCountdown)
            {
                raceState = RaceState.COUNTDOWN;
                if (cam != null)
                {
                    cam.SetFollow(true);
                }
            }
            else
            {
                PlayIntro();
            }
        }
        else if (raceState == RaceState.COUNTDOWN)
        {
            // Rounds the time left up to whole seconds, so 2.3 gives 3, and logs each new value
            // above zero once.
            int left = Mathf.CeilToInt((float)startHelper.TimeLeft);
            if (left != countdown && left > 0)
            {
                countdown = left;
                Debug.Log("Countdown " + left);
            }
            if (startHelper.CanStartRace)
            {
                StartRace();
            }
        }
        else if (raceState == RaceState.RACE)
        {
            UpdateRace();
        }
    }

    /// <summary>
    /// The intro shares its time among the scene's camera runs.
    /// </summary>
    void PlayIntro()
    {
        List<CameraPathHelper> runs = SceneReferences.Instance.cameraRuns;
        if (cam == null || runs.Count == 0)
        {
            return;
        }
        // Example: an IntroTime of 9 seconds over 3 runs gives 3 seconds each; at introTimer 4.1
        // run 1 plays, and Min holds the last run once the timer passes the end.
        float runTime = startHelper.IntroTime / runs.Count;
        int run = Mathf.Min((int)(introTimer / runTime), runs.Count - 1);
        // The run is picked from the time before this frame's delta is added.
        introTimer += Time.deltaTime;
        // SetPath is called only when the run changes, not every frame.
        if (run != introRun)
        {
            introRun = run;
            cam.SetPath(runs[run], runTime, true);
        }
    }

    public void SkipIntro()
    {
        startHelper.TrySkipIntro();
    }

    void StartRace()
    {
        raceState = RaceState.RACE;
        Player me = GameHelper.Instance.GetPlayer();
        // Every kart, ghosts included, gets StartEngine; only the master client wakes bot AI,
        // matching the input rule in SpawnKarts.
        foreach (GameObject kart in karts)
        {
            if (kart.GetComponent<MultiplayerCar>().Player.IsBot && me.IsMaster)
            {
                kart.GetComponentInChildren<KartAIController>().ActivateAI(true);
            }
            kart.GetComponent<KartPhysicsController>().StartEngine();
        }
        Debug.Log("Race started");
        // Raised after the engines have started.
        OnRaceStart?.Invoke();
    }

    void UpdateRace()
    {
        // The challenge clock runs only in CHALLENGE and DRIFT_CHALLENGE with a local kart, and is
        // clamped at zero; once it reaches zero, Finish is called every frame until the check
        // below sees the result finished.
        if ((GameManager.gameType == GameType.CHALLENGE || GameManager.gameType == GameType.DRIFT_CHALLENGE) && playerLap != null)
        {
            challengeTime = Mathf.Max(0f, challengeTime - Time.deltaTime);
            if (challengeTime <= 0f)
            {
                Debug.Log("Challenge time is up");
                playerLap.Finish();
            }
        }
        // FINISHED has no branch in Update, so this runs once and the race logic stops after it.
        if (playerLap != null && playerLap.GetPlayerResult().finished)
        {
            // The finished kart drives on by itself while the camera spectates.
            raceState = RaceState.FINISHED;
            Debug.Log("Race ended");
            OnRaceEnd?.Invoke();
            playerLap.GetComponent<KartInputController>().EnableAI(cam != null);
        }
    }

    public void AddChallengeTime(float time, GameType type)
    {
        // Bonus time counts only while racing and only for the game type named, so a drift bonus
        // leaves a plain CHALLENGE untouched.
        if (GameManager.gameType == type && raceState == RaceState.RACE)
        {
            challengeTime += time;
        }
    }

    /// <summary>
    /// Called each physics step of a drift with the number of wheels on drift surfaces.
    /// </summary>
    public void AddChallengeTime(int wheels, GameType type)
    {
        // Example: 4 wheels × 0.5 × a 0.02-second step adds 0.04 seconds, which is 2 challenge
        // seconds per second of drifting on all four wheels.
        AddChallengeTime(wheels * driftTimePerWheel * Time.fixedDeltaTime, type);
    }
}
