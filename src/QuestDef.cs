using System;

/// <summary>
/// A quest with its progress toward its goal. previousProgressTemp holds the progress before the
/// last race, so a notification can show the step made.
/// </summary>
[Serializable]
public class QuestDef
{
    public int id;
    public string description = "";
    public int progress;
    public int goal = 1;
    public int previousProgressTemp;
}
