/*
 * Logs into a local BackendServer through the start scene, then builds garage menus, shop popups
 * and quest widgets by hand. It checks their texts, the models they show and the data the backend
 * stores. Tests that log in own one server, started in Login and disposed after the scene reset in
 * Dispose; popup-only tests run without one. Components are filled in while their object is
 * inactive, and StandIn.Frame or RunUntil lets updates and backend calls finish. Kart choices are
 * checked both in the server's KART entry and in PlayerPrefs.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The garage's kart and skin select, the shop popups and the main quest.
public class GarageTests : IDisposable
{
    /// <summary>
    /// Set only by Login, and null in tests that never log in, which Dispose allows for.
    /// </summary>
    BackendServer server;

    public GarageTests()
    {
        StandIn.Reset();
    }

    public void Dispose()
    {
        StandIn.Reset();
        server?.Dispose();
    }

    void Login()
    {
        server = new BackendServer();
        server.Start();
        StartScene.Build();
        // Waits up to 20 s for login, the shared Blueprints data and the main menu, all of which
        // are needed before garage data is read.
        Assert.True(StandIn.RunUntil(() => Backend.Instance.HasLoggedIn && Shared.Instance.Data.ContainsKey("Blueprints") && LevelManager.Instance.IsMainmenu(), 20f));
    }

    JObject SavedKart()
    {
        // The KART entry as the backend stores it; the null-conditional read in the first test
        // covers the time before one is saved.
        return server.Store.GetUser(User.Me.Id).UserData.GetValue<JObject>("KART");
    }

    static T Make<T>(string name) where T : Component
    {
        return new GameObject(name).AddComponent<T>();
    }

    static TextMeshProUGUI Text(string name)
    {
        return Make<TextMeshProUGUI>(name);
    }

    static T Inactive<T>(string name, Action<T> set) where T : Component
    {
        // The object is inactive, so Awake and OnEnable run only after set has filled in the
        // fields.
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        set(c);
        go.SetActive(true);
        return c;
    }

    // The newest model: a replaced one goes at the end of the frame.
    static Texture Shown(Transform root)
    {
        return root.GetChild(root.childCount - 1).GetComponent<GarageKartController>().kartModel.material.mainTexture;
    }

    [Fact]
    public void GarageShowsTheSavedKartBrowsesAndSavesKartAndSkin()
    {
        Login();
        var karts = Make<KartManager>("KartManager");
        // Three karts, each with a default and a flame skin. Each skin texture is registered under
        // Skins/ plus kart and skin id, and is named kart plus skin, which is the name Shown
        // returns.
        foreach (var (id, name) in new[] { ("kart01", "Rookie"), ("kart02", "Bolt"), ("kart03", "Titan") })
        {
            var def = StandIn.Prefab(id).AddComponent<KartDef>();
            def.kartID = id;
            def.friendlyName = name;
            foreach (var skin in new[] { "default", "flame" })
            {
                def.kartSkins.Add(new KartDef.KartSkin { skinID = skin, friendlyName = skin, color = skin == "flame" ? Color.red : Color.white, texturePath = "Skins/" + id + skin });
                StandIn.RegisterResource("Skins/" + id + skin, new Texture2D(1, 1) { name = id + skin });
            }
            karts.karts.Add(def);
            var model = StandIn.Prefab(id + "Garage");
            // The garage model is a separate prefab named kart id plus Garage, whose renderer
            // carries the skin texture.
            model.AddComponent<GarageKartController>().kartModel = model.AddComponent<MeshRenderer>();
            karts.garageKarts.Add(model);
        }
        var garage = GarageController.Instance;
        garage.kartRoot = new GameObject("KartRoot").transform;
        garage.kartRoot.SetParent(garage.garageRoot.transform);
        garage.kartSelector = garage.gameObject.AddComponent<KartSelector>();

        // The KART entry reaches the client copy but is removed on the server, so the next assert
        // only passes once the garage saves the kart itself.
        server.Store.Change(User.Me.Id, u =>
        {
            u.UserData["KART"] = PlayerDataHelper.GetKartJson("kart02", "flame", new int[4]);
            u.UserData["Karts"] = JObject.Parse("{'kart02': {'Blueprints': 7, 'Upgrades': [2, 1, 0, 0]}}");
            User.Me.UserData = (JObject)u.UserData.DeepClone();
            u.UserData.Remove("KART");
        });
        PlayerPrefs.SetString("kart02", "flame");
        Assert.True(StandIn.RunUntil(() => (string)SavedKart()?["id"] == "kart02"));
        // One model shows the saved flame skin, on the garage layer.
        Assert.Equal((1, "kart02flame", LayerMask.NameToLayer("garage")), (garage.kartRoot.childCount, Shown(garage.kartRoot).name, garage.kartRoot.GetChild(0).gameObject.layer));

        var menu = Inactive<KartSelectMenuController>("KartMenu", m =>
        {
            m.kartName = Text("Name");
            m.kartLevel = Text("Level");
            m.blueprintsText = Text("Blueprints");
            m.lockedRoot = new GameObject("Locked");
            m.openRoot = new GameObject("Open");
            m.lockIcon = new GameObject("Lock");
            m.blueprintProgressBar = Make<Image>("Bar");
            m.statsView = Make<StatsViewController>("Stats");
        });
        // kart02 shows 7 of 10 blueprints and stays locked; its bar fill is 7 / 10 = 0.7.
        Assert.Equal(("Bolt", "7/10", "LVL 4", true, false), (menu.kartName.text, menu.blueprintsText.text, menu.kartLevel.text, menu.lockedRoot.activeSelf, menu.openRoot.activeSelf));
        Assert.Equal(0.7f, menu.blueprintProgressBar.fillAmount, 3);

        menu.OnNextButton();
        // A frame lets the replaced model go, leaving a single child.
        StandIn.Frame();
        Assert.Equal(("Titan", "0/20", 1, "kart03default"), (menu.kartName.text, menu.blueprintsText.text, garage.kartRoot.childCount, Shown(garage.kartRoot).name));
        // Three steps back from Titan end on Rookie, the first kart: two steps reach it and the
        // third leaves it there.
        for (var i = 0; i < 3; i++)
        {
            menu.OnPreviousButton();
        }
        StandIn.Frame();
        // Rookie is open, with 0/0 blueprints at level 1.
        Assert.Equal(("Rookie", "0/0", "LVL 1", false, true), (menu.kartName.text, menu.blueprintsText.text, menu.kartLevel.text, menu.lockedRoot.activeSelf, menu.openRoot.activeSelf));
        Assert.Equal("kart01default", Shown(garage.kartRoot).name);

        menu.OnSelectButton();
        Assert.True(StandIn.RunUntil(() => (string)SavedKart()["id"] == "kart01", 20f));

        var buttonPrefab = StandIn.Prefab("SkinButton");
        // The colour image is a child of the button prefab and serves as both its colour root and
        // its scale root.
        var colour = new GameObject("Colour");
        colour.transform.SetParent(buttonPrefab.transform);
        var colourImage = colour.AddComponent<Image>();
        var button = buttonPrefab.AddComponent<AnimatedButton>();
        button.colorRoot = button.scaleRoot = colourImage.rectTransform;
        buttonPrefab.AddComponent<SkinButtonHelper>().colorImage = colourImage;
        var skins = Inactive<KartSkinMenuController>("SkinMenu", m =>
        {
            m.kartName = Text("Name");
            m.skinName = Text("Skin");
            m.buttonRoot = new GameObject("Buttons").transform;
            m.skinButtonPrefab = buttonPrefab;
        });
        StandIn.Frame();
        // Names are shown in upper case, with one button per Rookie skin.
        Assert.Equal(("ROOKIE", "DEFAULT", 2), (skins.kartName.text, skins.skinName.text, skins.buttonRoot.childCount));
        var flame = skins.buttonRoot.GetChild(1);
        Assert.Equal(Color.red, flame.GetComponent<SkinButtonHelper>().colorImage.color);
        // Clicking the second button, the flame skin, shows it on the garage model at once, with
        // no frame in between.
        flame.GetComponent<AnimatedButton>().onClick.Invoke();
        Assert.Equal(("FLAME", "kart01flame"), (skins.skinName.text, Shown(garage.kartRoot).name));

        skins.OnSelectButton();
        Assert.True(StandIn.RunUntil(() => (string)SavedKart()["skin"] == "flame", 20f));
        // The chosen skin is also kept locally under the kart id.
        Assert.Equal("flame", PlayerPrefs.GetString("kart01"));
        // Next then previous comes back to kart01, still wearing the remembered flame skin.
        garage.kartSelector.OnNextKart();
        garage.kartSelector.OnPreviousKart();
        Assert.Equal("kart01flame", Shown(garage.kartRoot).name);
    }

    static ShopController.ShopItemVisualDef.ShopReward Reward(string type, string typeInfo, int amount)
    {
        // A reward whose min and max both equal amount.
        return new ShopController.ShopItemVisualDef.ShopReward { type = type, typeInfo = typeInfo, min = amount, max = amount };
    }

    static Sprite Icon(string name)
    {
        // A 1×1 sprite whose name the asserts read as the icon's id.
        var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        sprite.name = name;
        return sprite;
    }

    [Fact]
    public void ShopPopupsShowTheCurrencyRewardAndMergeChestDropsPerCurrency()
    {
        var currencies = Make<CurrencyManager>("Currencies");
        foreach (var id in new[] { "COINS", "GEMS", "BLUEPRINT" })
        {
            currencies.currencies.Add(new CurrencyDef { currencyID = id, currencyIcon = Icon(id) });
        }
        var item = new ShopController.ShopItemVisualDef { priceAmount = "0.99", costSprite = Icon("cash") };
        item.rewards.Add(Reward("CURRENCY", "GEMS", 50));
        var popup = Make<PurchasePopupHelper>("PurchasePopup");
        popup.icon = Make<Image>("Icon");
        popup.rewardIcon = Make<Image>("RewardIcon");
        popup.priceIcon = Make<Image>("PriceIcon");
        popup.reward = Text("Reward");
        popup.price = Text("Price");
        popup.rewardRoot = new GameObject("RewardRow");
        popup.SetData(item);
        // A currency reward shows the GEMS icon, the amount 50 and the price string as given.
        Assert.Equal(("GEMS", "50", "0.99"), (popup.rewardIcon.sprite.name, popup.reward.text, popup.price.text));
        Assert.True(popup.rewardRoot.activeSelf);
        // A chest reward has no single currency amount, so the reward row is hidden.
        item.rewards[0] = Reward("CHEST", "CommonChest", 1);
        popup.SetData(item);
        Assert.False(popup.rewardRoot.activeSelf);

        // The chest drops COINS 10..20 and 5..5, GEMS 1..1, and BLUEPRINT 1..2 and 2..2.
        Make<Shared>("Shared").Data = JObject.Parse(@"{'ChestTypes': [{'Name': 'CommonChest', 'Drops': [
            [{'type': 'CURRENCY', 'typeInfo': 'COINS', 'min': 10, 'max': 20}], [{'type': 'CURRENCY', 'typeInfo': 'GEMS', 'min': 1, 'max': 1}],
            [{'type': 'CURRENCY', 'typeInfo': 'COINS', 'min': 5, 'max': 5}], [{'type': 'BLUEPRINT', 'typeInfo': '', 'min': 1, 'max': 2}],
            [{'type': 'BLUEPRINT', 'typeInfo': '', 'min': 2, 'max': 2}]]}]}");
        var row = StandIn.Prefab("RewardRow");
        var rowIcon = new GameObject("Icon");
        rowIcon.transform.SetParent(row.transform);
        var helper = row.AddComponent<RewardHelper>();
        helper.icon = rowIcon.AddComponent<Image>();
        helper.amount = row.AddComponent<TextMeshProUGUI>();
        var chest = Make<PurchaseChestPopupHelper>("ChestPopup");
        chest.icon = Make<Image>("Icon");
        chest.priceIcon = Make<Image>("PriceIcon");
        chest.price = Text("Price");
        chest.rewardRoot = new GameObject("Rewards").transform;
        chest.rewardPrefab = row;
        // Opened twice to show the rows are rebuilt, not appended: each time there are exactly
        // three.
        for (var open = 0; open < 2; open++)
        {
            chest.SetData(item);
            StandIn.Frame();
            var rows = Enumerable.Range(0, chest.rewardRoot.childCount).Select(i => chest.rewardRoot.GetChild(i).GetComponent<RewardHelper>());
            // Drops merge per currency by summing bounds. COINS 10+5 to 20+5 gives 15-25 and
            // BLUEPRINT 1+2 to 2+2 gives 3-4, while equal bounds show a single number.
            Assert.Equal(new[] { "COINS 15-25", "GEMS 1", "BLUEPRINT 3-4" }, rows.Select(r => r.icon.sprite.name + " " + r.amount.text));
        }
    }

    [Fact]
    public void UpgradePopupKeepsTheLatestActionAndARowHidesItsPriceWhenMaxed()
    {
        var popup = Make<UpgradePopupHelper>("UpgradePopup");
        popup.icon = Make<Image>("Icon");
        popup.description = Text("Description");
        popup.partPrice = Text("Parts");
        popup.coinPrice = Text("Coins");
        foreach (var type in Enum.GetNames(typeof(KartUpgradeType)))
        {
            popup.upgradeSprites.Add(Icon(type));
        }
        var first = 0;
        var second = 0;
        // The second SetData replaces the first's data and callback.
        popup.SetData(KartUpgradeType.SPEED, "Speed", 1, 100, () => first++);
        popup.SetData(KartUpgradeType.HANDLING, "Handling", 3, 250, () => second++);
        // Only the latest callback runs: first stays 0 and second becomes 1.
        popup.OnPurchaseButton();
        Assert.Equal((0, 1), (first, second));
        Assert.Equal(("HANDLING", "Handling", "3", "250"), (popup.icon.sprite.name, popup.description.text, popup.partPrice.text, popup.coinPrice.text));

        var item = Make<UpgradeItemController>("UpgradeRow");
        item.header = Text("Header");
        item.count = Text("Count");
        item.cost = Text("Cost");
        // 3 of 10 levels bought shows 3/10 and the cost 250.
        item.SetData("SPEED", 3, 10, 250);
        Assert.Equal(("SPEED", "3/10", "250"), (item.header.text, item.count.text, item.cost.text));
        // At 10 of 10 the cost text is emptied.
        item.SetData("SPEED", 10, 10, 250);
        Assert.Equal(("10/10", ""), (item.count.text, item.cost.text));
    }

    [Fact]
    public void MainQuestShowsProgressOpensTheChestAtTenAndShowsTheBackendError()
    {
        Login();
        var chests = Inactive<ChestOpenMenuController>("ChestOpen", c =>
        {
            c.chestRoot = new GameObject("Chest");
            c.chestName = Text("ChestName");
        });

        // Only the client's counter is set to 10 and the server copy is left alone, so the first
        // claim is refused.
        User.Me.QuestCounter = 10;
        var quest = Make<MainQuestItemHelper>("MainQuest");
        quest.progressBar = Make<Image>("Bar");
        quest.progressText = Text("Progress");
        StandIn.Frame();
        // Progress reads 10 / 10 with a full bar.
        Assert.Equal(("10 / 10", 1f), (quest.progressText.text, quest.progressBar.fillAmount));

        quest.ClaimMainQuest();
        // The refused claim raises an error popup and no chest is shown.
        Assert.True(StandIn.RunUntil(() => PopupManager.Instance.IsPopupActive(), 20f));
        Assert.Equal("CLAIMING MAIN QUEST CHEST FAILED!", PopupManager.Instance.popupRoot.GetComponentInChildren<PopupController>().content.text);
        Assert.False(chests.chestRoot.activeSelf);

        // Now the server's counter is 10 as well, so the claim succeeds.
        server.Store.Change(User.Me.Id, u => u.QuestCounter = 10);
        quest.ClaimMainQuest();
        Assert.True(StandIn.RunUntil(() => chests.chestRoot.activeSelf, 20f));
        // The chest opens as QUESTCHEST, and the counter is back to 0 on both client and server.
        Assert.Equal(("QUESTCHEST", "0 / 10", 0f), (chests.chestName.text, quest.progressText.text, server.Store.GetUser(User.Me.Id).QuestCounter));

        // A finished quest is claimed once: the counter grows by one, a second claim is refused.
        var item = Make<QuestItemHelper>("Quest");
        (item.description, item.progressText, item.progressBar, item.claimButton) = (Text("Task"), Text("Done"), Make<Image>("Fill"), new GameObject("Claim"));
        item.SetData(new QuestDef { id = 3, progress = 1 });
        item.OnClaimButton();
        // The claim adds one to the main quest counter, which the progress text shows as 1 / 10.
        Assert.True(StandIn.RunUntil(() => quest.progressText.text == "1 / 10", 20f));
        // The claim button is hidden, and the server counter is 1.
        Assert.Equal((false, 1f), (item.claimButton.activeSelf, server.Store.GetUser(User.Me.Id).QuestCounter));
        item.OnClaimButton();
        // Claiming the same quest again is refused with an error popup, and the counter stays at
        // 1.
        Assert.True(StandIn.RunUntil(() => PopupManager.Instance.popupRoot.GetComponentInChildren<PopupController>().content.text == "CLAIMING QUEST FAILED!", 20f));
        Assert.Equal(1f, server.Store.GetUser(User.Me.Id).QuestCounter);
    }
}
