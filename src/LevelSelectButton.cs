/*
 * Each time it is enabled, shows the name and image of the track that LevelManager has selected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelSelectButton : MonoBehaviour
{

    public TextMeshProUGUI trackName;
    public FillImage trackIcon;

    
    void OnEnable()
    {
        TrackDef trackDef = MonoSingleton<LevelManager>.Instance.SelectedLevel;

        this.trackName.text = trackDef.friendlyName;
        this.trackIcon.sprite = trackDef.trackImage;
    }
}
