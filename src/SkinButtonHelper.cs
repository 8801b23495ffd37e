using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A skin button of the skin menu: shows the skin's colour, and its click shows that skin on the
/// garage kart.
/// </summary>
public class SkinButtonHelper : MonoBehaviour
{
    public Image colorImage;

    private int skinIndex;

    void Awake()
    {
        // Added here, so the menu's own listener on the same button runs after this one.
        GetComponent<AnimatedButton>().onClick.AddListener(OnClick);
    }

    public void Set(Color color, int index)
    {
        colorImage.color = color;
        skinIndex = index;
    }

    public void OnClick()
    {
        MonoSingleton<GarageController>.Instance.kartSelector.SelectSkin(skinIndex);
    }
}
