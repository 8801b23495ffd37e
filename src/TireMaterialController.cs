using UnityEngine;

/// <summary>
/// The shared tire materials: the slow one shows the tread, the fast one a motion-blurred tread.
/// </summary>
public class TireMaterialController : MonoSingleton<TireMaterialController>
{
    public Material slowTireMaterial;
    public Material fastTireMaterial;
}
