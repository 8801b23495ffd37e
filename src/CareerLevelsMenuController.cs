/*
 * Builds the scrollable career map for the selected cup and drives its level info panel. On each
 * enable, LoadLevels destroys the old buttons, lines and corner nodes, finds the cup's index and
 * level offset, and sizes the content from the highest node. SetNodes then walks the node tree
 * depth-first from its root, spawning one prefab per node and a line to each child, and carries a
 * locked flag down each branch. The walk records the last unlocked match, which is shown in the
 * panel and then selected and scrolled to once in LateUpdate. Clicking an unlocked match swaps the
 * panel contents with a slide-and-fade animation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static VallaNex.Easing;
using VallaNex;

public class CareerLevelsMenuController : MonoBehaviour
{
	public ScrollRect scrollRect;
	public RectTransform content;
	public RectTransform linesRoot;
	public RectTransform buttonRoot;
	public RectTransform cornerNodesRoot;

	public GameObject cornerNodePrefab;
	public GameObject careerButtonPrefab;
	public GameObject careerRewardButtonPrefab;
	public GameObject careerLockPrefab;

	public GameObject cupDisplay;

	public Sprite lineSprite;
	public Color lineColorUnlocked;
	public Color lineColorLocked;

	public List<GameObject> medals;
	public TextMeshProUGUI primaryGoalInfo;
	public TextMeshProUGUI secondaryGoalInfoA;
	public TextMeshProUGUI secondaryGoalInfoB;
	public TextMeshProUGUI levelName;
	public TextMeshProUGUI gameMode;
	public GameObject nextButton;
	public FillImage trackImage;
	public Color visibleMedalColor;
	public Color invisibleMedalColor;

	public RectTransform viewPort;

	ActionHandler actionHandler;

	private int currentCupIndex;

	private int nodeLevelIndex;

	private int cupIndex;

	/// <summary>
	/// Sum of the level counts of all cups before this one, so race numbers continue across cups.
	/// </summary>
	private int levelsBeforeThisCup;
	private int collectedCupMedals;

	private CareerCupDef careerCup;

	private float contentSizeY;

	/// <summary>
	/// Index in the cup of the last unlocked match node visited by SetNodes; LoadLevels reads it
	/// after the walk.
	/// </summary>
	private int lastAvailableLevel;

	/// <summary>
	/// Set during LoadLevels and used once by LateUpdate, which selects and scrolls to focusTarget.
	/// </summary>
	private RectTransform focusTarget;
	private bool focusToButton;

	void Start()
	{
		actionHandler = GetComponent<ActionHandler>();
	}

	void OnEnable()
	{
		LoadLevels();
	}

	/// <summary>
	/// Children are gathered from all three roots first, and only then destroyed.
	/// </summary>
	private void ClearContents()
	{
		List<GameObject> oldChildren = new List<GameObject>();

		for (int i = 0; i < buttonRoot.childCount; i++)
		{
			oldChildren.Add(buttonRoot.GetChild(i).gameObject);
		}

		for (int i = 0; i < linesRoot.childCount; i++)
		{
			oldChildren.Add(linesRoot.GetChild(i).gameObject);
		}

		for (int i = 0; i < cornerNodesRoot.childCount; i++)
		{
			oldChildren.Add(cornerNodesRoot.GetChild(i).gameObject);
		}

		for (int i = 0; i < oldChildren.Count; i++)
		{
			Destroy(oldChildren[i]);
		}
	}

	private void LoadLevels()
	{
		ClearContents();

		//Find out which cup we are playing for
		cupIndex = 0;
		levelsBeforeThisCup = 0;
		Debug.Log("loaded career levels: ");

		careerCup = LevelManager.selectedCup;
		NodeData rootNode = null;
		bool foundroot = false;

		float maxY = float.MinValue;
		int ignored;

		// If the selected cup is not in the list, cupIndex stays 0 and the first cup's medals are
		// used.
		var cups = MonoSingleton<LevelManager>.Instance.CareerCups;
		for (int i = 0; i < cups.Count; i++) 
		{
			if (cups [i] != null && cups [i] == careerCup) 
			{
				cupIndex = i;
			}
		}

		ignored = 0;
		collectedCupMedals = MonoSingleton<RaceGoalManager>.Instance.GetCupCollectedMedals (cupIndex, out ignored);

		// Example: if the earlier cups have 5 and 7 levels and cupIndex is 2, levelsBeforeThisCup
		// is 12, so this cup's first race is numbered 13.
		for (int i = 0; i < cupIndex; i++) 
		{
			levelsBeforeThisCup += cups [i].careerLevelDefs.Count;
		}

		//get height
		for (int i = 0; i < careerCup.nodeDatas.Count; i++) 
		{
			var data = careerCup.nodeDatas[i];
			if (data.position.y > maxY) 
			{
				maxY = data.position.y;
			}
			// The root is the first node whose index appears in no node's childNodeIndices; once
			// one is found, no further candidates are checked.
			if(!foundroot)
			{
				bool isRoot = true;
				for (int j = 0; j < careerCup.nodeDatas.Count; j++) 
				{
					if (careerCup.nodeDatas[j].childNodeIndices.Contains(i)) {
						isRoot = false;
						break;
					}
				}
				if (isRoot) {
					rootNode = careerCup.nodeDatas[i];
					foundroot = true;
				}
			}
		}

		// Content height is the highest node y plus a 200 unit margin.
		contentSizeY = maxY + 200f;
		content.sizeDelta = new Vector2(content.sizeDelta.x, contentSizeY);

		if (rootNode != null) {
			SetNodes (careerCup.nodeDatas, rootNode, false);
		}


		// Setting careerLevel first makes SetCupDisplay see the same level, so it fills the panel
		// at once without the swap animation.
		GameManager.careerLevel = careerCup.careerLevelDefs[lastAvailableLevel];
		SetCupDisplay (careerCup.careerLevelDefs[lastAvailableLevel], MonoSingleton<RaceGoalManager>.Instance.GetGoalStates(cupIndex, lastAvailableLevel), true);
		focusToButton = true;
	}

	/// <summary>
	/// locked is a per-branch value: a change made at this node reaches only its descendants and
	/// the lines to them, never its siblings.
	/// </summary>
	void SetNodes(List<NodeData> nodeDatas, NodeData node, bool locked) 
	{
		if (node.type == NodeType.MATCH) {
			GameObject btn = Instantiate (careerButtonPrefab);
			btn.transform.SetParent (buttonRoot);
			btn.GetComponent<RectTransform> ().anchoredPosition = node.position;
			btn.GetComponent<RectTransform> ().localScale = Vector3.one;

			CareerButtonHelper buttonHelper = btn.GetComponent<CareerButtonHelper> ();
			buttonHelper.levelIndexInCup = node.levelNodeIndex;

			CareerLevelDef level = careerCup.careerLevelDefs [node.levelNodeIndex];
			TrackDef track = MonoSingleton<LevelManager>.Instance.GetLevel (level.trackID);

			int indexInCup = node.levelNodeIndex;
			int levelNumberOverall = levelsBeforeThisCup + indexInCup;

			var goalStates = MonoSingleton<RaceGoalManager>.Instance.GetGoalStates(cupIndex, indexInCup);

			// Race numbers are 1-based and padded to two digits: overall index 0 gives "01", 8
			// gives "09" and 9 gives "10".
			string raceNumber;
			if (levelNumberOverall < 9) {
				raceNumber = "0"+(levelNumberOverall + 1).ToString ();
			}
			else {
				raceNumber = (levelNumberOverall + 1).ToString ();
			}
			buttonHelper.SetData(raceNumber, -1, level.medalRequirement, locked, goalStates);

			// Each unlocked match overwrites lastAvailableLevel and focusTarget, so after the walk
			// they hold the last one visited in depth-first order.
			if (!locked) 
			{
				lastAvailableLevel = indexInCup;
				focusTarget = btn.GetComponent<RectTransform> ();
				// indexInCup, level and goalStates are captured per button, so each listener shows
				// its own level.
				btn.GetComponent<AnimatedButton> ().onClick.AddListener (() => {
					SelectButton (indexInCup);
					SetCupDisplay (level, goalStates, true);
				});
			}

			// A match whose first goal state is false locks everything below it.
			if (!goalStates[0]) 
			{
				locked = true;
			}
		} else if (node.type == NodeType.LOCK) 
		{
			GameObject btn = Instantiate (careerLockPrefab);
			btn.transform.SetParent (buttonRoot);
			btn.GetComponent<RectTransform> ().anchoredPosition = node.position;
			btn.GetComponent<RectTransform> ().localScale = Vector3.one;

			CareerLockHelper lockHelper = btn.GetComponent<CareerLockHelper>();

			// Under an already locked branch, the lock hides its medal count. Otherwise collected
			// medals are compared with lockRequiredMedals: for example, 4 of 6 shows "4 / 6" and
			// locks the branch.
			if (locked) 
			{
				lockHelper.Lock (false, 0, 0);
			} 
			else if (collectedCupMedals < node.lockRequiredMedals) 
			{
				lockHelper.Lock (true, collectedCupMedals, node.lockRequiredMedals);
				locked = true;
			} 
			else 
			{
				lockHelper.Unlock ();
			}
		} else if (node.type == NodeType.REWARD) 
		{
			GameObject btn = Instantiate (careerRewardButtonPrefab);
			btn.transform.SetParent (buttonRoot);
			btn.GetComponent<RectTransform> ().anchoredPosition = node.position;
			btn.GetComponent<RectTransform> ().localScale = Vector3.one;

			CareerRewardButtonHelper rewardHelper = btn.GetComponent<CareerRewardButtonHelper>();

			// Locked takes precedence over claimed; a chest counts as claimed only if its rewardID
			// is in ClaimedChests.
			if (locked) 
			{
				rewardHelper.SetState (CareerChestVisualState.LOCKED, node.rewardID);
			} 
			else if (User.Me.ClaimedChests != null && User.Me.ClaimedChests.Contains(node.rewardID)) 
			{
				rewardHelper.SetState (CareerChestVisualState.CLAIMED, node.rewardID);
			} 
			else 
			{
				rewardHelper.SetState (CareerChestVisualState.CLAIMABLE, node.rewardID);
			}
		} 
		else 
		{
			// Any other node type becomes a corner node, greyed when locked.
			GameObject btn = Instantiate (cornerNodePrefab, cornerNodesRoot);
			btn.GetComponent<RectTransform> ().anchoredPosition = node.position;
			if (locked) 
			{
				btn.GetComponent<Image> ().color = Color.gray;
			}
		}

		// Each child is built before its connecting line, and both use this node's locked value
		// after the checks above.
		for (int i = 0; i < node.childNodeIndices.Count; i++) 
		{
			SetNodes (nodeDatas, nodeDatas [node.childNodeIndices [i]], locked);
			SetNodeLine (node, nodeDatas [node.childNodeIndices [i]], locked);
		}
	}

	/// <summary>
	/// Node positions are treated as local to linesRoot. The rect spans their bounding box plus 50
	/// units per axis and is centred on the midpoint: (0,0) and (100,300) give a 150 by 350 rect
	/// centred at (50,150).
	/// </summary>
	void SetNodeLine(NodeData a, NodeData b, bool locked) 
	{
		GameObject lineObject = new GameObject ("imageRect", typeof(RectTransform));
		lineObject.transform.SetParent (linesRoot, false);
		Vector3 localA = a.position;
		Vector3 localB = b.position;
		Vector3 worldA = linesRoot.TransformPoint (localA);
		Vector3 worldB = linesRoot.TransformPoint (localB);

		Color lineColor = locked ? Color.gray : Color.white;

		lineObject.GetComponent<RectTransform> ().sizeDelta = new Vector2 (Mathf.Abs (localA.x - localB.x) + 50f, Mathf.Abs (localA.y - localB.y) + 50f);
		lineObject.GetComponent<RectTransform> ().position = worldA + (0.5f * (worldB - worldA));

		CareerCupLineImage image = lineObject.AddComponent<CareerCupLineImage> ();

		image.SetPoints (worldA, worldB, lineSprite, lineColor);
	}

	/// <summary>
	/// Selects the one button whose levelIndexInCup matches and deselects all others.
	/// </summary>
	private void SelectButton(int buttonIndex)
	{
		CareerButtonHelper[] buttons = buttonRoot.GetComponentsInChildren<CareerButtonHelper> ();
		for (int i = 0; i < buttons.Length; i++)
		{
			if (buttonIndex == buttons [i].levelIndexInCup)
			{
				buttons [i].SetSelection (true);
			}
			else
			{
				buttons [i].SetSelection (false);
			}
		}
	}

	/// <summary>
	/// If level is already GameManager.careerLevel, the panel refills in place. Otherwise
	/// cupDisplay slides 200 units right and fades out over 0.1 s, the Func step swaps the texts,
	/// and it slides back and fades in over 0.25 s.
	/// </summary>
	private void SetCupDisplay(CareerLevelDef level, List<bool> goalStates, bool hasAccess = true)
	{
		if (GameManager.careerLevel == level)
		{
			SetDisplayInfo(level, goalStates, hasAccess);
		}
		else
		{
			this.actionHandler.MoveTo(cupDisplay, Vector3.zero, new Vector3(200, 0, 0), 0.1f, EasingType.SINE_IN).Func(null, (GameObject go) => SetDisplayInfo(level, goalStates, hasAccess), null, 0f, EasingType.LINEAR).MoveTo(cupDisplay, new Vector3(200, 0, 0), Vector3.zero, 0.25f, EasingType.SINE_OUT);

			this.actionHandler.FadeTo(cupDisplay, 1, 0, 0.1f, EasingType.LINEAR).FadeTo(cupDisplay, 0, 1, 0.25f, EasingType.LINEAR);


		}
	}

	private void SetDisplayInfo(CareerLevelDef level, List<bool> goalStates, bool hasAccess = true)
	{
		// Setting careerLevel here makes a repeated SetCupDisplay call with the same level skip
		// the animation.
		GameManager.careerLevel = level;
		primaryGoalInfo.text = "";
		secondaryGoalInfoA.text = "";
		secondaryGoalInfoB.text = "";
		gameMode.text = level.friendlyGameModeText;
		levelName.text = level.friendlyName.ToUpper();

		var levels = MonoSingleton<LevelManager>.Instance.Levels;
		// If several levels share the trackID, the last match supplies the image.
		for (int i = 0; i < levels.Count; i++) 
		{
			if (levels [i].trackID == level.trackID) 
			{
				trackImage.sprite = levels [i].trackImage;
			}
		}

		if (!hasAccess) 
		{
			for (int i = 0; i < medals.Count; i++) 
			{
				medals [i].SetActive (false);
			}
			nextButton.SetActive (false);

			this.primaryGoalInfo.text = "NO ACCESS!";

			return;
		}
		else 
		{
			// Medal i shows whether goal i is achieved, so medals must have at least as many
			// entries as goalStates.
			for (int i = 0; i < goalStates.Count; i++) 
			{
				medals [i].SetActive (true);
				medals [i].GetComponent<Image> ().color = goalStates [i] ? visibleMedalColor : invisibleMedalColor;
			}
		}

		this.primaryGoalInfo.text += level.raceGoal.friendlyName.ToUpper();
		this.secondaryGoalInfoA.text +=  level.extraGoal1.friendlyName.ToUpper();
		this.secondaryGoalInfoB.text +=  level.extraGoal2.friendlyName.ToUpper();

		nextButton.SetActive(true);
	}
	/// <summary>
	/// Canvases are force-updated so the rect sizes are current. The normalized position is (target
	/// y − half the viewport height) / (content height − viewport height), clamped to 0..1: y 1000,
	/// viewport 800 and content 2000 give 600 / 1200 = 0.5.
	/// </summary>
	private void SnapTo(RectTransform target)
	{
		Canvas.ForceUpdateCanvases();
		scrollRect.GetComponent<RectTransform>().ForceUpdateRectTransforms();

		Vector2 targetPosition = target.anchoredPosition;
		float height = scrollRect.GetComponent<RectTransform>().rect.height;
		float contentHeight = scrollRect.content.rect.height - height;

		float normalizedY = Mathf.Clamp01((targetPosition.y- height * 0.5f) / contentHeight);
		scrollRect.verticalNormalizedPosition = normalizedY;
	}

	/// <summary>
	/// Runs the pending focus once, after this frame's Update calls, then clears the flag.
	/// </summary>
	void LateUpdate()
	{
		if (focusToButton) 
		{
			SelectButton (this.lastAvailableLevel);
			SnapTo (focusTarget);
			focusToButton = false;
		}
	}

	/// Math functions that don't need their own file
	private bool LineIntersectRect(float rectMinX, float rectMinY, float rectMaxX, float rectMaxY, Vector3 linePointA, Vector3 linePointB) 
	{
		// Clips the segment's x-range to the rectangle, takes the line's y at the clipped ends,
		// and tests that y-range against the rectangle. For rect 0..10 by 0..10 and segment (-5,5)
		// to (5,15): x clips to 0..5, y = x + 10 gives 10..15, which clips to 10..10, so the
		// result is true.
		float minX = linePointA.x;
		float maxX = linePointB.x;

		if (linePointA.x > linePointB.x)
		{
			minX = linePointB.x;
			maxX = linePointA.x;
		}

		// Find the intersection of the segment's and rectangle's x-projections

		if (maxX > rectMaxX)
		{
			maxX = rectMaxX;
		}

		if (minX < rectMinX)
		{
			minX = rectMinX;
		}

		if (minX > maxX) // If their projections do not intersect return false
		{
			return false;
		}

		// Find corresponding min and max Y for min and max X we found before

		float minY = linePointA.y;
		float maxY = linePointB.y;

		float dx = linePointB.x - linePointA.x;

		// For a near-vertical segment, the endpoint y values are kept.
		if (Mathf.Abs(dx) > 0.0000001f)
		{
			float a = (linePointB.y - linePointA.y) / dx;
			float b = linePointA.y - a * linePointA.x;
			minY = a * minX + b;
			maxY = a * maxX + b;
		}

		if (minY > maxY)
		{
			float tmp = maxY;
			maxY = minY;
			minY = tmp;
		}

		// Find the intersection of the segment's and rectangle's y-projections

		if (maxY > rectMaxY)
		{
			maxY = rectMaxY;
		}

		if (minY < rectMinY)
		{
			minY = rectMinY;
		}

		if (minY > maxY) // If Y-projections do not intersect return false
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Quadratic Bezier: t = 0 gives p0, t = 1 gives p2, and t = 0.5 gives 0.25 p0 + 0.5 p1 + 0.25
	/// p2.
	/// </summary>
	private Vector3 ThreePointBezierCurvePoint(Vector3 p0, Vector3 p1, Vector3 p2, float t)
	{
		return ((1f - t) * (1f - t) * p0) + (2f * (1f - t) * t * p1) + (t * t * p2);
	}
}
