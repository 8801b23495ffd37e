/*
 * Rebuilds a snapping list of career cup buttons each time the menu is enabled, unlocking a cup
 * once the player's trophy count reaches its requirement. OnEnable rebuilds the list and flags the
 * stored selected cup, and the next Update snaps to it. Every frame, Update grows the button the
 * scroll rect reports as closest, shrinks the rest, and writes the selected or unselected colour
 * into each button's normal state. It pushes those colours with ApplyColor only when the closest
 * button changes. The menu also shows overall primary and secondary goal counts.
 */
using UnityEngine;
using UnityEngine.UI;
using static User;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using TMPro;

public class CareerCupMenuController : MonoBehaviour
{
    public RectTransform buttonRoot;
    public GameObject cupButtonPrefab;
    public SnappableScrollRect scrollRect;
    public Color notSelectedButtonColor = Color.gray;
    public TextMeshProUGUI primaryGoalProgress;
    public TextMeshProUGUI secondaryGoalProgress;
    /// <summary>
    /// int.MaxValue matches no index, so the first Update after a rebuild always applies colours.
    /// </summary>
    private int currentClosestChild = int.MaxValue;
    private bool init;
    private Color selectedButtonColor;

    private List<Transform> buttonItems = new List<Transform>();
    private List<AnimatedButton> animatedButtons = new List<AnimatedButton>();
    private int selectedCupIndex;
    private bool focusToSelectedCup;

    void OnEnable()
    {
        LoadLevels();

        for (int i = 0; i < LevelManager.Instance.CareerCups.Count; i++)
        {
            // Cups are matched by reference; if none matches, the previous index is kept.
            if (LevelManager.Instance.CareerCups[i] == LevelManager.selectedCup)
            {
                selectedCupIndex = i;
                break;
            }
        }
        focusToSelectedCup = true;
    }

    void Update()
    {
        if (focusToSelectedCup)
        {
            scrollRect.SnapToChild(selectedCupIndex);
            focusToSelectedCup = false;
        }

        int currentClosestItem = scrollRect.GetClosestChild();

        for (int i = 0; i < buttonItems.Count; i++)
        {
            if (currentClosestItem == i)
            {
                // Lerping with deltaTime × 5 closes about 8% of the gap per frame at 60 fps,
                // easing toward 1 for the closest button and 0.85 for the others.
                buttonItems[i].localScale = Vector3.Lerp(buttonItems[i].localScale, Vector3.one * 1.0f, Time.deltaTime * 5.0f);
                animatedButtons[i].normalState.color = selectedButtonColor;
            }
            else
            {
                buttonItems[i].localScale = Vector3.Lerp(buttonItems[i].localScale, Vector3.one * 0.85f, Time.deltaTime * 5.0f);
                animatedButtons[i].normalState.color = notSelectedButtonColor;
            }
        }

        // if current selected item changed, apply the new colors to the buttons
        if (currentClosestItem != currentClosestChild)
        {
            for (int i = 0; i < animatedButtons.Count; ++i)
                animatedButtons[i].ApplyColor();

            currentClosestChild = currentClosestItem;
        }
    }

    void LoadLevels()
    {
        ClearContent();
        this.init = true;
        Debug.Log("loaded career cups");


        int trophies;

        // Trophies come from HighestTrophies in the stored player stats, falling back to the skill
        // rating when that entry is null.
        JObject playerStats = (JObject)User.Me.UserData["PlayerStats"];
        if (playerStats != null)
        {
            trophies = (int)playerStats["HighestTrophies"];
        }
        else
        {
            trophies = User.Me.SkillRating;
        }

        List<CareerCupDef> cups = LevelManager.Instance.CareerCups;
        List<TrackDef> levels = LevelManager.Instance.Levels;
        float width = 0;
        for (int i = 0; i < cups.Count; i++)
        {

            if (cups[i] == null)
                continue;

            GameObject newObject = Instantiate(cupButtonPrefab);
            newObject.transform.SetParent(buttonRoot, false);

            CareerCupDef currentCup = cups[i];
            
            int raceCount = LevelManager.Instance.CareerCups[i].careerLevelDefs.Count;
            int cupMedalCount;

            // medalsRemaining is the cup's total medal count that the call outputs minus the
            // collected medals it returns, e.g. 9 in total and 4 collected gives 5.
            int currentMedalCount = RaceGoalManager.Instance.GetCupCollectedMedals(i, out cupMedalCount);
            int medalsRemaining = cupMedalCount - currentMedalCount;
            Sprite levelImage  = null;
            for (int j = 0; j < levels.Count; j++)
            {
                // If several tracks share the background ID, the last match's image is used.
                if (levels[j].trackID == currentCup.bgLevelID)
                {
                    levelImage = levels[j].trackImage;
                }
            }

            newObject.GetComponent<CupButtonController>().Set(currentCup.cupName, currentCup.cupHeader, currentMedalCount, medalsRemaining, raceCount, levelImage, currentCup.trophySprite);

            // For example, 120 trophies against a requirement of 150 locks the cup. The locked
            // button still gets a listener, which shows a tooltip instead of opening the levels
            // menu.
            if (trophies >= currentCup.requiredTrophies)
            {
                // currentCup is declared inside the loop, so each listener captures its own cup
                // and the shared trophies count.
                newObject.GetComponent<AnimatedButton>().onClick.AddListener(() =>
                {
                    Debug.Log("total medals :" + trophies + ", requirement :" + currentCup.requiredTrophies);
                    LevelManager.selectedCup = currentCup;
                    MenuStateController.Instance.OpenMenu("CAREER_LEVELS");
                });
            }
            else
            {
                newObject.GetComponent<CupButtonController>().Lock(trophies, currentCup.requiredTrophies);
                newObject.GetComponent<AnimatedButton>().onClick.AddListener(() =>
                {
                    ToolTipManager.Instance.OpenToolTip("You don't have enough trophies. Collect trophies by playing league mode");
                });
            }

            // Only the last button's preferred width is kept and handed to the scroll rect as the
            // width of every item.
            width = newObject.GetComponent<LayoutElement>().preferredWidth;
            buttonItems.Add(newObject.transform);
            this.animatedButtons.Add(newObject.GetComponent<AnimatedButton>());
            //set selected button color
            if (i == 0)
            {
                //get the color from normal state
                AnimatedButton firstButton = newObject.GetComponent<AnimatedButton>();
                // This is read right after Instantiate, before the new button's Start runs, so it
                // is the prefab's serialized normal colour rather than the white that Start
                // assigns.
                selectedButtonColor = firstButton.normalState.color;
            }
        }

        scrollRect.contentCount = cups.Count;
        scrollRect.contentWidth = width;

        primaryGoalProgress.text = RaceGoalManager.Instance.GetPrimaryGoalsCompleted() + "/" + RaceGoalManager.Instance.GetCareerLevelCount();
        // The total allows two secondary goals per career level; for example, 10 levels shows a
        // total of 20.
        secondaryGoalProgress.text = RaceGoalManager.Instance.GetSecondaryGoalsCompleted() + "/" + RaceGoalManager.Instance.GetCareerLevelCount()*2;
    }

    private void ClearContent()
    {
        currentClosestChild = int.MaxValue;
        buttonItems.Clear();
        this.animatedButtons.Clear();

        List<GameObject> tmpChildContent = new List<GameObject>();
        // Children are gathered first and destroyed afterwards. Destroy only takes effect at the
        // end of the frame, so the old buttons remain under buttonRoot while the new ones are
        // added.
        for (int i = 0; i < buttonRoot.childCount; i++)
        {
            tmpChildContent.Add(buttonRoot.GetChild(i).gameObject);
        }

        for (int i = 0; i < tmpChildContent.Count; i++)
        {
            Destroy(tmpChildContent[i]);
        }
    }
}
