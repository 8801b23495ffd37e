/*
 * Pairs an element ID and rect with a one-shot callback that Interact runs, then clears.
 */
using System;
using UnityEngine;



/**
 * UIクリック用
 */
public class TutorialUITarget : MonoBehaviour
{
    public string elementID;
    public RectTransform rect;
    public Action interactAction;

    public void Interact()
    {
        if (interactAction != null)
        {
            interactAction();
            interactAction = null;
        }
    }
}
