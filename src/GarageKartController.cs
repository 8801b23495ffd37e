using UnityEngine;

/// <summary>
/// On a garage kart model: the renderer whose texture shows the kart's skin.
/// </summary>
public class GarageKartController : MonoBehaviour
{
    public Renderer kartModel;
}
