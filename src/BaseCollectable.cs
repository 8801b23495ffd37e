/*
 * Base behaviour for pickups that vanish when collected and reappear where they started. Start
 * records the local pose, parent and scale that Respawn later restores. Collect hides the object
 * and its shadow and schedules Respawn after three seconds. Respawn replays a squash-and-stretch
 * scale sequence through the action handler, so SetActionHandler must be called before the first
 * respawn.
 */
using UnityEngine;

public class BaseCollectable : MonoBehaviour
{
    public SimpleShadowController shadow;
    Vector3 originalPosition;
    Quaternion originalRotation;
    protected Vector3 originalScale;
    Transform originalParent;
    Vector3 appearScaleA;
    Vector3 appearScaleB;

    VallaNex.ActionHandler actionHandler;

    public void Start()
    {
        originalPosition = transform.localPosition;
        originalRotation = transform.localRotation;
        originalScale = transform.localScale;
        originalParent = transform.parent;
        // The tall, thin pose comes first: a unit scale gives (0.4, 1.5, 0.4), and appearScaleB
        // swaps this to a wide, flat (1.5, 0.4, 1.5).
        appearScaleA = new Vector3(originalScale.x * 0.4f, originalScale.y * 1.5f, originalScale.z * 0.4f);
        appearScaleB = new Vector3(originalScale.x * 1.5f, originalScale.y * 0.4f, originalScale.z * 1.5f);
    }

    public virtual void Collect(GameObject collector)
    {
        if (shadow != null)
        {
            shadow.gameObject.SetActive(false);
        }
        gameObject.SetActive(false);
        InvokeHelper.Invoke(Respawn, 3f);
    }

    public void SetActionHandler(VallaNex.ActionHandler handler)
    {
        actionHandler = handler;
    }

    public void Respawn()
    {
        if (shadow != null)
        {
            shadow.gameObject.SetActive(true);
        }
        gameObject.SetActive(true);
        // Collectors reparent the item when they pick it up, so the parent is restored before the
        // local position and rotation are applied.
        transform.SetParent(originalParent);
        transform.localPosition = originalPosition;
        transform.localRotation = originalRotation;
        // These are three chained 0.1 s tweens: to the tall pose, then to the flat one, then back
        // to the recorded scale.
        actionHandler.ScaleTo(gameObject, appearScaleA, 0.1f, VallaNex.Easing.EasingType.SINE_OUT)
            .ScaleTo(gameObject, appearScaleA, appearScaleB, 0.1f, VallaNex.Easing.EasingType.SINE_IN_OUT)
            .ScaleTo(gameObject, appearScaleB, originalScale, 0.1f, VallaNex.Easing.EasingType.SINE_IN);
    }
}
