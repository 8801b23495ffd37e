using UnityEngine;

/// <summary>
/// Marks a collider whose triangles go into the track's collision tree; guid fixes the order in
/// which colliders are read, so triangle indices match between the build step and the game.
/// </summary>
public class MeshColliderGUID : MonoBehaviour
{
    public float guid;
    public bool isBox;
    public BoxCollider boxCollider;
    public Mesh collisionMesh;

    void Awake()
    {
        if (isBox && boxCollider == null)
        {
            boxCollider = GetComponent<BoxCollider>();
        }
        if (!isBox && collisionMesh == null && GetComponent<MeshCollider>() != null)
        {
            collisionMesh = GetComponent<MeshCollider>().sharedMesh;
        }
    }
}
