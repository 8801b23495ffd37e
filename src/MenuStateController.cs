/*
 * Runs the main menu as a set of named states, each a MenuStateItem prefab loaded on first use
 * from Resources/MenuStates and cached by ID. OpenMenu is the single entry point. It resolves
 * garage forwarding and the race-start states, and it reloads the main menu when another level is
 * running. Then it swaps the visible state, sets the top bar, tab bar, garage, chest and
 * matchmaking displays from the item's flags, and runs a fade-and-scale transition. While a
 * transition runs, later requests are queued and the last one opens when it ends. Back navigation
 * follows each item's previousID or parentID.
 */
using VallaNex;
using static VallaNex.Easing;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;
using Assets.Scripts;
using Tabsil;

public class MenuStateController : MonoBehaviour
{
    #region Public variables

    /// <summary>
    /// Raised with the current state before BackInHierarchy decides anything, including when the
    /// exit popup follows.
    /// </summary>
    public static event Action<string> OnBackButton;

    /// <summary>
    /// Raised from FireEvent after the switch delay, not at the call to OpenMenu.
    /// </summary>
    public static event Action<string> OnMenuStateChanged;

    public static event Action OnGarageForward;

    /// <summary>
    /// Overwritten in Start on every load, so the initializer only matters if Start never runs.
    /// </summary>
    public static string startMenuState = "MULTIPLAYER";
    /// <summary>
    /// Static, so it survives the scene loads that OpenMenu starts; Start reads it on the next main
    /// menu load to choose the first state.
    /// </summary>
    public static string nextStart = "";

    public Transform menuStateRoot;

    public string currentMenuState = "";

    public TabController menuTabs;

    public GameObject topBar;
    public GameObject topBarWindow;
    public Image backgroundImage1;
    public Image backgroundImage2;
    public TextMeshProUGUI topBarHeader;

    /// <summary>
    /// Set in Awake, so the last instance to wake is the one used.
    /// </summary>
    public static MenuStateController Instance;

    /// <summary>
    /// Seconds since the last successful switch; before any switch menuChanged holds its default
    /// value and the result is very large.
    /// </summary>
    public float MenuTime
    {
        get
        {
            return (float)(DateTime.UtcNow - menuChanged).TotalSeconds;
        }
    }

    #endregion

    #region Private variables

    private Dictionary<string, MenuStateItem> menuStates = new Dictionary<string, MenuStateItem>();

    private List<AnimatedButton> barButtons = new List<AnimatedButton>();

    private ActionHandler actionHandler;

    private CanvasGroup rootCanvasGroup;

    private DateTime menuChanged;

    /// <summary>
    /// True from the start of a switch until the end of ShowAnimation; a login failure or unknown
    /// state also clears it.
    /// </summary>
    private bool openingMenu = false;

    /// <summary>
    /// Only one pending state is kept: a newer request during a transition replaces an older one.
    /// </summary>
    private string menuQueue = null;

    private string garageForwardMenuState = "";

    /// <summary>
    /// Example: the new state waits 0.18 s, then fades and scales in over 0.18 s, and the
    /// transition ends after a further 0.01 s, about 0.37 s in all.
    /// </summary>
    private float animationLength = 0.18f;

    /// <summary>
    /// Starts true, so the tab bar is taken to be on screen at first; Hide and Show only tween when
    /// this changes.
    /// </summary>
    private bool tabActive;

    #endregion

    #region MonoBehaviour

    void Awake()
    {
        Instance = this;

        //Gets all bar buttons so that they are disabled during change animation
        barButtons.AddRange(topBar.GetComponentsInChildren<AnimatedButton>(true));
        barButtons.AddRange(topBarWindow.gameObject.GetComponentsInChildren<AnimatedButton>(true));
        barButtons.AddRange(menuTabs.gameObject.GetComponentsInChildren<AnimatedButton>(true));

        actionHandler = GetComponent<ActionHandler>();
        // Input on this group is switched off by ShowAnimation and back on by CloseAnimation's
        // callback.
        rootCanvasGroup = GetComponentInParent<CanvasGroup>();

        menuTabs.OnTabSelected += OnTabItemSelected;

        tabActive = true;
        
    }

    private void Start()
    {
        
        // A custom race with a live TCP connection returns straight to its lobby and skips the
        // popups and nextStart.
        if (CustomRaceHelper.IsCustomRace && MonoSingleton<GameHelper>.Instance.netClient.IsConnected(ProtocolType.Tcp))
        {
            startMenuState = "CUSTOM_RACE_LOBBY";
        }
        else
        {
            if (PlayerPrefs.GetInt("SHOW_CONSENT_POPUP") > 0)
            {
                MonoSingleton<PopupManager>.Instance.OpenPopup("ConsentPopup", null, null);              
                PlayerPrefs.SetInt("SHOW_CONSENT_POPUP", 0);
            }

            // if next start hasn't been set before, determine the next start position
            if (string.IsNullOrEmpty(nextStart))
            {
                if (MonoSingleton<RaceGoalManager>.Instance.GetCareerBits(0, 7) > 0)
                {
                    startMenuState = "MULTIPLAYER";
                }
                else
                {
                    startMenuState = "CAREER_MENU";
                }
            }
            else
            {
                startMenuState = nextStart;
            }

            // Shown at most once because the stored flag is set right after opening, and skipped
            // while another popup is active.
            if (PlayerPrefs.GetInt("RATE_POPUP_DISPLAYED", 0) <= 0 && MonoSingleton<RaceGoalManager>.Instance.GetCareerBits(1, 0) > 0 && !MonoSingleton<PopupManager>.Instance.IsPopupActive())
            {
                MonoSingleton<PopupManager>.Instance.OpenPopup("RatePopup", null, null);
                PlayerPrefs.SetInt("RATE_POPUP_DISPLAYED", 1);
            }
        }
        OpenMenu(startMenuState);
    }

    void Update()
    {
        // Escape is also what Unity reports for the Android back button.
        if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
        {
            BackInHierarchy();
        }
    }


    #endregion

    public bool HasGarageForward()
    {
        return !string.IsNullOrEmpty(garageForwardMenuState);
    }

    /// <summary>
    /// Set a menu state that garage menu should lead you to
    /// </summary>
    /// <param name="toMenuState"></param>
    public void SetGarageForward(string toMenuState)
    {
        // An empty string switches forwarding off, and HasGarageForward then returns false.
        garageForwardMenuState = toMenuState;
    }

    #region Load Menu

    /// <summary>
    /// Returns true whenever the state was not yet cached, even when the prefab is missing, and
    /// false when it was already cached. The item is stored under its own ID, so that ID must match
    /// the resource name for later lookups by loadState to find it.
    /// </summary>
    public bool LoadMenuState(string loadState)
    {
        if (!menuStates.ContainsKey(loadState))
        {
            GameObject asset = Resources.Load("MenuStates/" + loadState) as GameObject;
            if (asset != null)
            {
                GameObject menuObject = Instantiate(asset);
                menuObject.transform.SetParent(menuStateRoot, false);
                MenuStateItem item = menuObject.GetComponent<MenuStateItem>();
                menuStates.Add(item.ID, item);

                Debug.Log("loaded menu state from resources");
            }
            else
            {
                Debug.LogError("menustate not found in resources!");
            }

            return true;
        }
        return false;
    }

    #endregion

    #region Navigation

    public void OpenMenu(string menuState)
    {
        
        // Requests made during a transition are deferred, not dropped. Example: open A, then B and
        // C while A animates; C opens once A's animation ends and B never opens.
        if (openingMenu)
        {
            menuQueue = menuState;
            return;
        }

        // Cleared on every open, so Start falls back to the default unless a race start below, or a
        // state asked for from a level, sets it again.
        nextStart = "";

        //Whichever buttons we close we want to go to garageForwardMenu instead
        if (menuState == "GARAGE_FORWARD")
        {
            //Invoke garage forward event
            if (OnGarageForward != null)
                OnGarageForward();

            // Entering the custom race lobby through the garage marks the player ready first.
            if (garageForwardMenuState == "CUSTOM_RACE_LOBBY")
                CustomRaceHelper.SetReady(true);

            //Forward garage menu
            menuState = garageForwardMenuState;
        }

        // start race overrides
        if (menuState == "START_TIME_TRIAL") {
            // Each race start loads a level and stores in nextStart the state that Start opens
            // when the main menu comes back.
            MonoSingleton<LevelManager>.Instance.Load(MonoSingleton<LevelManager>.Instance.SelectedLevelId, GameType.TIME_TRIAL);
            nextStart = "TIME_TRIAL";
            return;
        }
        if (menuState == "START_SINGLE_RACE") {
            MonoSingleton<LevelManager>.Instance.Load(MonoSingleton<LevelManager>.Instance.SelectedLevelId, GameType.SINGLE_PLAYER);
            nextStart = "SINGLE_RACE";
            return;
        }
        if (menuState == "START_CAREER_RACE") {
            nextStart = "CAREER_LEVELS";
            MonoSingleton<LevelManager>.Instance.Load(GameManager.careerLevel.trackID, GameManager.careerLevel.gameType);
            return;
        }

        // load main menu if starting a new race
        if (!MonoSingleton<LevelManager>.Instance.IsMainmenu()) {
            nextStart = menuState;
            LevelManager.Instance.LoadMenu();
            return;
        }

        // Checked before openingMenu is set, so reopening the current state does not block later
        // requests.
        if(currentMenuState == menuState)
        {
            Debug.LogWarning("Tried to open the same menu that is currently open");
            return;
        }

        openingMenu = true;
        // The result is not used; the lookup below decides whether the state exists.
        LoadMenuState(menuState);

        string previousMenu = currentMenuState;

        if (menuStates.TryGetValue(menuState, out MenuStateItem targetItem))
        {
            // States that need a backend login show an error popup instead, hide the item and drop
            // any queued request; the current state stays as it was.
            if (targetItem.requireBackendLogin && !MonoSingleton<Backend>.Instance.HasLoggedIn)
            {
                MonoSingleton<PopupManager>.Instance.OpenPopup("TextPopup", 
                (popup) => 
                {
                    popup.SetHeader("Error!");
                    popup.SetContentText("You have to be online to play career!");
                }, null);
                targetItem.gameObject.SetActive(false);
                openingMenu = false;
                menuQueue = null;
                return;
            }
            Debug.Log("open menu: " + menuState);

            currentMenuState = menuState;
            menuTabs.UpdateSelected(menuState);
            // Only the new and the previous state stay active, so the previous one can fade out;
            // all others are switched off at once. When both have a background sprite, the one
            // enumerated last sets it.
            foreach (KeyValuePair<string, MenuStateItem> m in menuStates)
            {
                bool visible = m.Key == menuState || m.Key == previousMenu;
                m.Value.gameObject.SetActiveFast(visible);

                if (visible)
                {
                    Sprite backgroundSprite = m.Value.backgroundSprite;
                    if (backgroundSprite != null)
                    {
                        backgroundImage1.sprite = backgroundSprite;
                        backgroundImage2.sprite = backgroundSprite;
                    }
                }
            }

            // Example: going A to B records A as B's previous; going from B back to A clears B's
            // previous, so back from B does not bounce to A.
            if (menuStates.TryGetValue(previousMenu, out MenuStateItem previousItem))
            {
                previousItem.ResetIfSame(menuState);
            }
            // SetPrevious only writes an empty previousID, so the first route into a state is kept
            // until it is cleared.
            targetItem.SetPrevious(previousMenu);

            if (targetItem.type == MenuStateItem.MenuStateType.WINDOW)
            {
                ShowTopBarWindow(targetItem.headerTranslationID);
                HideMainTab();
            }
            else if (targetItem.type == MenuStateItem.MenuStateType.TAB_MENU)
            {
                ShowTopBar();
                ShowMainTab();
            }
            else if (targetItem.type == MenuStateItem.MenuStateType.EMPTY)
            {
                HideTopBarWindow();
                HideTopBar();
                HideMainTab();
            }

            //Garage
            if (targetItem.showGarage)
            {
                MonoSingleton<GarageController>.Instance.OpenGarage();
            }
            else
            {
                MonoSingleton<GarageController>.Instance.CloseGarage();
            }

            //Chest display
            if (targetItem.showChestDisplay)
            {
                MonoSingleton<ChestDisplayController>.Instance.OpenChestDisplay();
            }
            else
            {
                MonoSingleton<ChestDisplayController>.Instance.CloseChestDisplay();
            }

            //Matchmaking display
            if (targetItem.showMatchmakingDisplay)
            {
                MonoSingleton<MatchmakingDisplayController>.Instance.Open();
            }
            else
            {
                MonoSingleton<MatchmakingDisplayController>.Instance.Close();
            }

            // Cancels any transition still running on this handler before the new show and close
            // animations are queued.
            actionHandler.ClearActions();
            ShowAnimation(currentMenuState);
            CloseAnimation(previousMenu);

            // The show fade starts after animationLength, so the event fires about when the new
            // state starts fading in, not when the transition ends.
            InvokeHelper.Invoke(FireEvent, animationLength + Time.deltaTime);
            menuChanged = DateTime.UtcNow;
        }
        else
        {
            // Cleared so later requests are not queued forever; a state already in menuQueue is
            // not cleared here.
            openingMenu = false;
            Debug.LogError("Menustate not found! " + menuState);
        }
    }

    private void FireEvent()
    {
        if (OnMenuStateChanged != null)
            OnMenuStateChanged(currentMenuState);
    }

    /// <summary>
    /// Two chains run side by side: one switches off the bar buttons, waits and fades the state in
    /// from 0 to 1; the other waits, scales it from 1.1 to 1, then ends the transition and opens
    /// any queued state.
    /// </summary>
    private void ShowAnimation(string menuState)
    {
        MenuStateItem menuItem = menuStates[menuState];

        rootCanvasGroup.interactable = false;

        actionHandler.Func(null, (go) =>
                     {
                         SetBarButtonsInteractable(false);
                     })
                     .Delay(animationLength)
                     .FadeTo(menuItem.gameObject, 0.0f, 1.0f, animationLength, EasingType.SINE_OUT);

        actionHandler.Delay(animationLength)
                     .ScaleTo(menuItem.gameObject, Vector3.one * 1.1f, Vector3.one, animationLength, EasingType.SINE_OUT)
                     .Delay(0.01f)
                     .Func(null, (go) =>
                     {
                         // Cleared before the queued OpenMenu, which would otherwise queue itself
                         // again.
                         openingMenu = false;
                         SetBarButtonsInteractable(true);
                         if (menuQueue != null)
                         {
                             string m = menuQueue;
                             menuQueue = null;
                             OpenMenu(m);
                         }
                     });
    }

    private void CloseAnimation(string menuState)
    {
        // With no previous state, as on the first open, only canvas input comes back, after
        // animationLength.
        if (string.IsNullOrEmpty(menuState))
        {
            actionHandler.Delay(animationLength)
                         .Func(gameObject, (go) =>
                         {
                             rootCanvasGroup.interactable = true;
                         });
            return;
        }

        MenuStateItem menuItem = menuStates[menuState];

        // The old state fades from 1 to 0 while scaling from 1 to 1.1, then is switched off and
        // canvas input returns. This happens at 0.18 s, while the bar buttons stay off until
        // ShowAnimation ends.
        actionHandler.FadeTo(menuItem.gameObject, 1.0f, 0.0f, animationLength, EasingType.SINE_OUT)
                     .Func(gameObject, (go) =>
                     {
                         menuItem.gameObject.SetActive(false);
                         rootCanvasGroup.interactable = true;
                     });
        actionHandler.ScaleTo(menuItem.gameObject, Vector3.one, Vector3.one * 1.1f, animationLength, EasingType.SINE_OUT);
    }

    private void SetBarButtonsInteractable(bool interactable)
    {
        foreach (AnimatedButton button in barButtons)
        {
            button.interactable = interactable;
        }
    }

    /// <summary>
    /// Called when tab item is selected in the tab controller. Tab controller is shared among all menus
    /// </summary>
    /// <param name="tabIndex"></param>
    public void OnTabItemSelected(int tabIndex, TabItemController tabItem)
    {
        // Tabs act through a MenuLink on the tab item; a tab without one does nothing.
        MenuLink link = tabItem.GetComponent<MenuLink>();
        if (link != null)
        {
            link.ActivateLink();
        }
    }

    public bool IsMenuStateOpen(string state)
    {
        // False for states never loaded; a previous state still fading out counts as open.
        return menuStates.ContainsKey(state) && menuStates[state].gameObject.activeInHierarchy;
    }

    void HideMainTab()
    {
        if (tabActive)
        {
            tabActive = false;

            // Slides the tab bar 150 units down; the tabActive check keeps repeated calls from
            // queuing more tweens.
            menuTabs.GetComponent<ActionHandler>().MoveTo(menuTabs.gameObject, new Vector3(0, -150, 0), animationLength, EasingType.SINE_OUT);
        }
    }

    void HideMainTabImmediate()
    {
        tabActive = false;
        // Sets the position at once, with no tween.
        menuTabs.gameObject.GetComponent<RectTransform>().anchoredPosition = new Vector3(0, -150, 0);
    }

    /// <summary>
    /// Hides topbar from sight
    /// </summary>
    void HideTopBar()
    {
        // The top bar and the window bar share the parent's handler, so their tweens run on one
        // ActionHandler.
        ActionHandler handler = topBar.transform.parent.GetComponent<ActionHandler>();

        if (topBar.activeInHierarchy)
        {
            // Slides the bar 150 units up, then switches it off.
            handler.MoveTo(topBar.gameObject, new Vector3(0, 150, 0), animationLength, EasingType.SINE_OUT).Disable(topBar);
        }
    }

    /// <summary>
    /// Show main tab on screen
    /// </summary>
    void ShowMainTab()
    {
        if (!tabActive)
        {
            tabActive = true;

            menuTabs.GetComponent<ActionHandler>().MoveTo(menuTabs.gameObject, new Vector3(0, 0, 0), animationLength, EasingType.SINE_OUT);
        }
    }

    void ShowTopBar()
    {
        ActionHandler handler = topBar.transform.parent.GetComponent<ActionHandler>();

        if (!topBar.activeInHierarchy)
        {
            // Activated before the tween so the bar is visible while it slides back to 0.
            topBar.SetActive(true);
            handler.MoveTo(topBar.gameObject, new Vector3(0, 0, 0), animationLength, EasingType.SINE_OUT);
        }

        if (topBarWindow.activeInHierarchy)
        {
            // The window bar and the top bar replace each other: showing one slides the other up
            // 100 units and switches it off.
            handler.MoveTo(topBarWindow.gameObject, new Vector3(0, 100, 0), animationLength, EasingType.SINE_OUT).Disable(topBarWindow);
        }
    }

    public void HideTopBarWindow()
    {
        ActionHandler handler = topBar.transform.parent.GetComponent<ActionHandler>();
        if (topBarWindow.activeInHierarchy)
        {
            handler.MoveTo(topBarWindow.gameObject, new Vector3(0, 100, 0), animationLength, EasingType.SINE_OUT).Disable(topBarWindow);
        }
    }

    void ShowTopBarWindow(string menuHeader)
    {
        // The header text is set even when the window bar is already showing.
        topBarHeader.text = LocalizationManager.GetTranslation(menuHeader);
        ActionHandler handler = topBar.transform.parent.GetComponent<ActionHandler>();
        if (!topBarWindow.activeInHierarchy)
        {
            topBarWindow.SetActive(true);
            handler.MoveTo(topBarWindow.gameObject, new Vector3(0, 0, 0), animationLength, EasingType.SINE_OUT);
        }

        if (topBar.activeInHierarchy)
        {
            handler.MoveTo(topBar.gameObject, new Vector3(0, 100, 0), animationLength, EasingType.SINE_OUT).Disable(topBar);
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Backbutton should only close the current instance menu if the menu item has isMultilink
    /// if not then it should attempt to open the parent of the menu
    /// </summary>
    public void BackInHierarchy()
    {
        // The MULTIPLAYER state is the root, so back there asks to quit. A multi-link state goes
        // to the state it was first reached from and otherwise to its parent; ResetPrevious runs
        // first so the next arrival can record a new route. When the current state is not loaded,
        // only OnBackButton fires.
        Debug.Log("back in hierarchy");
        if (OnBackButton != null)
            OnBackButton(currentMenuState);

        if (menuStates.TryGetValue(currentMenuState, out MenuStateItem menu))
        {
            if (menu.ID == "MULTIPLAYER")
            {
                MonoSingleton<PopupManager>.Instance.OpenPopup("TextPopup",
                (popup) =>
                {
                    popup.SetHeader("EXIT");
                    popup.SetContentText("Press ok to exit the game");
                }, (ok) => {
                    if (ok)
                    {
                        Application.Quit();
                    }
                });
                return;
            }

            if (menu.isMultiLink)
            {
                string previous = menu.previousID;
                if (!string.IsNullOrEmpty(previous))
                {
                    Debug.Log("multilink back: " + previous);
                    menu.ResetPrevious();
                    OpenMenu(previous);
                }
                else
                {
                    string parent = menu.parentID;
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Debug.Log("multilink default: " + parent);

                        OpenMenu(parent);
                    }
                    else
                    {
                        Debug.LogError("can't go back in hierarchy, multi link previous and parent null");
                    }
                }
            }
            else
            {
                string parent = menu.parentID;
                if (!string.IsNullOrEmpty(parent))
                {
                    Debug.Log("singlelink parent: " + parent);

                    OpenMenu(parent);
                }
                else
                {
                    Debug.LogError("can't go back in hierarchy, single link menu parent null, current menuItem ID: " + menu.ID);
                }
            }
        }
    }

    #endregion
}
