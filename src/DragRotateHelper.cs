using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A drag area that turns a garage model by a horizontal drag (RotationController listens). T is
/// the area itself, so each area has its own events.
/// </summary>
public abstract class DragRotateHelper<T> : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler where T : DragRotateHelper<T>
{
    public static event Action OnBeginDrag;
    public static event Action<float> OnDrag;
    public static event Action OnDragEnd;

    void IBeginDragHandler.OnBeginDrag(PointerEventData eventData)
    {
        if (OnBeginDrag != null)
        {
            OnBeginDrag();
        }
    }

    void IDragHandler.OnDrag(PointerEventData eventData)
    {
        if (OnDrag != null)
        {
            OnDrag(eventData.delta.x);
        }
    }

    void IEndDragHandler.OnEndDrag(PointerEventData eventData)
    {
        if (OnDragEnd != null)
        {
            OnDragEnd();
        }
    }
}
