using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A horizontal scroll rect whose contentCount children are contentWidth apart. The content is
/// anchored and pivoted at the view's left edge and padded so that child i is centred when its
/// anchored x is -i * contentWidth; it is sized to reach every child. Released drags and
/// SnapToChild glide to a child's centre.
/// </summary>
public class SnappableScrollRect : ScrollRect
{
    public int contentCount;
    public float contentWidth;
    public float snapSpeed = 10f;

    private bool snapping;
    private int snapTarget;

    public int GetClosestChild()
    {
        if (contentWidth <= 0f || contentCount <= 0)
        {
            return 0;
        }
        return Mathf.Clamp(Mathf.RoundToInt(-content.anchoredPosition.x / contentWidth), 0, contentCount - 1);
    }

    public void SnapToChild(int index)
    {
        snapTarget = Mathf.Clamp(index, 0, Mathf.Max(0, contentCount - 1));
        snapping = true;
    }

    public override void OnBeginDrag(PointerEventData eventData)
    {
        snapping = false;
        base.OnBeginDrag(eventData);
    }

    public override void OnEndDrag(PointerEventData eventData)
    {
        base.OnEndDrag(eventData);
        SnapToChild(GetClosestChild());
    }

    protected override void LateUpdate()
    {
        float width = viewRect.rect.width + Mathf.Max(0, contentCount - 1) * contentWidth;
        if (Mathf.Abs(content.rect.width - width) > 0.01f)
        {
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        }
        if (snapping)
        {
            velocity = Vector2.zero;
            Vector2 pos = content.anchoredPosition;
            float target = -snapTarget * contentWidth;
            pos.x = Mathf.Lerp(pos.x, target, Time.unscaledDeltaTime * snapSpeed);
            if (Mathf.Abs(pos.x - target) < 0.5f)
            {
                pos.x = target;
                snapping = false;
            }
            content.anchoredPosition = pos;
        }
        base.LateUpdate();
    }
}
