using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A vertical scroll list that keeps only enough item containers to fill the view and moves them
/// to the rows in sight, filling each through SetData. The content is sized for every item and
/// scrolls down as its anchored y grows. LastItemReached fires once per data size when the last
/// item comes into view.
/// </summary>
public class InfiniteScrollContent<T> : MonoBehaviour
{
    public ScrollRect scrollRect;
    public GameObject itemPrefab;
    public float itemHeight = 100f;

    public event Action LastItemReached;

    private List<T> data = new List<T>();
    private List<InfiniteScrollContainer<T>> containers = new List<InfiniteScrollContainer<T>>();
    private List<int> shownIndices = new List<int>();
    private int lastReachedCount = -1;

    public void UpdateData(List<T> newData, bool reset)
    {
        data = newData;
        RectTransform content = scrollRect.content;
        content.sizeDelta = new Vector2(content.sizeDelta.x, data.Count * itemHeight);

        if (reset)
        {
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
            lastReachedCount = -1;
        }

        for (int i = 0; i < shownIndices.Count; i++)
        {
            shownIndices[i] = -1;
        }
        Refresh();
    }

    void LateUpdate()
    {
        Refresh();
    }

    void Refresh()
    {
        RectTransform content = scrollRect.content;
        RectTransform view = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
        int visible = Mathf.CeilToInt(view.rect.height / itemHeight) + 1;
        int first = Mathf.Clamp(Mathf.FloorToInt(content.anchoredPosition.y / itemHeight), 0, Mathf.Max(0, data.Count - visible));

        while (containers.Count < Mathf.Min(visible, data.Count))
        {
            GameObject item = Instantiate(itemPrefab, content);
            containers.Add(item.GetComponent<InfiniteScrollContainer<T>>());
            shownIndices.Add(-1);
        }

        for (int i = 0; i < containers.Count; i++)
        {
            int index = first + i;
            bool show = index < data.Count;
            containers[i].gameObject.SetActiveFast(show);
            if (!show)
            {
                shownIndices[i] = -1;
            }
            else if (shownIndices[i] != index)
            {
                shownIndices[i] = index;
                ((RectTransform)containers[i].transform).anchoredPosition = new Vector2(0f, -index * itemHeight);
                containers[i].SetData(data[index]);
            }
        }

        if (data.Count > 0 && first + visible >= data.Count && lastReachedCount != data.Count)
        {
            lastReachedCount = data.Count;
            LastItemReached?.Invoke();
        }
    }
}
