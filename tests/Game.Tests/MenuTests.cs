/*
 * Drives the start scene's menus, popups and loading screen against a local backend, moving engine
 * time forward through StandIn. The constructor starts the backend, resets the engine, clears the
 * requested start state, subscribes to menu state changes, builds the start scene and waits until
 * a state is open. Dispose undoes these steps. Helpers find menu items by ID, fire a MenuLink the
 * way a clicked button would, and wait for the level scene. Every state the controller reports
 * goes into the shared changes list, so tests can assert the exact order of transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The menus, the popups and the loading screen, from the start scene after login.
public class MenuTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every fact, so each test gets its own backend, started in the
    /// constructor and disposed in Dispose.
    /// </summary>
    readonly BackendServer server = new BackendServer();
    /// <summary>
    /// Filled by the OnMenuStateChanged subscription. Tests compare it with the whole sequence, so
    /// clear it before checking a fresh run of transitions.
    /// </summary>
    readonly List<string> changes = new List<string>();

    public MenuTests()
    {
        server.Start();
        StandIn.Reset();
        // An empty nextStart asks for no state, so the menu opens on its default, which the first
        // test asserts is CAREER_MENU.
        MenuStateController.nextStart = "";
        // Subscribed before the scene is built, so the first state opened after login is recorded
        // too.
        MenuStateController.OnMenuStateChanged += changes.Add;
        StartScene.Build();
        // Allows up to 20 s of engine time for login and the first menu state.
        Assert.True(StandIn.RunUntil(() => Menu != null && Menu.currentMenuState != "", 20f));
        // The extra half second lets the opening fade finish before tests check alpha values.
        StandIn.Run(0.5f);
    }

    public void Dispose()
    {
        // The event is static, so the handler must come off here or later tests would keep adding
        // to this instance's list.
        MenuStateController.OnMenuStateChanged -= changes.Add;
        StandIn.Reset();
        server.Dispose();
    }

    static MenuStateController Menu => MenuStateController.Instance;

    /// <summary>
    /// Passing true includes inactive children, because items of closed states are deactivated.
    /// First throws if no item has that ID.
    /// </summary>
    static MenuStateItem Item(string id) =>
        Menu.menuStateRoot.GetComponentsInChildren<MenuStateItem>(true).First(i => i.ID == id);

    /// <summary>
    /// Creates a throwaway MenuLink and activates it as a button click would. It then runs 0.5 s so
    /// the fade completes. With garage set, the second test shows the link opens GARAGE before the
    /// target.
    /// </summary>
    static void Link(string state, bool garage = false)
    {
        var link = new GameObject("Link").AddComponent<MenuLink>();
        link.menuState = state;
        link.goThroughGarage = garage;
        link.ActivateLink();
        StandIn.Run(0.5f);
    }

    static void LoadsLevel(GameType type)
    {
        // The level loads through the loading screen, so the scene switch is awaited for up to 5
        // s.
        Assert.True(StandIn.RunUntil(() => SceneManager.GetActiveScene().name == "Track01", 5f));
        Assert.Equal(type, GameManager.gameType);
    }

    [Fact]
    public void MenuOpensAfterLoginAndItsTabsLinksAndRaceStartsWork()
    {
        Assert.Equal("CAREER_MENU", Menu.currentMenuState);
        Assert.Equal(1f, Item("CAREER_MENU").GetComponent<CanvasGroup>().alpha);
        Assert.Equal(new[] { "CAREER_MENU" }, changes);

        // A tab click starts a cross fade. At 0.1 s the old item is mid-fade and the whole menu is
        // not interactable, so input is blocked during the transition.
        Menu.menuTabs.tabs.First(t => t.id == "MULTIPLAYER").OnClick();
        StandIn.Run(0.1f);
        Assert.InRange(Item("CAREER_MENU").GetComponent<CanvasGroup>().alpha, 0.01f, 0.99f);
        Assert.False(Menu.GetComponent<CanvasGroup>().interactable);
        // At 0.5 s in total the old item is deactivated and the new one is at full alpha and unit
        // scale.
        StandIn.Run(0.4f);
        Assert.False(Item("CAREER_MENU").gameObject.activeSelf);
        Assert.Equal(1f, Item("MULTIPLAYER").GetComponent<CanvasGroup>().alpha);
        Assert.Equal(Vector3.one, Item("MULTIPLAYER").transform.localScale);
        Assert.Equal(new[] { "CAREER_MENU", "MULTIPLAYER" }, changes);

        Link("SINGLE_RACE");
        // The top bar header shows the opened state's ID.
        Assert.Equal("SINGLE_RACE", Menu.topBarHeader.text);
        // START_SINGLE_RACE opens no menu item. It loads Track01 as a single player game.
        Link("START_SINGLE_RACE");
        LoadsLevel(GameType.SINGLE_PLAYER);
        // Returning from the level reopens the state the race was started from, not the default.
        GameManager.Instance.BackToMenu();
        Assert.True(StandIn.RunUntil(() => Menu != null && Menu.currentMenuState == "SINGLE_RACE", 5f));
    }

    [Fact]
    public void BackGarageForwardLoginGateAndEscape()
    {
        // Four states are opened in order. Their history lets BACK drop TIME_TRIAL and return to
        // MULTIPLAYER, the state before it.
        Link("SINGLE_RACE");
        Menu.OpenMenu("MULTIPLAYER");
        Menu.OpenMenu("CAREER_MENU");
        Menu.OpenMenu("TIME_TRIAL");
        StandIn.Run(1f);
        Assert.Equal(new[] { "CAREER_MENU", "SINGLE_RACE", "MULTIPLAYER", "TIME_TRIAL" }, changes);
        Link("BACK");
        Assert.Equal("MULTIPLAYER", Menu.currentMenuState);

        Link("SINGLE_RACE");
        var forwards = 0;
        Action onForward = () => forwards++;
        MenuStateController.OnGarageForward += onForward;
        try
        {
            // Through the garage, the link opens GARAGE and holds TIME_TRIAL. BACK then returns to
            // the state before the garage, and GARAGE_FORWARD goes on to the held target, raising
            // OnGarageForward once.
            Link("TIME_TRIAL", true);
            Assert.Equal("GARAGE", Menu.currentMenuState);
            Link("BACK");
            Assert.Equal("SINGLE_RACE", Menu.currentMenuState);
            Link("TIME_TRIAL", true);
            Link("GARAGE_FORWARD");
            Assert.Equal("TIME_TRIAL", Menu.currentMenuState);
            Assert.Equal(1, forwards);
        }
        finally
        {
            // Removed in finally so a failed assert does not leave the counter on the static
            // event.
            MenuStateController.OnGarageForward -= onForward;
        }

        var token = User.Me.Token;
        // An empty token makes the user count as offline. CAREER_LEVELS is then refused: the state
        // stays TIME_TRIAL and an error popup opens. The token is restored at once so later steps
        // run online.
        User.Me.Token = "";
        Link("CAREER_LEVELS");
        User.Me.Token = token;
        Assert.Equal("TIME_TRIAL", Menu.currentMenuState);
        Assert.Equal("YOU HAVE TO BE ONLINE TO PLAY CAREER!", PopupManager.Instance.popupRoot.GetComponentInChildren<PopupController>().content.text);

        Link("START_TIME_TRIAL");
        LoadsLevel(GameType.TIME_TRIAL);
        // The career data is replaced while the level runs, so the next return to the menu is
        // decided by these values.
        User.Me.UserData["CAREER"] = new JArray { new JArray(0, 0, 0, 0, 0, 0, 0, 1) };
        // Cleared so the asserts below see only the transitions made after leaving the level.
        changes.Clear();
        // Called while the level is loaded, OpenMenu goes back to the menu scene and reports
        // SINGLE_RACE as the only change, even after another second.
        Menu.OpenMenu("SINGLE_RACE");
        Assert.True(StandIn.RunUntil(() => changes.Count == 1, 5f));
        StandIn.Run(1f);
        Assert.Equal(new[] { "SINGLE_RACE" }, changes);
        // With no state asked for, a return from a level starts on MULTIPLAYER, by the career bits.
        LevelManager.Instance.LoadMenu();
        Assert.True(StandIn.RunUntil(() => changes.Count == 2, 5f));
        Assert.Equal("MULTIPLAYER", Menu.currentMenuState);
        StandIn.Run(0.5f);

        // Escape is held for exactly one frame and then released, so it counts as a single press.
        // It opens the EXIT popup, whose OK asks the application to quit.
        StandIn.SetKey(KeyCode.Escape, true);
        StandIn.Frame();
        StandIn.SetKey(KeyCode.Escape, false);
        var popup = PopupManager.Instance.popupRoot.GetComponentInChildren<PopupController>();
        Assert.Equal("EXIT", popup.header.text);
        popup.OkButton();
        Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void PopupsShowTheirTextsReportHowTheyClosedAndNotificationsSlide()
    {
        var popups = PopupManager.Instance;
        var canvas = popups.GetComponentInChildren<Canvas>(true);
        var results = new List<object>();
        // The content is passed first and the header second. Both are shown upper-cased, and OK
        // reports true to the callback.
        var text = popups.TextPopup("Saved", "Done", ok => results.Add(ok));
        StandIn.Run(0.3f);
        Assert.Equal("DONE", text.header.text);
        Assert.Equal("SAVED", text.content.text);
        Assert.Equal(1f, text.GetComponent<CanvasGroup>().alpha);
        text.OkButton();
        var error = popups.ErrorPopup("No connection", "Error", ok => results.Add(ok));
        StandIn.Run(0.3f);
        // The error popup opens right after the text popup closed, so the popup canvas is still
        // enabled.
        Assert.True(canvas.enabled && error.gameObject.activeSelf);
        // Opened within the close delay of the last one: the background comes back and blocks input again.
        Assert.True(popups.popupBG.GetComponent<CanvasGroup>().blocksRaycasts);
        Assert.Equal("NO CONNECTION", error.content.text);
        // Closing instead of pressing OK reports false. With no popup left after 0.3 s, the popup
        // canvas is disabled.
        error.OnClosePopup();
        StandIn.Run(0.3f);
        Assert.False(canvas.enabled || error.gameObject.activeSelf);

        // ForcedPopup makes the waiting popup ignore both OK and close and hides its OK button.
        // Only PopupManager.ClosePopup removes it, and the results below show its callback added
        // nothing.
        var waiting = popups.WaitingPopup("Searching", "Matchmaking", ok => results.Add(ok)).ForcedPopup();
        waiting.OkButton();
        waiting.OnClosePopup();
        StandIn.Run(0.3f);
        Assert.True(waiting.gameObject.activeSelf && canvas.enabled);
        Assert.False(waiting.okButton.activeSelf);
        popups.ClosePopup();
        StandIn.Run(0.3f);
        Assert.False(waiting.gameObject.activeSelf);
        // Opened again normally, the same popup is no longer forced.
        popups.WaitingPopup("Searching", "Matchmaking").OkButton();
        StandIn.Run(0.3f);
        Assert.True(waiting.okButton.activeSelf && !waiting.gameObject.activeSelf);

        // The input popup reports the typed text on OK and null when closed.
        var input = popups.InputPopup("Your name", "Rename", name => results.Add(name));
        input.input.text = "Speedy";
        input.OkButton();
        popups.InputPopup("Your name", "Rename", name => results.Add(name)).OnClosePopup();
        // Each closed popup's callback ran once, in closing order; the forced waiting popup
        // contributed no entry.
        Assert.Equal(new object[] { true, false, "Speedy", null }, results);

        // The notification is shown on the template object itself, so its fields can be read
        // directly.
        var note = popups.notificationTemplate.GetComponent<NotificationHelper>();
        var rect = note.GetComponent<RectTransform>();
        // Two progressed quests are shown one after the other. The first starts off-screen at y
        // 200 and slides to 0 within 1.5 s. It shows 2 / 3 with the bar filled to 2/3 ≈ 0.667.
        popups.ShowProgressedQuestNotifications(new List<QuestDef>
        {
            new QuestDef { description = "Win a race", progress = 2, goal = 3, previousProgressTemp = 1 },
            new QuestDef { description = "Drift", progress = 5, goal = 10, previousProgressTemp = 4 }
        });
        Assert.Equal(200f, rect.anchoredPosition.y);
        StandIn.Run(1.5f);
        Assert.Equal(0f, rect.anchoredPosition.y);
        Assert.Equal("2 / 3", note.progressText.text);
        Assert.Equal(2f / 3f, note.progressBar.fillAmount, 3);
        // A popup opened and closed meanwhile neither stops nor hides the notification.
        popups.TextPopup("Saved", "Done").OkButton();
        // After another 1.5 s the second quest's text shows upper-cased, and the canvas stays
        // enabled for the notification.
        StandIn.Run(1.5f);
        Assert.Equal("DRIFT", note.description.text);
        Assert.True(canvas.enabled);
        // After 3 s more the notification has slid back to 200. 1.2 s later it is hidden, and with
        // nothing else open the canvas is disabled.
        StandIn.Run(3f);
        Assert.Equal(200f, rect.anchoredPosition.y);
        StandIn.Run(1.2f);
        Assert.False(note.gameObject.activeSelf || canvas.enabled);
    }

    [Fact]
    public void LoadingScreenFadesInWithAHintLoadsTheLevelAndFadesOut()
    {
        var loading = LoadingTransitionController.Instance;
        var screen = loading.transitionRoot.GetComponent<CanvasGroup>();
        // The hint is set as soon as loading starts. After 0.1 s the screen is only partly faded
        // in and the menu scene is still active, so the level loads only after the fade-in.
        LevelManager.Instance.Load("Track01", GameType.TIME_TRIAL);
        Assert.Equal("RELEASE A DRIFT TO BOOST", loading.hintText.text);
        StandIn.Run(0.1f);
        Assert.InRange(screen.alpha, 0.1f, 0.99f);
        Assert.Equal("mainmenu", SceneManager.GetActiveScene().name);
        LoadsLevel(GameType.TIME_TRIAL);
        // Once Track01 is active the screen is still shown. 0.3 s later it is hidden and the
        // loading camera is disabled.
        Assert.True(screen.gameObject.activeSelf);
        StandIn.Run(0.3f);
        Assert.False(screen.gameObject.activeSelf || loading.GetComponentInChildren<Camera>().enabled);
    }
}
