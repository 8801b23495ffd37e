using TMPro;
using UnityEngine;

/// <summary>
/// Shows one tooltip text at a time and hides it after showTime seconds.
/// </summary>
public class ToolTipManager : MonoSingleton<ToolTipManager>
{
    public GameObject toolTipRoot;
    public TextMeshProUGUI toolTipText;
    public float showTime = 3f;

    private float hideTimer;

    public override bool DontDestroy()
    {
        return false;
    }

    public void OpenToolTip(string text)
    {
        toolTipText.text = text;
        toolTipRoot.SetActive(true);
        hideTimer = showTime;
    }

    void Update()
    {
        if (hideTimer > 0f)
        {
            hideTimer -= Time.deltaTime;
            if (hideTimer <= 0f)
            {
                toolTipRoot.SetActive(false);
            }
        }
    }
}
