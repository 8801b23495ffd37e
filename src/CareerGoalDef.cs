using UnityEngine;

/// <summary>
/// The kinds of goal a career level can set.
/// </summary>
public enum CareerGoalType {
    COIN_SPLASH,
    DRIFT_SCORE,
    DRIFT_BOOST,
    NO_BOOST
}

[CreateAssetMenu(fileName = "CareerGoalDef", menuName = "Career/CareerGoalDef", order = 1)]
public class CareerGoalDef : ScriptableObject
{
    public CareerGoalType goalType;
    public int requiredValue; //the amount of coins, seconds drifted etc for example
    public string friendlyName = "";
}
