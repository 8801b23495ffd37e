/*
 * Tests weapons and items on TestTrack with the player and two bots, recording every hit through
 * DamageController.OnTakeDamage as "WEAPON>kart id". Track sets up the managers with one WeaponDef
 * for each id in Ids and arms the shared kart. It also registers a scene builder that adds sounds,
 * effects, ground, UI parts and pickups to the plain track and moves the spawn points. Load and
 * Drive then load the race, Use gives a kart an item and fires it, and the tests advance game time
 * and compare the hits and states. The online test runs a local GameServerHost and a second
 * NetClient whose received RPCs are recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Servers;
using UnityEngine;
using Xunit;

// Weapons and items on TestTrack (RaceTests.cs) with two bots; online, the other client is a plain NetClient (as in
// NetworkTests). Damage taken is logged as "WEAPON>kart id".
public class WeaponTests : IDisposable
{
    /// <summary>
    /// Ids and Types are parallel, and the weapon list is built in Ids order, so Array.IndexOf(Ids,
    /// id) gives both the controller type and the weapon index sent in a SpawnItem RPC.
    /// </summary>
    static readonly string[] Ids = { "ROCKET", "BIG_ROCKET", "BOMB", "TNT", "MINE", "HORN", "EMP", "BOOST", "EXP_BOOST", "OVERCHARGE", "COIN" };
    static readonly Type[] Types = { typeof(RocketController), typeof(BigRocketController), typeof(GrenadeController), typeof(TNTController), typeof(MineController),
        typeof(HornController), typeof(EMPController), typeof(BoostWeaponController), typeof(ExplosiveBoostController), typeof(OverchargeController), typeof(CoinReceiveController) };
    readonly List<string> hits = new List<string>();

    public WeaponTests()
    {
        StandIn.Reset();
        // The seed 5 makes random choices repeat; layers 8 and 9 are named so that NameToLayer and
        // GetMask find "player" and "ground".
        UnityEngine.Random.InitState(5);
        LayerMask.SetLayerName(8, "player");
        LayerMask.SetLayerName(9, "ground");
        DamageController.OnTakeDamage += Hit;
    }

    public void Dispose()
    {
        DamageController.OnTakeDamage -= Hit;
        StandIn.Reset();
        SinglePlayerMenuController.settings = null;
        GameManager.careerLevel = null;
    }

    void Hit(uint shooter, uint target, string weapon)
    {
        hits.Add(weapon + ">" + target);
    }

    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    // A weapon with the few objects its prefab holds; BOOST and EXP_BOOST act on the owner's client only.
    static WeaponDef Weapon(string id)
    {
        var def = ScriptableObject.CreateInstance<WeaponDef>();
        (def.weaponID, def.isMultiPhase, def.ignoreRemoteSpawn) = (id, id == "BOMB" || id == "TNT" || id == "EXP_BOOST", id.EndsWith("BOOST"));
        var prefab = def.itemPrefab = StandIn.Prefab(id);
        var model = Child<Transform>(prefab, "Model");
        prefab.AddComponent<InterpolateData>();
        if (id == "TNT" || id == "MINE")
        {
            // The traps get a trigger sphere and an ActionHandler.
            prefab.AddComponent<SphereCollider>().isTrigger = true;
            prefab.AddComponent<VallaNex.ActionHandler>();
        }
        if (id == "BOMB")
        {
            prefab.AddComponent<Rigidbody>().isKinematic = true;
        }
        // Adds the controller at the id's index in Types.
        var item = prefab.AddComponent(Types[Array.IndexOf(Ids, id)]);
        LayerMask ground = LayerMask.GetMask("ground");
        // Each controller gets the model and ground mask it reads.
        if (item is RocketController rocket) rocket.model = model;
        if (item is BigRocketController bigRocket) bigRocket.model = model;
        if (item is GrenadeController bomb) (bomb.model, bomb.groundMask) = (model, ground);
        if (item is TNTController tnt) tnt.layerMask = ground;
        if (item is MineController mine) mine.layerMask = ground;
        if (item is ExplosiveBoostController boost) boost.endBoostCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        return def;
    }

    // The kart prefab with what items read: the hit box (player layer), the pickup sphere, weapon, damage, battery,
    // item AI, and the visuals that damage spins and overcharge tints.
    static void Arm(GameObject kart, KartDef model)
    {
        (kart.GetComponent<KartPhysicsSettings>().hitCollider = Child<BoxCollider>(kart, "Hit")).gameObject.layer = LayerMask.NameToLayer("player");
        // A trigger sphere on its own child, for picking up coins.
        Child<CoinCollectController>(kart, "Pickup").gameObject.AddComponent<SphereCollider>().isTrigger = true;
        Array.ForEach(new[] { typeof(WeaponController), typeof(DamageController), typeof(KartBatteryController), typeof(KartVisibilityController), typeof(KartMaterialController) }, t => kart.AddComponent(t));
        kart.GetComponentInChildren<KartAIController>().gameObject.AddComponent<WeaponAIController>();
        var visual = kart.AddComponent<KartVisualController>();
        visual.landingCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        // Each wheel gets fake suspension and a tire visual with a Tire model, and the tire
        // visuals are listed on the kart's visual controller.
        foreach (var wheel in kart.GetComponent<KartPhysicsController>().wheels)
        {
            wheel.gameObject.AddComponent<FakeSuspensionController>();
            var tire = wheel.gameObject.AddComponent<TireVisualController>();
            (tire.wheel, tire.tireModel) = (wheel, Child<MeshRenderer>(wheel.gameObject, "Tire").transform);
            visual.tireVisuals.Add(tire);
        }
        model.visualRoot = Child<Transform>(model.gameObject, "VisualRoot");
        (model.kartModel = Child<MeshRenderer>(model.visualRoot.gameObject, "Body")).sharedMaterial = new Material(Shader.Find("Kart"));
        var driver = Child<KartCharacterController>(model.visualRoot.gameObject, "Driver");
        (driver.characterRoot = Child<SkinnedMeshRenderer>(driver.gameObject, "Body").transform).GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Driver"));
    }

    // What the track adds for items: sounds, effects, the ground, the UI's lock, timer and map, and an item box, a
    // coin and a clock off the road. Me (spawn 2) at 90% of the lap, kart 2 two units to my right, kart 3 30 ahead.
    static void Scene()
    {
        new GameObject("Sound").AddComponent<SoundManager>();
        new GameObject("Tires").AddComponent<TireMaterialController>();
        var effects = new GameObject("Particles").AddComponent<ParticleManager>();
        effects.defaultExplosion = effects.boxExplosion = effects.chargeEffect = effects.overChargeEffect = effects.lightningRod = StandIn.Prefab("Effect");
        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("ground") }.AddComponent<BoxCollider>();
        (ground.center, ground.size) = (Vector3.down * 0.5f, new Vector3(400f, 1f, 400f));
        var ui = UIController.Instance;
        (ui.targetLockController = Child<TargetLockController>(ui.gameObject, "Lock")).lockIndicator = new GameObject("Locked");
        (ui.timerIndicator = Child<UITimerIndicator>(ui.gameObject, "Timer")).gameObject.AddComponent<UnityEngine.UI.Image>();
        var map = Child<MinimapController>(ui.gameObject, "Map");
        map.mapRoot = map.gameObject.AddComponent<RectTransform>();
        map.playerIcon = map.kartIcon = map.ghostIcon = map.weaponIcon = StandIn.Prefab("Icon");
        var box = Pickup<ItemBoxController>();
        box.modelRoot = box.highlightRoot = box.transform.GetChild(0);
        // Pickup names each object after its type, which is why this path finds the coin's model.
        Pickup<CoinController>().modelRoot = GameObject.Find("CoinController/Model").transform;
        Pickup<ClockItemController>().modelRoot = GameObject.Find("ClockItemController/Model").transform;
        new GameObject("Items", typeof(VallaNex.ActionHandler)).AddComponent<SceneItemManager>();

        var spawns = RaceController.Instance.spawnPoints;
        var spline = SceneReferences.Instance.defaultSplineSampler;
        // `ahead` lies 30 units further along the spline, that distance turned into a fraction of
        // its length.
        MySplineResult at = spline.Evaluate(0.9f), ahead = spline.Evaluate(0.9f + 30f / spline.SplineLength);
        spawns[2].position = at.GetPosition() + Vector3.up * 0.3f;
        spawns[1].position = spawns[2].position + at.GetRight() * 2f;
        spawns[0].position = ahead.GetPosition() + Vector3.up * 0.3f;
        spawns[0].rotation = Quaternion.LookRotation(ahead.GetDirection());
        // All three karts face the spline's direction at their own points.
        spawns[1].rotation = spawns[2].rotation = Quaternion.LookRotation(at.GetDirection());
    }

    static T Pickup<T>() where T : BaseCollectable
    {
        // Every pickup is tagged "collectable" and placed at (0, 0, 100); the tests move one onto
        // a kart to collect it.
        var go = new GameObject(typeof(T).Name) { tag = "collectable" };
        go.transform.position = new Vector3(0f, 0f, 100f);
        go.AddComponent<BoxCollider>().isTrigger = true;
        Child<MeshRenderer>(go, "Model");
        var item = go.AddComponent<T>();
        (item.shadow = Child<SimpleShadowController>(go, "Shadow")).targetTransform = go.transform;
        return item;
    }

    static void Track(Action<GameObject> setup = null, int laps = 1)
    {
        SinglePlayerMenuController.settings = new SinglePlayerMenuController.RaceSettings { botCount = 2 };
        TestTrack.Managers(go =>
        {
            go.GetComponent<WeaponManager>().weapons = Ids.Select(Weapon).ToList();
            Arm(go.GetComponent<KartManager>().sharedKart, go.GetComponent<KartManager>().karts[0]);
            setup?.Invoke(go);
        }, laps);
        // Registered after Managers, so this builder, which adds Scene() to the plain track, is
        // the one that loads for TestTrack.Id.
        StandIn.RegisterScene(TestTrack.Id, () =>
        {
            TestTrack.Build(laps);
            Scene();
        });
    }

    // Loads the track as the menu does; my kart, in the race's intro (karts still).
    static GameObject Load(GameType type = GameType.SINGLE_PLAYER, bool track = true)
    {
        if (track)
        {
            Track();
        }
        LevelManager.Instance.Load(TestTrack.Id, type);
        // A quarter second lets the scene and its karts wake; the race is still in its intro.
        StandIn.Run(0.25f);
        return GameHelper.Instance.GetPlayer().Kart;
    }

    // The race on, my kart steered by its driver (the player's hands; the items are the test's).
    static GameObject Drive(GameType type, int laps = 1)
    {
        Track(null, laps);
        var me = Load(type, false);
        // The weapon AI is turned off, so only the test fires the player's items.
        me.GetComponent<KartInputController>().EnableAI(false);
        me.GetComponentInChildren<WeaponAIController>().enabled = false;
        // Returns once the race has started, within 15 s.
        Assert.True(StandIn.RunUntil(() => RaceController.Instance.raceState == RaceState.RACE, 15f));
        return me;
    }

    static GameObject Kart(uint id)
    {
        return GameHelper.Instance.GetRoom().GetPlayer(id).Kart;
    }

    static BaseSpawnable Use(GameObject kart, string id, float phase2 = -1f)
    {
        var weapon = kart.GetComponent<WeaponController>();
        // Gives the item and fires it. A multi-phase item fires again after phase2 seconds, and
        // the item returned is the one spawned last.
        weapon.ReceiveItem(id);
        weapon.TryUseWeapon();
        if (phase2 >= 0f)
        {
            StandIn.Run(phase2);
            weapon.TryUseWeapon();
        }
        return weapon.GetSpawnedItem();
    }

    // A place's drop table: one item per 20-unit area behind the first.
    static ItemDistanceAreaList Drops(List<WeaponDef> weapons, params string[] ids)
    {
        return new ItemDistanceAreaList
        {
            Items = ids.Select(id => new ItemDistanceArea { length = 20f, possibleItems = { new ItemDropChanceDef { weapon = weapons.Find(w => w.weaponID == id), count = 1 } } }).ToList()
        };
    }

    [Fact]
    public void AnItemBoxGivesAnItemByPlaceAndDistanceIgnoresASecondAndComesBack()
    {
        Track(go =>
        {
            var w = go.GetComponent<WeaponManager>().weapons;
            // One list for each place: first BOOST; second HORN, EMP or ROCKET by distance; third
            // COIN.
            SinglePlayerMenuController.settings.itemDrops = new List<ItemDistanceAreaList> { Drops(w, "BOOST"), Drops(w, "HORN", "EMP", "ROCKET"), Drops(w, "COIN") };
        });
        var me = Load(GameType.SINGLE_PLAYER, false);
        var box = GameObject.FindObjectOfType<ItemBoxController>();
        Vector3 home = box.transform.position;
        int changes = 0;
        me.GetComponent<WeaponController>().OnWeaponChanged += (w, phase) => changes++;
        // The box is picked up twice; the second pickup finds the kart already holding EMP, so the
        // item changes only once.
        for (int i = 0; i < 2; i++)
        {
            box.transform.position = me.transform.position;
            Assert.True(StandIn.RunUntil(() => !box.gameObject.activeSelf, 1f));
            // Second, 30 units behind the first: the second area of the second list; the next box is ignored.
            Assert.Equal("EMP", me.GetComponent<WeaponController>().CurrentWeaponID());
            Assert.True(StandIn.RunUntil(() => box.gameObject.activeSelf && box.GetComponent<Collider>().enabled, 1f));
            // The box comes back at its own position, not where the test moved it.
            Assert.Equal(home, box.transform.position);
        }
        Assert.Equal(1, changes);
    }

    [Fact]
    public void ProjectilesFlyToTheirTargetsAndTrapsWaitForAKart()
    {
        var me = Load();
        Vector3 start = me.transform.position;
        Use(me, "ROCKET");
        // Half a second after throwing, plus the 0.3 s before the second use, the bomb is more
        // than 2 from where the kart started.
        Assert.True(Vector3.Distance(start, Use(me, "BOMB", 0.3f).transform.position) > 2f);
        StandIn.Run(1.6f);
        Use(me, "TNT", 0f);
        StandIn.Run(1.6f);
        var mine = Use(me, "MINE");
        Use(me, "BIG_ROCKET");
        StandIn.Run(1.1f);
        // The mine stays where the player's kart dropped it, at the start position in x and z.
        Assert.Equal(new Vector2(start.x, start.z), new Vector2(mine.transform.position.x, mine.transform.position.z));
        // Moving kart 2 onto the mine sets it off.
        Kart(2).transform.position = mine.transform.position;
        StandIn.Run(2f);
        // The thrower is spared by its bomb and TNT; the rockets hit the kart ahead (the big one all within 20).
        Assert.Equal(new[] { "BOMB>2", "ROCKET>3", "TNT>2", "MINE>2", "BIG_ROCKET>3" }, hits);
    }

    [Fact]
    public void RocketsLockedOnAKartThatLeavesLookForAnother()
    {
        var me = Drive(GameType.SINGLE_PLAYER);
        var rockets = new[] { Use(me, "ROCKET"), Use(me, "BIG_ROCKET") };
        // Waits until both rockets report UpdateLocally.
        Assert.True(StandIn.RunUntil(() => rockets.All(r => r.UpdateLocally()), 2f));
        // Kart 3, locked by both, goes with its player: both turn to kart 2 (the big one's blast reaching me, kart 2
        // still in its hit cooldown).
        var gone = Kart(3);
        // Kart 3's player leaves the room and the kart is destroyed.
        GameHelper.Instance.GetRoom().ParseClientLeft(new JObject { ["ClientLeft"] = 3 });
        UnityEngine.Object.Destroy(gone);
        // Both rockets are gone within 3 s after turning to a new target.
        Assert.True(StandIn.RunUntil(() => rockets.All(r => r == null), 3f));
        Assert.Equal(new[] { "ROCKET>2", "BIG_ROCKET>1" }, hits);
    }

    [Fact]
    public void AreaAndSelfWeaponsActOnTheirKartsAndOverchargeShields()
    {
        var me = Load();
        Use(me, "HORN");
        StandIn.Run(1.6f);
        Use(me, "EMP");
        StandIn.Run(1.6f);
        Use(me, "OVERCHARGE");
        StandIn.Run(0.9f);
        // 0.9 s into overcharge the kart is boosting, ignores collisions and has a red body.
        Assert.True(me.GetComponent<KartBoostController>().IsBoosting() && me.GetComponent<KartPhysicsHelper>().ignoreCollision);
        Assert.Equal(Color.red, me.GetComponentInChildren<KartDef>().kartModel.sharedMaterial.GetColor("_Color"));
        Use(Kart(2), "HORN");
        StandIn.Run(0.5f);
        // Kart 2's horn adds no hit, because the overcharged player's kart is shielded.
        Assert.Equal(new[] { "HORN>2", "EMP>2", "EMP>3", "OVERCHARGE>2" }, hits);
        Use(me, "COIN");
        // The coin item leaves a battery charge of 1.5, checked to one decimal.
        Assert.Equal(1.5f, me.GetComponent<KartBatteryController>().Charge, 1);
    }

    [Fact]
    public void DamageSpinsSlowsAndBlocksItemsForItsCooldown()
    {
        var me = Drive(GameType.SINGLE_PLAYER);
        StandIn.Run(2f);
        var physics = me.GetComponent<KartPhysicsController>();
        var weapon = me.GetComponent<WeaponController>();
        Use(me, "EXP_BOOST");
        float speed = 0f;
        // Left alone, the explosive boost blows up its owner.
        Assert.True(StandIn.RunUntil(() => { speed = hits.Count == 0 ? physics.GetVelocity().magnitude : speed; return hits.Count > 0; }, 8f));
        // The blast leaves 40 to 60% of the speed.
        Assert.InRange(physics.GetVelocity().magnitude, speed * 0.4f, speed * 0.6f);
        Assert.False(me.GetComponent<KartBoostController>().IsBoosting());
        Use(me, "BOOST");
        StandIn.Run(0.2f);
        // A yaw between 20 and 340 degrees means the visual is turned well away from straight
        // ahead.
        Assert.InRange(me.GetComponentInChildren<KartDef>().visualRoot.localEulerAngles.y, 20f, 340f);
        // The spin blocks the item, so BOOST is still held.
        Assert.Equal("BOOST", weapon.CurrentWeaponID());
        // Past the spin, within the cooldown: my item is free again, a hit spares me.
        StandIn.Run(0.7f);
        // After 0.9 s the item can be used again.
        weapon.TryUseWeapon();
        Assert.False(weapon.HasWeapon());
        Use(Kart(2), "EMP");
        StandIn.Run(0.9f);
        Use(Kart(3), "EMP");
        // Kart 2's EMP hits kart 3 and spares the player, still in the hit cooldown; kart 3's EMP
        // later hits both the player and kart 2.
        Assert.Equal(new[] { "EXP_BOOST>1", "EMP>3", "EMP>1", "EMP>2" }, hits);
    }

    [Fact]
    public void TheAiUsesItsItemsByTheirTactics()
    {
        // Nine laps, so the race lasts long enough for all the items.
        Drive(GameType.SINGLE_PLAYER, 9);
        var bot = Kart(2).GetComponent<WeaponController>();
        var used = new List<string>();
        var times = new List<float>();
        // Records each change as id plus phase with its time; an empty hand adds a time but no id.
        bot.OnWeaponChanged += (w, phase) => { times.Add(Time.time); used.AddRange(w != null ? new[] { w.weaponID + phase } : new string[0]); };
        // A rival stops beside the bot as it drops its TNT.
        bot.OnWeaponChanged += (w, phase) =>
        {
            // When the TNT is dropped, kart 3 is stopped 3 to the bot's right, so the bot sets it
            // off on kart 3.
            if (w?.weaponID + phase == "TNT1")
            {
                Kart(3).GetComponent<KartPhysicsController>().enabled = false;
                Kart(3).transform.position = bot.transform.position + bot.transform.right * 3f;
            }
        };
        bot.ReceiveItem("EXP_BOOST");
        Assert.True(StandIn.RunUntil(() => used.Count == 2, 10f));
        // The explosion time read from the spawned boost, used to check when the bot set it off
        // again.
        float explodeTime = ((ExplosiveBoostController)bot.GetSpawnedItem()).ExplodeTime;
        foreach (var next in new[] { "TNT", "HORN", null })
        {
            // Waits until each item is used up and then hands over the next; null only waits for
            // the horn.
            Assert.True(StandIn.RunUntil(() => !bot.HasWeapon(), 30f));
            if (next != null)
            {
                bot.ReceiveItem(next);
            }
        }
        // The explosive boost is set off again just before it would blow, the TNT dropped then blown on the rival, the horn sounded.
        Assert.InRange(times[2] - times[1], explodeTime - 1f, explodeTime);
        Assert.Equal(new[] { "TNT>3" }, hits);
        Assert.Equal(new[] { "EXP_BOOST0", "EXP_BOOST1", "TNT0", "TNT1", "HORN0" }, used);
    }

    // Two unit spheres swept along x: a contact counts only within the move (0..1).
    [Fact]
    public void ASphereSweepMeetsOnlyWithinTheMove()
    {
        float u0 = 0f, u1 = 0f;
        // Sphere one moves from 0 to -1 while sphere two moves from 3 to 4, so the gap only grows.
        Assert.False(MathHelper.SphereSphereSweep(1f, Vector3.zero, Vector3.left, 1f, Vector3.right * 3f, Vector3.right * 4f, ref u0, ref u1));
        // Sphere one stops at 1, and they would touch only with its centre at 3, past the end of
        // the move.
        Assert.False(MathHelper.SphereSphereSweep(1f, Vector3.zero, Vector3.right, 1f, Vector3.right * 5f, Vector3.right * 5f, ref u0, ref u1));
        Assert.True(MathHelper.SphereSphereSweep(1f, Vector3.zero, Vector3.right * 4f, 1f, Vector3.right * 5f, Vector3.right * 5f, ref u0, ref u1));
        // They touch when the centres are 2 apart, with sphere one at 3, that is 3/4 of its move
        // of 4.
        Assert.Equal(0.75f, u0, 3);
    }

    [Fact]
    public void ACoinChargesAndComesBackAndAClockAddsChallengeTime()
    {
        var level = GameManager.careerLevel = ScriptableObject.CreateInstance<CareerLevelDef>();
        (level.trackID, level.gameType, level.startTime, level.ghosts) = (TestTrack.Id, GameType.CHALLENGE, 30f, new List<TextAsset>());
        level.opponents = new List<AIDef> { ScriptableObject.CreateInstance<AIDef>(), ScriptableObject.CreateInstance<AIDef>() };
        var me = Drive(GameType.CHALLENGE);
        var coin = GameObject.FindObjectOfType<CoinController>();
        var clock = GameObject.FindObjectOfType<ClockItemController>();
        Vector3 home = coin.transform.position;
        coin.transform.position = me.transform.position;
        Assert.True(StandIn.RunUntil(() => !coin.gameObject.activeSelf, 1f));
        // Picking up the coin leaves a battery charge of 1.
        Assert.Equal(1f, me.GetComponent<KartBatteryController>().Charge, 1);
        Assert.True(StandIn.RunUntil(() => coin.gameObject.activeSelf, 1f));
        // The coin comes back at its own position.
        Assert.Equal(home, coin.transform.position);

        float time = RaceController.Instance.challengeTime;
        clock.transform.position = me.transform.position;
        Assert.True(StandIn.RunUntil(() => !clock.gameObject.activeSelf, 1f));
        // The clock adds 10 s, less the time that runs off while it is collected.
        Assert.InRange(RaceController.Instance.challengeTime - time, 9.5f, 10f);
        StandIn.Run(1f);
        // The clock is still gone a second later.
        Assert.False(clock.gameObject.activeSelf);
    }

    [Fact]
    public void OnlineTheServerGivesTheItemAndDamageAndSpawnsReachTheOtherClient()
    {
        var game = new GameServerHost(0, 0);
        var other = new NetClient();
        var rpc = new RPCHelper();
        var calls = new List<string>();
        // The hooks record the targets of each Damage RPC and the weapon index of each SpawnItem
        // RPC.
        rpc.Hook(p => calls.Add("Damage " + string.Join(",", ((IEnumerable)p[3]).Cast<object>())), "Damage");
        rpc.Hook(p => calls.Add("SpawnItem " + p[2]), "SpawnItem");
        // Only what the second client receives is parsed.
        Action<NetClient, ProtocolType, Message> received = (client, protocol, message) => { if (client == other) rpc.Parse(message); };
        NetClient.OnDataReceived += received;
        try
        {
            game.Start();
            Track(go =>
            {
                go.AddComponent<SocketHelper>();
                go.AddComponent<UnityThreadDispatcher>();
                // COIN gets probability 10 and every other weapon 0, so the item box can only give
                // COIN.
                foreach (var w in go.GetComponent<WeaponManager>().weapons) w.positionProbability.Add(w.weaponID == "COIN" ? 10 : 0);
            });
            GameHelper.Instance.Connect("localhost", game.TcpPort, 0, "kartgame", "weapons");
            Assert.True(StandIn.RunUntil(() => GameHelper.Instance.netClient.Room.HasJoinedRoom, 30f));
            other.Connect("localhost", game.TcpPort, "kartgame", "weapons");
            // The master's drop table reaches the server; the spawn order is the master's once all are in.
            Assert.True(StandIn.RunUntil(() => other.Room.RoomData.ContainsKey("Weapons") && GameHelper.Instance.GetRoom().Clients.Count == 2, 30f));
            // With both clients in, the spawn order is set.
            GameHelper.Instance.UpdateRoomData("spawnOrder", new JArray(1, 2));
            var me = Load(GameType.MULTIPLAYER, false);
            var weapon = me.GetComponent<WeaponController>();
            uint you = other.Me.ID;

            GameObject.FindObjectOfType<ItemBoxController>().transform.position = me.transform.position;
            Assert.True(StandIn.RunUntil(weapon.HasWeapon, 30f));
            Assert.Equal("COIN", weapon.CurrentWeaponID());
            // Fires the coin from the box, then an EMP: these give the two SpawnItem RPCs (indexes
            // 10 and 6) and the Damage to the second client.
            weapon.TryUseWeapon();
            Use(me, "EMP");
            Assert.True(StandIn.RunUntil(() => calls.Count == 3, 30f));
            Vector3 p = me.transform.position;
            other.Send(RPCHelper.CreateRPC("SpawnItem", you, (ushort)1, (ushort)Array.IndexOf(Ids, "BOOST"), p.x, p.y, p.z, 0f, 0f, 0f, 1f));
            // The second client spawns a BOOST and a MINE on the player's kart. BOOST is not
            // spawned from a remote RPC, so its kart does not boost, while the MINE hits the
            // player, id 1.
            other.Send(RPCHelper.CreateRPC("SpawnItem", you, (ushort)2, (ushort)Array.IndexOf(Ids, "MINE"), p.x, p.y, p.z, 0f, 0f, 0f, 1f));
            Assert.True(StandIn.RunUntil(() => calls.Count == 4, 30f));
            Assert.Equal(new[] { "SpawnItem 10", "SpawnItem 6", "Damage " + you, "Damage 1" }, calls);
            Assert.Equal(new[] { "EMP>" + you, "MINE>1" }, hits);
            Assert.False(Kart(you).GetComponent<KartBoostController>().IsBoosting());
        }
        finally
        {
            NetClient.OnDataReceived -= received;
            other.Disconnect();
            StandIn.Reset();
            game.Dispose();
        }
    }
}
