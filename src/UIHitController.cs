/*
 * Shows brief banners for a frag and for being hit, each filled through UIHitHelper.SetData and
 * animated via the ActionHandler on this GameObject. Each banner is placed 100 units above rest
 * and activated. It gets a fade-in and slide-down, then, chained after Delay(0.7), a fade-out and
 * slide-up, after which it is disabled.
 */
using VallaNex;
using UnityEngine;

public class UIHitController : MonoBehaviour
{
    public UIHitHelper fragRoot;
    public UIHitHelper hitRoot;

    /// <summary>
    /// Fetched in Start, so ShowFrag and ShowHit must not run before Start.
    /// </summary>
    ActionHandler actionHandler;

    /// <summary>
    /// Duration of each fade or slide; the return steps wait animationLength + showTime = 0.7
    /// seconds.
    /// </summary>
    float animationLength = 0.2f;
    float showTime = 0.5f;

    void Start()
    {
        actionHandler = GetComponent<ActionHandler>();
    }

    public void ShowFrag(string hitName, string weaponID, int fragCount)
    {
        // A count above 1 is appended, e.g. name X with fragCount 3 shows "X(3)"; 1 or less shows
        // the bare name.
        if (fragCount > 1)
        {
            fragRoot.SetData(hitName + "(" + fragCount + ")",weaponID);
        }
        else
        {
            fragRoot.SetData(hitName, weaponID);
        }
        actionHandler.FadeTo(fragRoot.gameObject, 0, 1, animationLength, Easing.EasingType.EASE_OUT);
        actionHandler.MoveTo(fragRoot.gameObject, new Vector3(0, 100, 0), new Vector3(0, 0, 0), animationLength, Easing.EasingType.EASE_OUT);
        actionHandler.Delay(animationLength+ showTime).FadeTo(fragRoot.gameObject, 1, 0, animationLength, Easing.EasingType.EASE_OUT);
        actionHandler.Delay(animationLength+ showTime).MoveTo(fragRoot.gameObject, new Vector3(0, 0, 0), new Vector3(0, 100, 0), animationLength, Easing.EasingType.EASE_OUT).Disable(fragRoot.gameObject);
        fragRoot.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 100, 0);
        fragRoot.gameObject.SetActive(true);
    }

    public void ShowHit(string shooterName, string weaponID)
    {
        hitRoot.SetData(shooterName, weaponID);
        actionHandler.FadeTo(hitRoot.gameObject, 0, 1, animationLength, Easing.EasingType.EASE_OUT);
        actionHandler.MoveTo(hitRoot.gameObject, new Vector3(0, 100, 0), new Vector3(0, 0, 0), animationLength, Easing.EasingType.EASE_OUT);
        actionHandler.Delay(animationLength + showTime).FadeTo(hitRoot.gameObject, 1, 0, animationLength, Easing.EasingType.EASE_OUT);
        actionHandler.Delay(animationLength + showTime).MoveTo(hitRoot.gameObject, new Vector3(0, 0, 0), new Vector3(0, 100, 0), animationLength, Easing.EasingType.EASE_OUT).Disable(hitRoot.gameObject);
        hitRoot.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, 100, 0);
        hitRoot.gameObject.SetActive(true);
    }
}
