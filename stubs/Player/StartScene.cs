// Stand-in for the engine's scenes: what the start scene holds and the scenes it loads by name, as the engine would
// load them from the game's scene files (menu states and popups are prefabs loaded by path). Tests build the same start.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VallaNex;

public static class StartScene
{
    // The project's layers, as the engine's settings name them.
    public static readonly string[] Layers = { "player", "weapons", "ground", "dynamic_ground", "garage", "3D_UI" };

    // The network managers that live on in the start scene: sockets, the main-thread dispatcher, the game room and
    // matchmaking (ServerHelper asks for the server list when it wakes, so the menu scene holds it, after the login).
    public static void Network()
    {
        var network = new GameObject("Network");
        network.SetActive(false);
        network.AddComponent<SocketHelper>();
        network.AddComponent<UnityThreadDispatcher>();
        network.AddComponent<GameHelper>();
        network.AddComponent<MatchmakingHelper>();
        network.SetActive(true);
    }

    public static void Build()
    {
        for (var i = 0; i < Layers.Length; i++)
        {
            LayerMask.SetLayerName(8 + i, Layers[i]);
        }
        StandIn.RegisterScene("mainmenu", MenuScene.Build);
        Popup("TextPopup");
        Popup("LoadingPopup");
        var input = Popup("InputPopup");
        input.input = Child<TMP_InputField>(input, "Input");
        new GameObject("SoundManager").AddComponent<SoundManager>();
        new GameObject("MusicManager").AddComponent<MusicManager>();
        var managers = new GameObject("Managers");
        managers.SetActive(false);
        managers.AddComponent<Backend>();
        managers.AddComponent<Shared>();
        managers.AddComponent<GameManager>();
        var levels = managers.AddComponent<LevelManager>();
        levels.Levels.Add(new TrackDef { trackID = "Track01", friendlyName = "Harbour" });
        managers.AddComponent<RaceGoalManager>();
        managers.AddComponent<HintManager>().hints.Add(new HintManager.Hint { descriptionText = "Release a drift to boost" });
        managers.AddComponent<SettingsManager>();
        managers.AddComponent<SettingsApplyController>();
        managers.SetActive(true);

        var popups = Root<PopupManager>("PopupManager");
        popups.popupBG = Child<CanvasGroup>(popups, "Background").gameObject;
        popups.popupRoot = Child<RectTransform>(popups, "Popups");
        popups.notificationRoot = Child<RectTransform>(popups, "Notifications");
        var note = Child<NotificationHelper>(popups, "Notification");
        note.description = Child<TextMeshProUGUI>(note, "Description");
        note.progressText = Child<TextMeshProUGUI>(note, "Progress");
        note.progressBar = Child<Image>(note, "Bar");
        popups.notificationTemplate = note.gameObject;
        note.gameObject.SetActive(false);
        popups.gameObject.SetActive(true);

        var loading = Root<LoadingTransitionController>("LoadingTransition");
        loading.transitionRoot = Child<CanvasGroup>(loading, "Root").gameObject;
        loading.hintText = Child<TextMeshProUGUI>(loading.transitionRoot.transform, "Hint");
        loading.gameObject.SetActive(true);

        new GameObject("Startup").AddComponent<Startup>();
    }

    // An inactive root with the component, its ActionHandler, canvas and camera; the caller sets fields, then activates it.
    public static T Root<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ActionHandler>();
        Child<Canvas>(go.AddComponent<RectTransform>(), "Canvas");
        Child<Camera>(go.transform, "Camera");
        return go.AddComponent<T>();
    }

    public static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        if (parent != null)
        {
            go.transform.SetParent(parent.transform, false);
        }
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    // A popup prefab (Resources/Popups/<name>): a PopupController with its texts and buttons.
    static PopupController Popup(string name)
    {
        var prefab = StandIn.Prefab(name);
        prefab.AddComponent<CanvasGroup>();
        var popup = prefab.AddComponent<PopupController>();
        popup.header = Child<TextMeshProUGUI>(prefab.AddComponent<RectTransform>(), "Header");
        popup.content = Child<TextMeshProUGUI>(popup, "Content");
        popup.okButton = Child<Button>(popup, "Ok").gameObject;
        popup.closeButton = Child<Button>(popup, "Close").gameObject;
        StandIn.RegisterResource("Popups/" + name, prefab);
        return popup;
    }
}

public static class MenuScene
{
    public static void Build()
    {
        State("MULTIPLAYER", "", MenuStateItem.MenuStateType.TAB_MENU);
        State("CAREER_MENU", "", MenuStateItem.MenuStateType.TAB_MENU);
        State("SINGLE_RACE", "MULTIPLAYER");
        State("TIME_TRIAL", "MULTIPLAYER");
        State("GARAGE", "MULTIPLAYER").isMultiLink = true;
        State("CAREER_LEVELS", "CAREER_MENU").requireBackendLogin = true;
        State("MATCHMAKING", "MULTIPLAYER").showMatchmakingDisplay = true;
        new GameObject("ServerHelper").AddComponent<ServerHelper>();

        var garage = new GameObject("Garage").AddComponent<GarageController>();
        garage.garageRoot = StartScene.Child<Transform>(garage, "Root").gameObject;
        var chests = new GameObject("Chests").AddComponent<ChestDisplayController>();
        chests.displayRoot = StartScene.Child<Transform>(chests, "Root").gameObject;
        var lobby = StartScene.Root<MatchmakingDisplayController>("Lobby");
        lobby.gameObject.AddComponent<EmoteManager>();
        lobby.displayRoot = StartScene.Child<Transform>(lobby, "Display").gameObject;
        lobby.menuBG = StartScene.Child<CanvasGroup>(lobby, "MenuBG").gameObject;
        lobby.spawnPointsRoot = StartScene.Child<Transform>(lobby, "Spawns");
        lobby.displayCamera = lobby.GetComponentInChildren<Camera>(true);
        StartScene.Child<ActionHandler>(lobby.spawnPointsRoot, "Spawn1");
        StartScene.Child<ActionHandler>(lobby.spawnPointsRoot, "Spawn2");
        new GameObject("Characters").AddComponent<CharacterBuilder>().bodies.Add(StandIn.Prefab("Body"));
        var nameTag = StandIn.Prefab("NameTag");
        var name = nameTag.AddComponent<PlayerNameController>();
        name.normalRoot = StartScene.Child<Transform>(name, "Normal").gameObject;
        name.bossRoot = StartScene.Child<Transform>(name, "Boss").gameObject;
        name.backgroundRendererNormal = StartScene.Child<SpriteRenderer>(name.normalRoot.transform, "Background");
        name.backgroundRendererNormal.sprite = Sprite.Create(new Texture2D(64, 16), new Rect(0, 0, 64, 16), Vector2.zero);
        name.playerNameTextNormal = StartScene.Child<TextMeshPro>(name.normalRoot.transform, "Name");
        lobby.playerNamePrefab = nameTag;
        lobby.gameObject.SetActive(true);

        var menu = StartScene.Root<MenuStateController>("Menu");
        menu.gameObject.AddComponent<CanvasGroup>();
        menu.menuStateRoot = StartScene.Child<Transform>(menu, "States");
        var bars = StartScene.Child<ActionHandler>(menu, "Bars");
        menu.topBar = StartScene.Child<Transform>(bars, "TopBar").gameObject;
        menu.topBarWindow = StartScene.Child<Transform>(bars, "TopBarWindow").gameObject;
        menu.topBarHeader = StartScene.Child<TextMeshProUGUI>(menu.topBarWindow.transform, "Header");
        menu.backgroundImage1 = StartScene.Child<Image>(menu, "Background1");
        menu.backgroundImage2 = StartScene.Child<Image>(menu, "Background2");
        menu.menuTabs = StartScene.Child<Tabsil.TabController>(menu, "Tabs");
        menu.menuTabs.gameObject.AddComponent<ActionHandler>();
        foreach (var id in new[] { "MULTIPLAYER", "CAREER_MENU" })
        {
            var tab = StartScene.Child<Tabsil.TabItemController>(menu.menuTabs, id);
            tab.id = id;
            tab.gameObject.AddComponent<MenuLink>().menuState = id;
        }
        menu.gameObject.SetActive(true);
    }

    // A menu state prefab (Resources/MenuStates/<ID>): a MenuStateItem with its CanvasGroup.
    static MenuStateItem State(string id, string parent, MenuStateItem.MenuStateType type = MenuStateItem.MenuStateType.WINDOW)
    {
        var prefab = StandIn.Prefab(id);
        prefab.AddComponent<CanvasGroup>();
        var item = prefab.AddComponent<MenuStateItem>();
        item.ID = id;
        item.headerTranslationID = id;
        item.parentID = parent;
        item.type = type;
        StandIn.RegisterResource("MenuStates/" + id, prefab);
        return item;
    }
}
