using UnityEngine;

/// <summary>
/// A track's baked light data asset, referenced by SceneReferences.
/// </summary>
[CreateAssetMenu(fileName = "LightData", menuName = "Track/LightData", order = 2)]
public class LightDataScriptableObject : ScriptableObject
{
}
