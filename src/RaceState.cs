/// <summary>
/// Race phases that RaceController steps through in order, from INTRO to FINISHED.
/// </summary>
public enum RaceState
{
    INTRO,
    COUNTDOWN,
    RACE,
    FINISHED
}
