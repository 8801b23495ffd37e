/*
 * Moves one UI image as a particle. Launch caches components, stores the settings and activates
 * the object. Each LateUpdate then bends velocity by gravity, moves the image, blends its color
 * and scales it by the curve until the lifetime runs out. After that it resets and hides itself,
 * ready for another Launch.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIParticle : MonoBehaviour
{
    bool active = false;
    float speed, lifetime, rotationSpeed, startSize, gravity;
    Color startColor, endColor;
    AnimationCurve sizeCurve;
    Vector2 direction, velocity, gravityVector;
    float lifeTimeTimer = 0;
    RectTransform rectTransform;
    Image image;
    public void Launch(float speed, float lifetime, Color startColor, Color endColor, float rotationSpeed,
    float size, float gravity, Vector2 direction, AnimationCurve curve)
    {
        // Components are looked up only on the first launch, so a reused particle skips the
        // lookups.
        if (rectTransform == null)
        {
            rectTransform = GetComponent<RectTransform>();
        }
        if (image == null)
        {
            image = GetComponent<Image>();
        }
        gameObject.SetActive(true);
        Vector2 scale = rectTransform.localScale;
        scale[0] = scale[1] = size;
        rectTransform.localScale = scale;
        this.speed = speed;
        this.lifetime = lifetime;
        this.startColor = startColor;
        this.endColor = endColor;
        this.rotationSpeed = rotationSpeed;
        this.startSize = size;
        this.gravity = gravity;
        this.direction = direction;
        this.sizeCurve = curve;

        // For example, a unit direction (0,1) with speed 100 moves up 100 anchored units per
        // second.
        velocity = direction * speed;
        gravityVector.x = 0;
        gravityVector.y = gravity;
        // Gravity is set along y and turned into the parent's local frame, since anchoredPosition
        // moves in that frame.
        gravityVector = transform.parent.InverseTransformDirection(gravityVector);
        active = true;

    }
    void LateUpdate()
    {
        if (active)
        {
            if (lifeTimeTimer <= lifetime)
            {
                float dt = Time.deltaTime;
                lifeTimeTimer += dt;
                float percentLife = lifeTimeTimer / lifetime;
                if (gravity != 0)
                {
                    velocity += gravityVector * Time.deltaTime;
                }
                rectTransform.anchoredPosition += velocity * dt;
                image.color = Color.Lerp(startColor, endColor, percentLife);
                rectTransform.Rotate(0, 0, rotationSpeed * dt);
                var size = sizeCurve.Evaluate(percentLife) * startSize;
                Vector2 localScale = rectTransform.localScale;
                localScale[0] = localScale[1] = size;
                rectTransform.localScale = localScale;
            }
            else
            {
                // The timer and position are reset here and not in Launch, so the next launch
                // starts from the centre at zero elapsed time.
                lifeTimeTimer = 0;
                rectTransform.anchoredPosition = Vector2.zero;
                gameObject.SetActive(false);
            }
        }
    }
}
