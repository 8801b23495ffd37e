/// <summary>
/// A stretch of the track, as spline percents, where a kart is not put back; end below start wraps past the line.
/// </summary>
[System.Serializable]
public class NoRespawnZone
{
    public float start;
    public float end;
}
