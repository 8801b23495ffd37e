/// <summary>
/// A shortcut: its own spline, leaving the track's spline at startPercent and joining it again at endPercent.
/// </summary>
[System.Serializable]
public class ShortcutDef
{
    public SplineSampler sampler;
    public float startPercent;
    public float endPercent;
}
