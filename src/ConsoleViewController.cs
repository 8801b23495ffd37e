/*
 * Shows the log list held by a LogReceiverCore in a ScrollRect, reusing a fixed pool of 30 row
 * objects instead of making one object per entry. Start loads the built-in Arial font before
 * building the pool, because each created row reads that font. Every LateUpdate resizes the scroll
 * content to the full log count, hides all rows, then fills rows only for the entries around the
 * current scroll offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
public class ConsoleViewController : MonoBehaviour
{
    public Transform itemRoot;
    public LogReceiverCore logReceiver;
    public Color evenColor;
    public Color oddColor;
    int poolSize = 30;
    List<GameObject> itemPool = new List<GameObject>();
    float itemHeight = 50;
    private Font logFont;
    // Start is called before the first frame update
    void Start()
    {
        logFont = (Font)Resources.GetBuiltinResource(typeof(Font), "Arial.ttf");
        InitPool();
    }

    void InitPool()
    {
        for (int i = 0; i < poolSize; ++i)
        {

            var item = CreateItem(itemHeight, 20, 25);
            item.transform.SetParent(itemRoot, false);
            itemPool.Add(item);

        }
    }

    /// <summary>
    /// Builds one row 720 wide with its anchor and pivot at the top-left, so a negative
    /// anchoredPosition.y moves it down from the top of the content; the child text is shifted
    /// right and narrowed by padding.
    /// </summary>
    public GameObject CreateItem(float height, int fontSize, int padding)
    {
        var item = new GameObject();
        var rect = item.AddComponent<RectTransform>();
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMin = new Vector2(0f, 1f);
        rect.anchorMax = new Vector2(0f, 1f);
        
        
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 720f);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        item.AddComponent<Image>();
        var textObject = new GameObject();
        var textRect = textObject.AddComponent<RectTransform>();
        textRect.pivot = new Vector2(0f, 1f);
        textRect.anchorMin = new Vector2(0f, 1f);
        textRect.anchorMax = new Vector2(0f, 1f);
        textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 720f-padding);
        textRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        textRect.anchoredPosition = new Vector2(padding, 0f);
        Text itemText = textObject.AddComponent<Text>();
        itemText.fontSize = fontSize;
        itemText.font = logFont;
        itemText.color = Color.black;
        itemText.alignment = TextAnchor.MiddleLeft;
        textObject.transform.SetParent(item.transform, false);

        return item;
    }

    void InitContent(int itemCount)
    {
        GetComponent<ScrollRect>().content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, itemCount * itemHeight);
    }

    int testiCounter = 0;
    private void LateUpdate()
    {
        List<LogItem> logList = logReceiver.GetLogs();
        InitContent(logList.Count);
        var topPos = GetComponent<ScrollRect>().content.anchoredPosition.y;
        for(int i = 0; i < itemPool.Count; ++i)
        {
            itemPool[i].SetActive(false);
        }
        // Turns the scroll offset into the first row index, starting one row early so a partly
        // visible row at the top is still filled; for example, an offset of 275 with 50-high rows
        // gives 5 - 1 = 4, covering entries 4 to 33.
        int start = (int)(topPos / itemHeight) - 1;
        int curPool = 0;

        for (int i = start; i < start + poolSize; ++i)
        {
            // Skips the index -1 produced at the very top and any index past the end of a short
            // list.
            if (i < 0 || curPool >= poolSize || i >= logList.Count)
                continue;

            var log = logList[i];
            itemPool[curPool].SetActive(true);
            itemPool[curPool].GetComponentInChildren<Text>().text = log.message;
            // Places the row by its index in the whole list, so entry 4 sits 200 below the top of
            // the content.
            itemPool[curPool].GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -i * itemHeight);
            itemPool[curPool].GetComponentInChildren<Image>().color = i % 2 == 0 ? evenColor : oddColor;
            curPool++;
        }

        Debug.Log("testilogi " + testiCounter++);
    }
}
