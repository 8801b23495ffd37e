// Stand-in for the Tabsil tab bar: a TabController holding its tabs; a pressed tab is selected and announced.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tabsil
{
    public class TabController : MonoBehaviour
    {
        public List<TabItemController> tabs = new List<TabItemController>();
        public int selectedIndex = -1;

        public event Action<int, TabItemController> OnTabSelected;

        void Awake()
        {
            if (tabs.Count == 0)
            {
                tabs.AddRange(GetComponentsInChildren<TabItemController>(true));
            }
        }

        public void Select(TabItemController tab)
        {
            if (!tabs.Contains(tab))
            {
                tabs.Add(tab);
            }
            SetSelected(tabs.IndexOf(tab));
            if (OnTabSelected != null)
            {
                OnTabSelected(selectedIndex, tab);
            }
        }

        public void UpdateSelected(string id)
        {
            SetSelected(tabs.FindIndex(t => t != null && t.id == id));
        }

        void SetSelected(int index)
        {
            selectedIndex = index;
            for (int i = 0; i < tabs.Count; i++)
            {
                if (tabs[i] != null)
                {
                    tabs[i].selected = i == index;
                }
            }
        }
    }

    public class TabItemController : MonoBehaviour
    {
        public string id = "";
        public bool selected;

        public void OnClick()
        {
            TabController controller = GetComponentInParent<TabController>();
            if (controller != null)
            {
                controller.Select(this);
            }
        }
    }
}
