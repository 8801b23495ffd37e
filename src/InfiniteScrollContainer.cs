using UnityEngine;

/// <summary>
/// A reusable row of an InfiniteScrollContent; the content fills it with the item it currently shows.
/// </summary>
public abstract class InfiniteScrollContainer<T> : MonoBehaviour
{
    public abstract void SetData(T data);
}
