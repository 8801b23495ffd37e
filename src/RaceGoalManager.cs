/*
 * OnAwake hooks the static RaceController events and OnDestroy unhooks them. At race start it
 * decides whether this race counts, resets its counters, gathers the scene's coins and listens to
 * the local kart's drift and boost events, and Update then counts coins while the race runs. At
 * race end it unhooks the kart, turns the level's three goals into bits and merges them into the
 * stored ones. The other public methods only read the stored bits.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Career progress: each race of each cup keeps its goals met as career bits in the user data
/// (UserData["CAREER"][cup][race], bit 0 the race goal, bits 1 and 2 the extra goals); a medal is
/// one goal met. During a career race it counts the player's coins, drift seconds and boosts, and
/// when the race ends it judges the level's goals, stores the new bits and claims them on the
/// backend.
/// </summary>
public class RaceGoalManager : MonoSingleton<RaceGoalManager>
{
    /// <summary>
    /// Lets one multiplayer race count for GameManager.careerLevel; it is cleared at every tracked
    /// race end.
    /// </summary>
    private bool multiplayerCareer;

    private bool tracking;
    private GameObject kart;
    private List<CoinController> coins = new List<CoinController>();
    private HashSet<CoinController> coinsHeld = new HashSet<CoinController>();
    private int coinCount;
    private float driftTime;
    private int boostCount;
    private int driftBoostCount;

    public override void OnAwake()
    {
        RaceController.OnRaceStart += OnRaceStart;
        RaceController.OnRaceEnd += OnRaceEnd;
    }

    void OnDestroy()
    {
        RaceController.OnRaceStart -= OnRaceStart;
        RaceController.OnRaceEnd -= OnRaceEnd;
    }

    public void SetMultiplayerCareer(bool multiplayerCareer)
    {
        this.multiplayerCareer = multiplayerCareer;
    }

    public int GetCareerBits(int cup, int race)
    {
        // A missing CAREER array, cup or race entry reads as 0, meaning no goals met.
        JArray cups = User.Me != null ? User.Me.UserData["CAREER"] as JArray : null;
        if (cups == null || cup >= cups.Count || !(cups[cup] is JArray races) || race >= races.Count)
        {
            return 0;
        }
        return (int)races[race];
    }

    public List<bool> GetGoalStates(int cup, int race)
    {
        int bits = GetCareerBits(cup, race);
        // Example: bits 5 gives the race goal met, the first extra goal not met and the second
        // extra goal met.
        return new List<bool> { (bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0 };
    }

    /// <summary>
    /// Returns the medals collected in the cup; medalCount gets all the medals it holds, three per
    /// race.
    /// </summary>
    public int GetCupCollectedMedals(int cup, out int medalCount)
    {
        // Example: a cup of 4 races holds 12 medals; & 7 keeps only the three goal bits.
        int races = MonoSingleton<LevelManager>.Instance.CareerCups[cup].careerLevelDefs.Count;
        medalCount = races * 3;
        int collected = 0;
        for (int i = 0; i < races; i++)
        {
            collected += Medals(GetCareerBits(cup, i) & 7);
        }
        return collected;
    }

    public int GetCareerLevelCount()
    {
        int count = 0;
        foreach (CareerCupDef cup in MonoSingleton<LevelManager>.Instance.CareerCups)
        {
            count += cup != null ? cup.careerLevelDefs.Count : 0;
        }
        return count;
    }

    public int GetPrimaryGoalsCompleted()
    {
        return CountGoals(1);
    }

    public int GetSecondaryGoalsCompleted()
    {
        // Mask 1 picks the race goal bit; mask 6 picks the two extra goal bits.
        return CountGoals(6);
    }

    int CountGoals(int mask)
    {
        int count = 0;
        List<CareerCupDef> cups = MonoSingleton<LevelManager>.Instance.CareerCups;
        for (int i = 0; i < cups.Count; i++)
        {
            // Null cups are skipped, as in GetCareerLevelCount.
            for (int j = 0; cups[i] != null && j < cups[i].careerLevelDefs.Count; j++)
            {
                count += Medals(GetCareerBits(i, j) & mask);
            }
        }
        return count;
    }

    /// <summary>
    /// Counts the set bits; for example, 6 gives 2.
    /// </summary>
    static int Medals(int bits)
    {
        int count = 0;
        for (; bits != 0; bits >>= 1)
        {
            count += bits & 1;
        }
        return count;
    }

    bool IsCareerRace()
    {
        CareerLevelDef level = GameManager.careerLevel;
        // && binds before ||: the level must exist, and the race is either a multiplayer race
        // flagged by SetMultiplayerCareer or one of the level's own game type when that type is
        // not multiplayer.
        return level != null && (multiplayerCareer && GameManager.gameType == GameType.MULTIPLAYER || GameManager.gameType == level.gameType && level.gameType != GameType.MULTIPLAYER);
    }

    void OnRaceStart()
    {
        tracking = IsCareerRace();
        if (!tracking)
        {
            return;
        }
        coinCount = 0;
        driftTime = 0f;
        boostCount = 0;
        driftBoostCount = 0;
        coinsHeld.Clear();
        // Coins are gathered once per race; coins created later are not watched.
        coins = new List<CoinController>(FindObjectsOfType<CoinController>());
        kart = MonoSingleton<GameHelper>.Instance.GetPlayer().Kart;
        kart.GetComponent<DriftController>().OnDriftStay += OnDriftStay;
        kart.GetComponent<KartBoostController>().OnBoostStart += OnBoostStart;
        Debug.Log("Career race started: " + GameManager.careerLevel.friendlyName);
    }

    void OnDriftStay(float sidewaysSpeed)
    {
        // Each call is one physics step of drifting, so driftTime sums seconds whatever the
        // sideways speed.
        driftTime += Time.fixedDeltaTime;
    }

    void OnBoostStart(BoostType type)
    {
        boostCount++;
        // Every boost type except ITEM, PAD and LAND counts as a drift boost.
        if (type != BoostType.ITEM && type != BoostType.PAD && type != BoostType.LAND)
        {
            driftBoostCount++;
        }
    }

    /// <summary>
    /// A collected coin is parented into the collecting kart until it respawns, so a coin newly
    /// found under the player's kart counts once.
    /// </summary>
    void Update()
    {
        if (!tracking || kart == null)
        {
            return;
        }
        foreach (CoinController coin in coins)
        {
            // A coin that leaves the kart's hierarchy is dropped from coinsHeld, so picking it up
            // again after it respawns counts again.
            if (coin != null && coin.transform.root == kart.transform.root)
            {
                if (coinsHeld.Add(coin))
                {
                    coinCount++;
                }
            }
            else
            {
                coinsHeld.Remove(coin);
            }
        }
    }

    bool IsGoalMet(CareerGoalDef goal)
    {
        // A goal the level leaves empty counts as met, so its bit is set.
        if (goal == null)
        {
            return true;
        }
        switch (goal.goalType)
        {
            case CareerGoalType.COIN_SPLASH:
                return coinCount >= goal.requiredValue;
            case CareerGoalType.DRIFT_SCORE:
                return driftTime >= goal.requiredValue;
            case CareerGoalType.DRIFT_BOOST:
                return driftBoostCount >= goal.requiredValue;
            // Any other goal type passes when the race used at most requiredValue boosts.
            default:
                return boostCount <= goal.requiredValue;
        }
    }

    /// <summary>
    /// Goals count only when the player finished the race.
    /// </summary>
    void OnRaceEnd()
    {
        if (!tracking)
        {
            return;
        }
        // Cleared first, so a repeated race end does nothing.
        tracking = false;
        multiplayerCareer = false;
        CareerLevelDef level = GameManager.careerLevel;
        if (kart != null)
        {
            kart.GetComponent<DriftController>().OnDriftStay -= OnDriftStay;
            kart.GetComponent<KartBoostController>().OnBoostStart -= OnBoostStart;
        }

        int bits = 0;
        // An unfinished race leaves bits at 0, which StoreBits finds adds nothing.
        if (kart != null && kart.GetComponent<LapCheck>().GetPlayerResult().finished)
        {
            CareerGoalDef[] goals = { level.raceGoal, level.extraGoal1, level.extraGoal2 };
            for (int i = 0; i < goals.Length; i++)
            {
                // Example: the race goal and the second extra goal met give 1 | 4 = 5.
                bits |= IsGoalMet(goals[i]) ? 1 << i : 0;
            }
        }

        List<CareerCupDef> cups = MonoSingleton<LevelManager>.Instance.CareerCups;
        for (int cup = 0; cup < cups.Count; cup++)
        {
            // The level is found by reference in the cups' lists; the first cup holding it gets
            // the bits, and a level that is in no cup stores nothing.
            int race = cups[cup] != null ? cups[cup].careerLevelDefs.IndexOf(level) : -1;
            if (race >= 0)
            {
                StoreBits(cup, race, bits);
                return;
            }
        }
    }

    void StoreBits(int cup, int race, int bits)
    {
        int old = GetCareerBits(cup, race);
        Debug.Log("Career goals of cup " + cup + " race " + race + ": " + bits + " (had " + old + ")");
        // Proceeds only when this run adds a bit: bits 3 over old 1 leaves 2, while bits 1 over
        // old 3 leaves 0 and returns.
        if ((bits & ~old) == 0)
        {
            return;
        }

        JArray cups = User.Me.UserData["CAREER"] as JArray;
        if (cups == null)
        {
            User.Me.UserData["CAREER"] = cups = new JArray();
        }
        // Missing cups and races are padded with empty arrays and zeros so that the indices exist.
        while (cups.Count <= cup)
        {
            cups.Add(new JArray());
        }
        JArray races = (JArray)cups[cup];
        while (races.Count <= race)
        {
            races.Add(0);
        }
        // ORed in, so a goal once met is never cleared.
        races[race] = old | bits;
        MonoSingleton<Backend>.Instance.SaveLocalUser();
        // The claim carries all of this run's bits, not only the newly added ones.
        MonoSingleton<Backend>.Instance.ClaimCareerChest(cup, race, bits);
    }
}
