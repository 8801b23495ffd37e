/*
 * Sets gravityMultiplier on the KartPhysicsSettings found on the touching collider or its parents:
 * to this trigger's value on enter and to 1 on exit.
 */
using UnityEngine;

public class GravityTrigger : MonoBehaviour
{
    public float gravityMultiplier = 0;
    private KartPhysicsSettings settings;

    void OnTriggerEnter(Collider other)
    {
        settings = other.GetComponentInParent<KartPhysicsSettings>();

        if (settings != null)
        {
            ApplyMultiplier();
        }
    }

    void OnTriggerExit(Collider other)
    {
        settings = other.GetComponentInParent<KartPhysicsSettings>();

        if (settings != null)
        {
            ApplyDefault();
        }
    }

    void ApplyMultiplier()
    {
        settings.gravityMultiplier = gravityMultiplier;
    }


    void ApplyDefault()
    {
        // Writes 1 rather than any earlier value, so leaving this trigger while inside another one
        // still gives 1.
        settings.gravityMultiplier = 1;
    }
}
