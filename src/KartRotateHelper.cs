using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The drag area over the garage kart: a horizontal drag turns the kart (RotationController
/// listens).
/// </summary>
public class KartRotateHelper : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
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
