/*
 * Switches a career level button between locked, open and completed looks by toggling three root
 * objects and interactability. When the level is completed, it also colours one medal image per
 * goal. SetSelection separately shows or hides a selection marker.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class CareerButtonHelper : MonoBehaviour
{
    public Image levelImage;
    public Image buttonImage;
    public Material lockedMaterial;

    public GameObject openRoot;
    public GameObject completedRoot;
    public GameObject lockedRoot;
    public GameObject selectIndicator;
    public TextMeshProUGUI levelName;
    public TextMeshProUGUI levelName2;
    public List<Image> medalImages;
    public Color medalVisibleColor;
    public Color medalInvisibleColor;

    public AnimatedButton animatedButton;
    [HideInInspector]
    public int levelIndexInCup;
    public void SetData(string name, int medals, int reqMedals, bool isLocked, List<bool> goalStates)
    {
        levelName.text = name;
        levelName2.text = name;
        // Locked takes priority over any goal state and makes the button non-interactable, so
        // AnimatedButton skips its press animation and click event.
        if (isLocked)
        {
            openRoot.SetActive(false);
            completedRoot.SetActive(false);
            lockedRoot.SetActive(true);
            animatedButton.interactable = false;
        }
        else if (goalStates[0] == true)
        {
            // The first goal decides between completed and open, so goalStates must hold at least
            // one entry, and medalImages must have at least as many entries as goalStates.
            openRoot.SetActive(false);
            completedRoot.SetActive(true);
            lockedRoot.SetActive(false);
            animatedButton.interactable = true;

            for (int i = 0; i < goalStates.Count; i++)
            {
                // For example, goals [true, false, true] light the first and third medals and dim
                // the second.
                medalImages[i].color = goalStates[i] == true ? medalVisibleColor : medalInvisibleColor;
            }

        }
        else
        {
            openRoot.SetActive(true);
            completedRoot.SetActive(false);
            lockedRoot.SetActive(false);
            animatedButton.interactable = true;
        }
    }

    public void SetSelection(bool selection)
    {
        Debug.Log("set button selectiON");
        if (selection == true)
        {
            selectIndicator.SetActive(true);
        }
        else
        {
            selectIndicator.SetActive(false);
        }
    }
}
