/*
 * Holds the name text and image of one track button built by LevelSelectController.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LevelButton : MonoBehaviour
{
    public TextMeshProUGUI trackName;
    public FillImage trackImage;
}
