using UnityEngine;

/// <summary>
/// Grows the pickup sphere collider while a magnet is active and restores it when the time runs
/// out.
/// </summary>
public class CoinCollectController : MonoBehaviour
{
    public float normalRadius = 1.5f;
    public float coinMagnetRadius = 8f;
    void Start()
    {
        GetComponent<SphereCollider>().radius = normalRadius;
    }

    bool magnet;
    float magnetTimer;
    /// <summary>
    /// Must be called each frame by its owner, or the magnet never ends.
    /// </summary>
    public void ManualUpdate()
    {
        if (magnet)
        {
            magnetTimer -= Time.deltaTime;
            if(magnetTimer <= 0)
            {
                GetComponent<SphereCollider>().radius = normalRadius;
                magnet = false;
            }
        }
    }

    /// <summary>
    /// A new activation resets the timer rather than adding to what is left.
    /// </summary>
    public void ActivateMagnet(float duration)
    {
        magnet = true;
        GetComponent<SphereCollider>().radius = coinMagnetRadius;
        magnetTimer = duration;
    }
}
