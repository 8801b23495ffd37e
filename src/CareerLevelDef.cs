using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CareerLevelDef", menuName = "Career/CareerLevelDef", order = 1)]
public class CareerLevelDef : ScriptableObject
{
    public string trackID; //which track/level to load for this particular career level
    public bool mirroredTrack; //if the track should be mirrored or not
    public string friendlyName; //the human-friendly name of this level
    public List<TextAsset> ghosts; //ghosts for this level
    public List<AIDef> opponents; //the definitons of the opponent ais, replays, physics stats, item drops, etc
    public AnimationCurve botSpeedCurve; 
    //the game mode and rules of the race (cup OR practice, amount of laps, super slow speed bots, no boost sticker, etc)
    public GameType gameType = GameType.CAREER; //GameType is used for controlling how the game behaves, between practice, career, online, etc.
    public int lapCount = 3; //how many laps are in the race
    public string friendlyGameModeText = ""; //the human-friendly name of this game mode (e.g. "Race 3 of 3", or "Practice Mode")
    public bool disableStartBoost; //if the turbo star and weapon cannons are disabled on a level, default false


    [Space]
    public CareerGoalDef raceGoal; //the race is completed
    public CareerGoalDef extraGoal1; //the optional goal for the race
    public CareerGoalDef extraGoal2; //another optional goal for the race
    [Space]
    public int medalRequirement; //how many of the goals must be completed (3 for all goals, 2 for all latter goals, 1 just for race goal)


    [Space] //the weapon drops throughout the level, like a road map of where items can spawn
    public float startTime = 10f;

    public List<WeaponDef> bannedItems = new List<WeaponDef>(); //these items will be taken off the weapon drop selection for the player
    public List<WeaponDef> bannedItemsBots = new List<WeaponDef>(); //these items will be taken off the weapon drop selection for the bots

    [Space]
    public List<ItemDistanceAreaList> itemDrops = new List<ItemDistanceAreaList>();
}
