using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The drag area over the garage character: a horizontal drag turns the character (RotationController
/// listens).
/// </summary>
public class CharacterRotateHelper : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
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
