using UnityEngine;

/// <summary>
/// A computer driver: its skill from 0 to 1 sets its lane and how well it uses items.
/// </summary>
[CreateAssetMenu(fileName = "AIDef", menuName = "Career/AIDef", order = 3)]
public class AIDef : ScriptableObject
{
    public float difficulty = 0.5f;
}
