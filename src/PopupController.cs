/*
 * Holds the parts of one popup prefab and answers its buttons. Setters return the controller so
 * callers can chain them while filling a popup, and header and content text show upper-cased.
 * Close and OK both ask PopupManager to close, then report through closeCallback with false for
 * close and true for OK; ForceKeepOpen makes both buttons do nothing.
 */
using System;
using TMPro;
using UnityEngine;

public class PopupController : MonoBehaviour
{
    public TextMeshProUGUI header;
    public TextMeshProUGUI content;

    public TMP_InputField input;

    public GameObject okButton;
    public GameObject closeButton;

    public bool ForceKeepOpen;

    public bool CloseOnOk = true;

    /// <summary>
    /// Assignment replaces any earlier subscriber and null clears it, so each opening leaves
    /// exactly the callback it passes.
    /// </summary>
    public PopupController SetCloseCallback(Action<bool> callBack)
    {
        closeCallback = callBack;
        return this;
    }

    public PopupController SetHeader(string text)
    {
        if (header != null)
            header.text = text.ToUpper();
        return this;
    }
    public PopupController SetContentText(string text)
    {
        // Unlike the header, content is not null-checked, so a prefab without a content label
        // throws here.
        content.text = text.ToUpper();
        return this;
    }

    public event Action<bool> closeCallback;

    /// <summary>
    /// The defaults hide both buttons, leaving the popup closable only from code through
    /// PopupManager.ClosePopup, which does not read ForceKeepOpen.
    /// </summary>
    public PopupController ForcedPopup(bool hideOkButton = true, bool hideCloseButton = true)
    {
        ForceKeepOpen = true;
        EnableOkButton(!hideOkButton);
        EnableCloseButton(!hideCloseButton);
        return this;
    }

    public PopupController EnableOkButton(bool enabled)
    {
        if (okButton != null)
            okButton.SetActive(enabled); 
        return this;
    }
    public PopupController EnableCloseButton(bool enabled)
    {
        if (closeButton != null)
            closeButton.SetActive(enabled);
        return this;
    }

    public void OnClosePopup()
    {
        if (ForceKeepOpen)
            return;
        Debug.Log("close popup");
        MonoSingleton<PopupManager>.Instance.ClosePopup();
        closeCallback?.Invoke(false);
    }

    public void OkButton()
    {
        if (ForceKeepOpen)
            return;
        // With CloseOnOk off, the popup stays open and the callback still receives true.
        if (CloseOnOk)
            MonoSingleton<PopupManager>.Instance.ClosePopup();
        closeCallback?.Invoke(true);
    }
}
