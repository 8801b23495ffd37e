/*
 * Shows one popup at a time over a shared background on its own canvas and camera, and slides in
 * quest progress notifications. Popup prefabs load from Resources under Popups/ on first use and
 * are cached by name. OpenPopup hides whatever is shown, turns on canvas and camera, fades in the
 * background and input blocking unless a popup is already up, and animates the popup in;
 * ClosePopup animates out, stops blocking input and, after the fade, hides the popups and turns
 * the canvas off. All popup animations share one ActionHandler, which both methods clear first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VallaNex;
using System.Linq;

public class PopupManager : MonoSingleton<PopupManager>
{
    /// <summary>
    /// Shared by every popup fade and scale and by ClosePopup's delayed hide step.
    /// </summary>
    private ActionHandler actionHandler;
    public RectTransform popupRoot;
    public RectTransform notificationRoot;

    public GameObject popupBG;

    public GameObject notificationTemplate;

    /// <summary>
    /// Each prefab is instantiated once and then reused through SetActive; the key is the resource
    /// name.
    /// </summary>
    private Dictionary<string, PopupController> popupsDict = new Dictionary<string, PopupController>();

    private Canvas canvas;
    private new Camera camera;

    private CanvasGroup canvasGroup;

    /// <summary>
    /// Length of every popup fade and scale; ClosePopup waits this plus 0.05 s, 0.23 s in all,
    /// before hiding.
    /// </summary>
    private float animationDuration = .18f;

    /// <summary>
    /// Canvas and camera start off and are turned on only while a popup or notification shows;
    /// popupBG must carry a CanvasGroup.
    /// </summary>
    public override void OnAwake()
    {
        actionHandler = GetComponent<ActionHandler>();
        canvas = GetComponentInChildren<Canvas>(true);
        camera = GetComponentInChildren<Camera>(true);
        canvasGroup = popupBG.GetComponent<CanvasGroup>();
        canvas.enabled = false;
        camera.enabled = false;
    }

    public void Update()
    {
    }

    /// <summary>
    /// Only cached popups count; the notification banner is not among them.
    /// </summary>
    public bool IsPopupActive()
    {
        foreach (var popup in popupsDict)
        {
            if (popup.Value.gameObject.activeInHierarchy)
                return true;
        }
        return false;
    }

    public PopupController OpenPopup(string popupName, Action<PopupController> openCallback = null, Action<bool> closeCallback = null)
    {
        // Both steps run before anything is shown, so earlier popups are hidden and animations
        // queued by an earlier open or close do not act on this opening.
        ClearContent();
        actionHandler.ClearActions();
        // The background fade and input blocking start unless a popup is open and not closing;
        // opening over an open popup just swaps content.
        bool popupAlreadyOpen = canvas.enabled && canvasGroup.blocksRaycasts;
        camera.enabled = true;
        canvas.enabled = true;

        PopupController popup = null;

        if (!popupAlreadyOpen)
        {
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            actionHandler.FadeTo(popupBG, 0f, 1f, animationDuration, Easing.EasingType.EASE_OUT);
        }

        if (popupsDict.ContainsKey(popupName))
            popup = popupsDict[popupName];
        else
        {
            GameObject popupObject = Instantiate(Resources.Load("Popups/" + popupName) as GameObject);
            // SetParent keeps the world position here, so local position, rotation and scale are
            // reset below.
            popupObject.transform.SetParent(popupRoot);
            popup = popupObject.GetComponent<PopupController>();
            popupsDict.Add(popupName, popup);
        }

        // Last sibling draws on top of the other popups under popupRoot.
        popup.GetComponent<RectTransform>().SetAsLastSibling();
        popup.transform.localPosition = Vector3.zero;
        popup.GetComponent<RectTransform>().localRotation = Quaternion.identity;
        popup.GetComponent<RectTransform>().localScale = Vector3.one;
        popup.gameObject.SetActive(true);
        // A cached popup opens unforced, with both buttons, whatever an earlier opening forced.
        popup.EnableOkButton(true).EnableCloseButton(true).ForceKeepOpen = false;

        ShowOpenAnimation(popup.gameObject);

        // The open callback fills the popup before the close callback is set, and SetCloseCallback
        // replaces whatever an earlier opening of this cached popup left.
        openCallback?.Invoke(popup);
        popup.SetCloseCallback(closeCallback);

        return popup;
    }

    public void ClosePopup()
    {
        actionHandler.ClearActions();
        // GetComponentsInChildren skips inactive objects by default, so only popups now showing
        // are animated and later hidden; with none showing, nothing changes.
        var popups = popupRoot.GetComponentsInChildren<PopupController>();
        if (popups.Length == 0)
            return;

        foreach (var p in popups)
        {
            ShowCloseAnimation(p.gameObject);
        }

        // Turning blocksRaycasts off is what marks the popup as closing, so an OpenPopup during
        // the fade-out restarts the background fade.
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        actionHandler.FadeTo(popupBG, 1f, 0f, animationDuration, Easing.EasingType.EASE_OUT);
        actionHandler.Delay(animationDuration + 0.05f).Func(gameObject, delegate
        {
            // A quest notification still showing keeps the canvas on.
            canvas.enabled = notificationTemplate.activeSelf;
            // The camera follows the canvas so it does not render while nothing is shown.
            camera.enabled = canvas.enabled;
            foreach (var p in popups)
            {
                p.gameObject.SetActive(false);
            }
        });
    }

    private void ShowOpenAnimation(GameObject content)
    {
        // Every popup prefab needs a CanvasGroup; alpha goes to 0 so the fade starts fully
        // transparent while the popup shrinks from 1.2 to normal size.
        var alphaGroup = content.GetComponent<CanvasGroup>();
        alphaGroup.alpha = 0;
        actionHandler.FadeTo(content, alphaGroup.alpha, 1f, animationDuration, Easing.EasingType.EASE_OUT);
        actionHandler.ScaleTo(content, 1.2f * Vector3.one, Vector3.one, animationDuration, Easing.EasingType.EASE_OUT);
    }

    private void ShowCloseAnimation(GameObject content)
    {
        // Mirror of the open animation, fading to 0 while growing to 1.2; the object stays active
        // until ClosePopup's delayed step hides it.
        actionHandler.FadeTo(content, 1f, 0.0f, animationDuration, Easing.EasingType.EASE_OUT);
        actionHandler.ScaleTo(content, Vector3.one, 1.2f * Vector3.one, animationDuration, Easing.EasingType.EASE_OUT);
    }
    
    /// <summary>
    /// Hides every child of popupRoot at once, with no close animation, so only the popup about to
    /// open is visible.
    /// </summary>
    private void ClearContent()
    {
        List<GameObject> toClear = new List<GameObject>();
        for (int i = 0; i < popupRoot.childCount; i++)
        {
            toClear.Add(popupRoot.GetChild(i).gameObject);
        }
        for (int i = 0; i < toClear.Count; i++)
        {
            toClear[i].SetActive(false);
        }
    }

    /// <summary>
    /// Same as TextPopup except that the message is also written to the error log.
    /// </summary>
    public PopupController ErrorPopup(string message, string header = "Error", Action<bool> closeCallback = null)
    {
        Debug.LogError("ErrorPopup = " + header + ": " + message);

        return OpenPopup("TextPopup", popup =>
        {
            popup.SetHeader(header);
            popup.SetContentText(message);
        }, closeCallback);
    }

    public PopupController TextPopup(string message, string header, Action<bool> closeCallback = null)
    {
        return OpenPopup("TextPopup", popup =>
        {
            popup.SetHeader(header);
            popup.SetContentText(message);
        }, closeCallback);
    }

    public PopupController WaitingPopup(string message, string header, Action<bool> closeCallback = null)
    {
        // Uses the LoadingPopup prefab rather than TextPopup.
        return OpenPopup("LoadingPopup", popup =>
        {
            popup.SetHeader(header);
            popup.SetContentText(message);
        }, closeCallback);
    }

    public PopupController InputPopup(string message, string header, Action<string> closeCallback)
    {
        // Captured from the open callback, which OpenPopup invokes before returning, so the close
        // callback can read the input field later.
        PopupController openedPopup = null;
        return OpenPopup("InputPopup", popup =>
        {
            openedPopup = popup;
            popup.SetHeader(header);
            popup.SetContentText(message);
        }, ok =>
        {
            if (ok)
            {
                // OK passes the typed text, or an empty string if the prefab has no input field;
                // close passes null, so callers can tell cancel from empty input.
                closeCallback(openedPopup != null && openedPopup.input != null ? openedPopup.input.text : "");
            }
            else
                closeCallback(null);
        });
    }

    public void ShowProgressedQuestNotifications(List<QuestDef> progressedQuests)
    {
        // A call while a notification is already showing returns at once, and those progressed
        // quests are not shown.
        if (!notificationTemplate.activeSelf)
        {
            notificationTemplate.SetActive(true);
            // Parented with worldPositionStays false so its UI-local layout is kept under
            // notificationRoot.
            notificationTemplate.transform.SetParent(notificationRoot,false);
            var rect = notificationTemplate.GetComponent<RectTransform>();
            Vector3 rootPos = new Vector3(0, 0, 0);

            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
            canvas.enabled = true;
            camera.enabled = true;
            // Slides in, holds 2.5 s per quest, slides out, then hides. Example: 3 quests give 0.5
            // + 7.5 + 0.5 + 1 = 9.5 s before the canvas turns off.
            // The notification runs on its own handler, so opening or closing a popup does not cancel it.
            notificationRoot.gameObject.GetActionHandler().MoveTo(notificationTemplate, new Vector3(0, 200, 0), rootPos, 0.5f, Easing.EasingType.SINE_OUT).Delay(2.5f * progressedQuests.Count)
                .MoveTo(notificationTemplate, rootPos, new Vector3(0, 200, 0),0.5f, Easing.EasingType.SINE_IN).Delay(1f)
                .Func(canvas.gameObject, delegate { 
                    // Leaves the canvas on for a popup opened meanwhile.
                    canvas.enabled = IsPopupActive(); 
                    camera.enabled = canvas.enabled;
                    notificationTemplate.SetActive(false);
                }, (go, time) => { });
            // Starts off screen, 200 units above its resting point, matching the origin of the
            // first MoveTo.
            rect.anchoredPosition = new Vector3(0, 200, 0);

            // An empty list still slides the banner in and out, with no quest data set on it.
            for (int i = 0; i < progressedQuests.Count; i++)
            {
                ProgressNotification(notificationTemplate, progressedQuests[i], i);
            }
        }
    }

    private void ProgressNotification(GameObject notification, QuestDef quest, int index)
    {
        // Each quest's data goes onto the banner index times 2.5 s after the call. Example: index
        // 2 is set at 5 s, inside the hold that for 3 quests runs from 0.5 s to 8 s.
        float delaytime = index * 2.5f;
        notificationRoot.gameObject.GetActionHandler().Delay(delaytime).Func(notification,
            delegate
            {
                notification.GetComponent<NotificationHelper>().SetData(quest, quest.previousProgressTemp);
            });
    }

}
