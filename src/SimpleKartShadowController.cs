/*
 * Keeps a sprite shadow under a kart's visual body, fades it out while the kart is airborne and
 * fades it back in on landing. Start moves the shadow under the kart's KartDef, takes the
 * InterpolateData transform found there as the pose to follow, and subscribes to the physics
 * ground-state event. ManualFixedUpdate places the shadow and ManualLateUpdate steps the fade;
 * both are driven by outside calls.
 */
using UnityEngine;

public class SimpleKartShadowController : MonoBehaviour
{
    public float yOffset = 0.005f;
    public SpriteRenderer sprite;

    public float fadeSpeed = 5.0f;

    KartPhysicsController physics;

    Transform visualRoot;

    // Use this for initialization
    void Start()
    {
        physics = GetComponentInParent<KartPhysicsController>();

        KartDef kartDef = transform.parent.GetComponentInChildren<KartDef>();
        transform.SetParent(kartDef.transform);

        // Reparenting comes first, so this search looks under KartDef.
        visualRoot = transform.parent.GetComponentInChildren<InterpolateData>().transform;

        sprite.sprite = kartDef.shadowSprite;

        shadowTransform = transform;

        if (physics != null)
        {
            physics.OnGroundStateChanged += OnGroundStateChanged;
        }
    }

    void OnDestroy()
    {
        if (physics != null)
        {
            physics.OnGroundStateChanged -= OnGroundStateChanged;
        }
    }

    void OnGroundStateChanged(bool isGrounded)
    {
        if (isGrounded)
        {
            fadingOut = false;
            fadingIn = true;
        }
        else
        {
            fadingOut = true;
            fadingIn = false;
        }
    }

    Color shadowColor = Color.black;

    bool fadingOut = false;
    bool fadingIn = false;

    float alpha = 1.0f;

    public void ManualFixedUpdate()
    {
        // Offset along the physics tire normal so the sprite sits slightly off the surface.
        shadowTransform.position = visualRoot.position + physics.tireNormal * yOffset;
        shadowTransform.rotation = visualRoot.rotation;
    }

    Transform shadowTransform;

    public void ManualLateUpdate()
    {
        bool wasUpdated = false;

        if (fadingOut)
        {
            if (alpha > 0)
            {
                // Alpha moves by fadeSpeed per second; for example, 5 gives a full fade in about
                // 0.2 s. The color is only written on frames where alpha changed.
                alpha -= Time.deltaTime * fadeSpeed;
                wasUpdated = true;
            }
        }
        else if (fadingIn)
        {
            if (alpha < 1)
            {
                alpha += Time.deltaTime * fadeSpeed;
                wasUpdated = true;
            }
        }

        if (wasUpdated)
        {
            shadowColor.a = alpha;
            sprite.color = shadowColor;
        }
    }
}
