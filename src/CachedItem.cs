/*
 * Lazily refreshes a value through a supplied function once it is missing or older than the cache
 * time, optionally passing the old and new values to a callback.
 */
using System;
using UnityEngine;

public class CachedItem<T>
{
    public double TotalSeconds => (DateTime.UtcNow - LastUpdate).TotalSeconds;
    public bool ShouldUpdate => TotalSeconds > CacheTimeSeconds;
    public bool HasValue => item != null;
    public int CacheTimeSeconds = 120; // 2 minutes
    public DateTime LastUpdate = DateTime.UtcNow;
    public Func<T> UpdateFunc;
    public Action<T, T> AfterUpdateFunc;

    private T item;
    public T Item
    {
        get
        {
            // For example, with 120 seconds, a read 121 seconds after the last set triggers a
            // refresh.
            if (item == null || ShouldUpdate)
            {
                Debug.Log("Try to update cached item...");
                try
                {
                    if (UpdateFunc != null)
                    {
                        var oldVal = item;
                        var newVal = UpdateFunc();
                        // Assigning through the setter restarts the cache timer. If UpdateFunc
                        // throws, the timer is untouched, so the next read retries and the old
                        // value is returned.
                        Item = newVal;
                        if (AfterUpdateFunc != null)
                            AfterUpdateFunc(oldVal, newVal);
                    }
                    else
                        Debug.Log("Update function not found...");
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
            else
                Debug.Log("No need to update cached item!");
            return item;
        }
        set
        {
            LastUpdate = DateTime.UtcNow;
            item = value;
        }
    }

    public CachedItem(T item)
    {
        Item = item;
    }

    public CachedItem(Func<T> updateFunc)
    {
        UpdateFunc = updateFunc;
    }

    /// <summary>
    /// Seeding the value also restarts the timer, so the first call to UpdateFunc waits a full
    /// cache period.
    /// </summary>
    public CachedItem(Func<T> updateFunc, T item) : this(updateFunc)
    {
        Item = item;
    }

    public static explicit operator T(CachedItem<T> item)
    {
        return item.Item;
    }
}
