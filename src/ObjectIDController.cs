using UnityEngine;

/// <summary>
/// The id by which DestroyableItemsManager removes this track object on every client.
/// </summary>
public class ObjectIDController : MonoBehaviour
{
    public short objectID;
}
