using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One cup of the career cup list: its name, header, track image and trophy, the medals collected
/// of all it holds, its race count, and a lock with the trophies still needed.
/// </summary>
public class CupButtonController : MonoBehaviour
{
    public TextMeshProUGUI cupName;
    public Image cupHeader;
    public FillImage levelImage;
    public Image trophyIcon;
    public TextMeshProUGUI medalsText;
    public TextMeshProUGUI raceCountText;
    public GameObject lockRoot;
    public TextMeshProUGUI lockText;

    public void Set(string name, Sprite header, int medals, int medalsRemaining, int raceCount, Sprite levelSprite, Sprite trophySprite)
    {
        cupName.text = name.ToUpper();
        cupHeader.sprite = header;
        levelImage.sprite = levelSprite;
        trophyIcon.sprite = trophySprite;
        medalsText.text = medals + "/" + (medals + medalsRemaining);
        raceCountText.text = raceCount + (raceCount == 1 ? " RACE" : " RACES");
        lockRoot.SetActive(false);
    }

    public void Lock(int trophies, int requiredTrophies)
    {
        lockRoot.SetActive(true);
        lockText.text = trophies + " / " + requiredTrophies;
    }
}
