/*
 * Builds test tracks from flat or sloped quads and packs their triangles into a serialized
 * quadtree that SceneReferences loads. It then spawns fully wired kart objects and advances time
 * with StandIn.Run, Frame and RunUntil while keys and touches are set. Each test sets up the scene
 * before any kart is made, because kart components wake with whatever scene is present. Karts and
 * scene objects are put together while inactive, so every field is in place before their
 * components wake. The facts then read positions, speeds, events and visuals from the running
 * components, and most end by checking that StandIn.Errors stayed empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using OptimizedRaycast;
using UnityEngine;
using Xunit;
using static SurfaceDef.SurfaceID;

// Karts on a track built from a few triangles, run by MultiplayerCar's per-kart loop,
// steered with keys set on the stand-in Input.
public class DrivingTests
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so this reset runs before each test.
    /// </summary>
    public DrivingTests() => StandIn.Reset("Track");

    /// <summary>
    /// Creates a named child under parent at local (x, 0, z) and returns its T. For T = Transform,
    /// which every GameObject already has, the existing component is returned rather than a second
    /// one being added.
    /// </summary>
    static T Child<T>(Transform parent, string name, float x = 0, float z = 0) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, 0, z);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// Places a box trigger centred at (x, 0, z). For example, size (20, 10, 10) at (-50, 25)
    /// covers x -60..-40 and z 20..30, the lane the first test drives in.
    /// </summary>
    static GameObject Trigger(float x, float z, Vector3 size)
    {
        var box = new GameObject("Trigger").AddComponent<BoxCollider>();
        box.transform.position = new Vector3(x, 0, z);
        box.isTrigger = true;
        box.size = size;
        return box.gameObject;
    }

    // A track collider whose height goes from y0 at z0 to y1 at z1; grass halves the speed.
    static void Quad(float x0, float x1, float z0, float z1, float y0, float y1, SurfaceDef.SurfaceID id)
    {
        var c = new GameObject("Collider").AddComponent<MeshColliderGUID>();
        // FindObjectsOfType already sees the collider just added, so the first quad gets guid 1
        // and later ones get 2, 3 and so on in creation order. Track sorts on this to keep the
        // triangle order stable.
        c.guid = UnityEngine.Object.FindObjectsOfType<MeshColliderGUID>().Length;
        // Vertices 0 and 2 lie at z0 with height y0, and vertices 1 and 3 lie at z1 with height
        // y1. Triangles (0,1,2) and (2,1,3) split the rectangle along a diagonal.
        c.collisionMesh = new Mesh { vertices = new[] { new Vector3(x0, y0, z0), new Vector3(x0, y1, z1), new Vector3(x1, y0, z0), new Vector3(x1, y1, z1) }, triangles = new[] { 0, 1, 2, 2, 1, 3 } };
        var data = c.gameObject.AddComponent<SurfaceData>();
        var surface = data.surfaceDef = ScriptableObject.CreateInstance<SurfaceDef>();
        surface.surfaceID = id;
        // Only grass scales speed and acceleration, by 0.5; road and reset strips keep 1.
        surface.speedMultiplier = surface.accelerationMultiplier = id == GRASS ? .5f : 1;
        // Grass is the only surface where a drift cannot start, which the grass test relies on.
        surface.canStartDriftNormal = id != GRASS;
        // Reset strips are not road, so isRoad is true only for ROAD quads.
        data.isRoad = id == ROAD;
    }

    // Road along the spline x = 0 with grass at x 100..200; at x -60..-40 a grass patch (z 30..45)
    // and a ramp (z 50..70, up to 6); a reset strip at x -40..-20, z 60..250.
    static void Track(bool mirrored = false)
    {
        // The road covers x -150..100, so karts spawned at -50, -30, 0, 50, 60 and 70 start on it,
        // while the kart at 140 starts on the grass quad. The grass patch and the reset strip sit
        // 0.05 above the road.
        Quad(-150, 100, -20, 300, 0, 0, ROAD);
        Quad(100, 200, -20, 300, 0, 0, GRASS);
        Quad(-60, -40, 30, 45, .05f, .05f, GRASS);
        Quad(-60, -40, 50, 70, 0, 6, ROAD);
        Quad(-40, -20, 60, 250, .05f, .05f, RESET);
        // The build step: the triangles in guid order, split more than once, flagged when one lies above.
        var triangles = new List<Triangle>();
        // The triangles are read back from the colliders sorted by guid, two per quad, in the same
        // index order the mesh uses.
        foreach (var v in UnityEngine.Object.FindObjectsOfType<MeshColliderGUID>().OrderBy(c => c.guid).Select(c => c.collisionMesh.vertices))
        {
            triangles.Add(new Triangle(v[0], v[1], v[2]));
            triangles.Add(new Triangle(v[2], v[1], v[3]));
        }
        var tree = new TriangleQuadtree(triangles, new QuadtreeBoundingBox(0, 140, 210, 210), 2, 6);
        // For each pair it is handed, the callback sets a's flag when b's highest vertex is above
        // a's highest. Because the flag is ORed in, it stays set once set. The flat road at 0 is
        // flagged by the ramp rising to 6 and by the strips at 0.05, and those are never flagged
        // by the road.
        tree.ProcessTriangles((a, b) => a.hasTrianglesOnTop |= Mathf.Max(b.a.y, b.b.y, b.c.y) > Mathf.Max(a.a.y, a.b.y, a.c.y));
        tree.CalculateRaycastNodes();
        var bytes = new MemoryStream();
        // The tree is stored as BinaryFormatter bytes, which SceneReferences receives as its
        // collisionTree TextAsset.
        new BinaryFormatter().Serialize(bytes, new TriangleContainer(tree));

        var scene = new GameObject("SceneReferences");
        // The object stays inactive until both references are assigned, so SceneReferences wakes
        // with the tree and the spline already present.
        scene.SetActive(false);
        var refs = scene.AddComponent<SceneReferences>();
        refs.collisionTree = new TextAsset(bytes.ToArray());
        // The default spline runs along x = 0 from z -20 to 300, and the reset asserts expect
        // karts to be put back on this line.
        refs.defaultSplineSampler = Spline(new Vector3(0, 0, -20), new Vector3(0, 0, 300));
        scene.SetActive(true);
        // The mirroring controller is created after the scene references, carrying the flag that
        // the mirrored steering test sets.
        new GameObject("Mirroring").AddComponent<TrackMirroringController>().mirrored = mirrored;
    }

    /// <summary>
    /// An open two-point spline, used both for the track line and for the camera paths.
    /// </summary>
    static SplineSampler Spline(Vector3 from, Vector3 to)
    {
        var spline = new GameObject("Spline").AddComponent<SplineSampler>();
        spline.closed = false;
        spline.points = new List<Vector3> { from, to };
        return spline;
    }

    // The kart prefab at (x, 0.5, 0) facing +z, its engine started; parts adds to it before it wakes.
    static GameObject Kart(float x, Player player = null, Action<GameObject> parts = null)
    {
        // Without a player given, the kart belongs to player 1, marked as the local player.
        player = player ?? new Player(1) { IsMe = true };
        var kart = new GameObject("Kart");
        // The kart stays inactive while it is assembled, so no component wakes before the wheels,
        // settings, hit collider and optional parts exist.
        kart.SetActive(false);
        kart.transform.position = new Vector3(x, .5f, 0);
        // The rigidbody is kinematic, so Unity's physics solver does not move the kart.
        kart.AddComponent<Rigidbody>().isKinematic = true;
        kart.AddComponent<InterpolateData>();
        var settings = kart.AddComponent<KartPhysicsSettings>();
        var physics = kart.AddComponent<KartPhysicsController>();
        for (int i = 0; i < 4; i++) // front right, front left, back right, back left
        {
            // For i = 0..3 this gives x 0.7, -0.7, 0.7, -0.7 and z 0.9, 0.9, -0.9, -0.9, the order
            // in the loop comment. The visuals test indexes wheels by this order.
            physics.wheels.Add(Child<WheelController>(kart.transform, "Wheel", i % 2 == 0 ? .7f : -.7f, i < 2 ? .9f : -.9f));
            physics.wheels[i].length = .6f;
        }
        foreach (var type in new[] { typeof(KartPhysicsHelper), typeof(DriftController), typeof(KartInputController), typeof(KartBoostController), typeof(DamageController), typeof(KartResetController) })
        {
            kart.AddComponent(type);
        }
        // The Player is set before the kart wakes, and the player gets its kart back below,
        // linking the two both ways.
        kart.AddComponent<MultiplayerCar>().Player = player;
        settings.hitCollider = Child<BoxCollider>(kart.transform, "Hit");
        settings.hitCollider.isTrigger = true;
        Child<KartAIController>(kart.transform, "AI");
        // Extra parts are added here, still before activation.
        parts?.Invoke(kart);
        player.Kart = kart;
        kart.SetActive(true);
        // The engine is started only after activation, once the components have woken.
        physics.StartEngine();
        return kart;
    }

    /// <summary>
    /// Holds a key down or releases it; the state carries across frames until it is set again.
    /// </summary>
    static void Key(KeyCode key, bool down) => Input.StandInSetKey(key, down);

    [Fact]
    public void TheKartReachesMaxSpeedHoldsTheGroundSlowsOnGrassJumpsSteersAndIsReset()
    {
        Track();
        // The trigger spans x -60..-40 and z 20..30, right on the lane of the kart spawned at x
        // -50.
        Trigger(-50, 25, new Vector3(20, 10, 10)).AddComponent<GravityTrigger>().gravityMultiplier = 2;
        var kart = Kart(-50);
        var physics = kart.GetComponent<KartPhysicsController>();
        var settings = kart.GetComponent<KartPhysicsSettings>();

        // At z 22 the kart is inside the gravity trigger, after up to 3 seconds of speeding up
        // from rest.
        Assert.True(StandIn.RunUntil(() => kart.transform.position.z > 22, 3));
        Assert.Equal(2, settings.gravityMultiplier);
        Assert.InRange(physics.GetVelocity().magnitude, 35, 37); // settles 1.4 above the limit of 35
        // Even at double gravity the kart body sits 0.1 to 0.4 above the road.
        Assert.InRange(kart.transform.position.y, .1f, .4f);
        // By z 44 the kart has left the trigger and is on the grass patch at z 30..45. Gravity is
        // back to 1, and the 0.5 grass multiplier has pulled speed below 32.
        Assert.True(StandIn.RunUntil(() => kart.transform.position.z > 44, 1));
        Assert.Equal(1, settings.gravityMultiplier);
        Assert.True(physics.GetVelocity().magnitude < 32);

        // The ramp at z 50..70 climbs to 6 and launches the kart; a height above 5 once airborne
        // shows it left near the top.
        Assert.True(StandIn.RunUntil(() => !physics.IsGrounded, 2));
        Assert.True(kart.transform.position.y > 5);
        Assert.True(StandIn.RunUntil(() => physics.IsGrounded, 3));

        // Steering right moves the kart from x -50 toward x -40, where the reset strip begins.
        Key(KeyCode.RightArrow, true);
        Assert.True(StandIn.RunUntil(() => kart.transform.position.x > -45, 2));
        Assert.True(kart.transform.forward.x > .3f);
        Key(KeyCode.RightArrow, false);
        // The asserts expect the reset strip to have put the kart back on the spline at x 0,
        // facing along it.
        Assert.True(StandIn.RunUntil(() => Mathf.Abs(kart.transform.position.x) < .01f, 2));
        Assert.True(kart.transform.forward.z > .99f);
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void OnAMirroredTrackTheLeftKeyOrTouchTurnsRight()
    {
        Track(true);
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        var kart = Kart(0);
        // One second of straight driving before steering.
        StandIn.Run(1);
        Key(KeyCode.LeftArrow, true);
        StandIn.Run(.5f);
        // On the mirrored track the left key turns the kart toward +x, which is to the right.
        Assert.True(kart.transform.forward.x > .5f);

        // A touch on the left half steers at full strength once held; a switch to the right half
        // restarts the soft start.
        Key(KeyCode.LeftArrow, false);
        // A second kart at x 50, with the key already released, so only the touch steers from here
        // on.
        var touched = Kart(50);
        StandIn.Run(1);
        // A touch at x 100 is on the left half, so on the mirrored track it turns this kart toward
        // +x, as the key did.
        Input.StandInSetTouches(new Touch { position = new Vector2(100, 100) });
        StandIn.Run(.5f);
        Assert.True(touched.transform.forward.x > .5f);
        // Moving the touch to x 1800, the right half, restarts the soft start; after one frame the
        // multiplier is back at 0.3, to two decimals.
        Input.StandInSetTouches(new Touch { position = new Vector2(1800, 100) });
        StandIn.Frame();
        Assert.Equal(.3f, touched.GetComponent<KartPhysicsSettings>().steeringMultiplier, 2);
    }

    // A ray down through the ramp meets the road below it first, then the nearer ramp.
    [Fact]
    public void TheGroundRayStopsAtTheHighestOfStackedSurfaces()
    {
        Track();
        var hit = new OptimizedRaycast.RaycastHit();
        // The ray goes straight down at x -50, z 69, from height 10 to -1, crossing both the ramp
        // and the road beneath it.
        Assert.True(Raycast.DoRaycast(new Vector3(-50, 10, 69), new Vector3(-50, -1, 69), ref hit));
        // The ramp rises 6 over z 50..70, so at z 69 its height is 6 × 19 / 20 = 5.7; a hit on the
        // road would give 0.
        Assert.Equal(5.7f, hit.point.y, 2);
    }

    [Fact]
    public void AHardTurnDriftsBuildsSparksAndReleaseBoostsAsPadsAndItemsDo()
    {
        Track();
        // A pad tagged boost spans x -3..3 and z 4..6, straight ahead of the kart at x 0.
        Trigger(0, 5, new Vector3(6, 2, 2)).tag = "boost";
        var kart = Kart(0);
        var physics = kart.GetComponent<KartPhysicsController>();
        var drift = kart.GetComponent<DriftController>();
        var boost = kart.GetComponent<KartBoostController>();
        var boosts = new List<BoostType>();
        var stages = new List<int>();
        // The two lists record boost types and spark stages in the order the events fire.
        boost.OnBoostStart += boosts.Add;
        boost.OnSparkStateChanged += stages.Add;

        // Crossing the pad lifts speed above 40, beyond the normal limit of 35.
        Assert.True(StandIn.RunUntil(() => physics.GetVelocity().magnitude > 40, 2));
        // The drift is only started once the pad boost has ended, so the next boost seen is the
        // drift's.
        Assert.True(StandIn.RunUntil(() => !boost.IsBoosting(), 2));
        Key(KeyCode.RightArrow, true);
        Assert.True(StandIn.RunUntil(drift.IsDrifting, 2));
        Assert.True(StandIn.RunUntil(() => boost.CurrentSparkStage == 1, 2));
        Key(KeyCode.RightArrow, false);
        Assert.True(StandIn.RunUntil(() => !drift.IsDrifting(), 1));
        // Spark states run 0 when the drift starts, 1 as it charges, and -1 on release; the boosts
        // are the pad's, then the drift's medium boost.
        Assert.Equal(new[] { 0, 1, -1 }, stages);
        Assert.Equal(new[] { BoostType.PAD, BoostType.DRIFT_MEDIUM }, boosts);
        Assert.True(StandIn.RunUntil(() => physics.GetVelocity().magnitude > 42, 1));

        // An item boost raises the cap to 35 × 1.35 = 47.25 after 0.1 s, and the cap is back at 35
        // after 1.6 s in all.
        boost.StartItemBoost(BoostType.ITEM, 1, false);
        StandIn.Run(.1f);
        Assert.Equal(35 * 1.35f, physics.GetMaxSpeed(), 2);
        StandIn.Run(1.5f);
        Assert.Equal(35, physics.GetMaxSpeed(), 2);
        Assert.Empty(StandIn.Errors);
    }

    // DriftController counts the wheels on surfaces that cannot start a drift: a hard turn on grass
    // starts none, and a drift carried onto grass is ended without its boost.
    [Fact]
    public void GrassBlocksADriftAndEndsOneWithoutItsBoost()
    {
        Track();
        // Spawned at x 140, in the middle of the grass quad at x 100..200.
        var onGrass = Kart(140);
        // Spawned as bot player 2 at x 70 on the road, 30 short of the grass edge.
        var intoGrass = Kart(70, new Player(2) { IsBot = true });
        var ends = new List<bool>();
        intoGrass.GetComponent<DriftController>().OnDriftEnd += ends.Add;
        // One straight second before the hard right turn is held for 3 seconds.
        StandIn.Run(1);
        Key(KeyCode.RightArrow, true);
        StandIn.Run(3);
        Assert.False(onGrass.GetComponent<DriftController>().IsDrifting());
        // Exactly one drift end is reported, with false, and no boost is running afterwards.
        Assert.Equal(new[] { false }, ends);
        Assert.False(intoGrass.GetComponent<KartBoostController>().IsBoosting());
    }

    // Without a collision tree the wheels cast against colliders: a platform sliding sideways under
    // a parent set off from the origin carries the kart, and its blended visual stays on it.
    [Fact]
    public void AMovingPlatformCarriesTheKartAndBlendsSmoothly()
    {
        // Only the spline is set on SceneReferences here; collisionTree stays unassigned.
        new GameObject("SceneReferences").AddComponent<SceneReferences>().defaultSplineSampler = Spline(new Vector3(0, 0, -20), new Vector3(0, 0, 300));
        new GameObject("Mirroring").AddComponent<TrackMirroringController>();
        var platform = Child<BoxCollider>(new GameObject("Platforms").transform, "Platform");
        // The parent sits at (0, -0.5, 50) and the box is 1 tall, so its top lies at y 0. It spans
        // x -20..20 and z -50..150 under the kart spawned at x 0.
        platform.transform.parent.position = new Vector3(0, -.5f, 50);
        platform.size = new Vector3(40, 1, 200);
        platform.gameObject.AddComponent<InterpolateData>();
        platform.gameObject.AddComponent<RotateController>();
        var surface = platform.gameObject.AddComponent<SurfaceData>();
        (surface.surfaceDef, surface.isDynamic, surface.dynamicRoot) = (ScriptableObject.CreateInstance<SurfaceDef>(), true, platform.transform);
        var visual = Child<MyInterpolateController>(platform.transform, "Visual").transform;
        // Wheel layer masks are set to 1 before the kart wakes, so the wheels only hit the Default
        // layer, where the platform is.
        var kart = Kart(0, null, k => k.GetComponent<KartPhysicsController>().wheels.ForEach(w => w.layerMask = 1));
        StandIn.Run(1);
        // After one second the platform has carried the kart to about x 10, within 9..11.
        Assert.InRange(kart.transform.position.x, 9, 11);
        // The interpolated visual child stays within 0.5 of the moving platform.
        Assert.True(Vector3.Distance(platform.transform.position, visual.position) < .5f);
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void TheCameraFollowsWidensOnBoostBlendsTheResetSpectatesAndRunsAPath()
    {
        Track();
        var rig = new GameObject("CameraRig");
        rig.AddComponent<InterpolateData>();
        rig.AddComponent<CameraPositionsGenerator>();
        var cam = Child<Camera>(rig.transform, "Camera");
        cam.gameObject.AddComponent<MyInterpolateController>();
        var camera = rig.AddComponent<CameraFollowController>();
        camera.speedParticles = Child<ParticleSystem>(rig.transform, "Speed");
        camera.spectatorCameraModes = new List<CameraFollowController.CameraMode> { CameraFollowController.CameraMode.SPECTATE_FOLLOW };
        // One frame lets the rig wake before any target exists.
        StandIn.Frame();
        // Spawned at x -30, inside the x range of the reset strip that starts at z 60, so driving
        // straight brings the kart onto it.
        var kart = Kart(-30, null, k => Child<MyInterpolateController>(k.transform, "Visual"));
        camera.SetTarget(kart);
        camera.SetFollow(true);
        // A positive z and a negative y mean the rig sits behind and above the kart.
        Func<Vector3> toKart = () => kart.transform.position - rig.transform.position;

        StandIn.Run(1);
        Assert.InRange(toKart().z, 3, 7);
        Assert.InRange(toKart().y, -5, -2);
        kart.GetComponent<KartBoostController>().StartItemBoost(BoostType.ITEM, 1, false);
        StandIn.Run(.5f);
        // The item boost widens the field of view past 62.
        Assert.True(cam.fieldOfView > 62);

        // On the reset strip the camera blends behind the reset point for a second, then the kart is put there.
        Assert.True(StandIn.RunUntil(() => camera.isReseting, 1));
        // The start of the blend, which is checked below to last about one second.
        var start = Time.time;
        // The kart's physics stays switched off while the camera blends.
        Assert.False(kart.GetComponent<KartPhysicsController>().enabled);
        Assert.True(StandIn.RunUntil(() => !camera.isReseting, 2));
        Assert.Equal(1, Time.time - start, 1);
        // The kart is placed on the spline at x 0 and height 1, keeping its z.
        Assert.True(Vector3.Distance(new Vector3(0, 1, kart.transform.position.z), kart.transform.position) < .01f);
        Assert.InRange(toKart().z, 3, 7);
        // The boost is over by now, and the field of view is back under 56.
        Assert.True(cam.fieldOfView < 56);

        // Spectating, it circles the kart farther out, looking straight at it, still after the 8 second
        // switch with one mode listed; the track view turns to a kart it is switched to.
        UnityEngine.Random.InitState(3);
        // The random seed is fixed just before switching to spectate, so any random choice is
        // repeatable.
        camera.SetSpectate();
        StandIn.Run(.3f);
        Assert.InRange(toKart().magnitude, 7, 10);
        // The rig looks at a point 1.3 above the kart, within 3 degrees.
        Assert.InRange(Vector3.Angle(rig.transform.forward, toKart() + Vector3.up * 1.3f), 0, 3);
        kart.GetComponent<KartPhysicsController>().enabled = false; // parked before the road ends
        // Eight seconds lets the mode switch happen; with one mode listed, the distance stays
        // within 7..10.
        StandIn.Run(8);
        Assert.InRange(toKart().magnitude, 7, 10);
        // The only listed mode becomes SPECTATE_TRACK before the next SetSpectate.
        camera.spectatorCameraModes[0] = CameraFollowController.CameraMode.SPECTATE_TRACK;
        camera.SetSpectate();
        StandIn.Run(.1f);
        // A bot kart at x 60, spawned after the switch and then made the target.
        var other = Kart(60, new Player(2) { IsBot = true }, k => Child<MyInterpolateController>(k.transform, "Visual"));
        camera.SetTarget(other);
        StandIn.Run(.5f);
        Assert.InRange(Vector3.Angle(rig.transform.forward, other.transform.position - rig.transform.position), 0, 3);

        var path = new GameObject("Run").AddComponent<CameraPathHelper>();
        // The rig moves along x 0 at height 10 from z 0 to 100, while looking at points from z 50
        // to 150.
        path.moveSpline = Spline(new Vector3(0, 10, 0), new Vector3(0, 10, 100));
        path.lookSpline = Spline(new Vector3(0, 0, 50), new Vector3(0, 0, 150));
        camera.SetPath(path, 1, true);
        StandIn.Run(1.2f);
        // After 1.2 s the rig ends within 0.1 of the move spline's last point.
        Assert.True(Vector3.Distance(new Vector3(0, 10, 100), rig.transform.position) < .1f);
        Assert.Empty(StandIn.Errors);
    }

    [Fact]
    public void KartVisualsFollowTheDrivingDriftBoostSpinAndTint()
    {
        Track();
        new GameObject("Race").AddComponent<RaceController>().enabled = false;
        var shader = Shader.Find("Standard");
        var tireMaterials = new GameObject("TireMaterials").AddComponent<TireMaterialController>();
        tireMaterials.slowTireMaterial = new Material(shader);
        tireMaterials.fastTireMaterial = new Material(shader);
        var particles = new GameObject("Particles").AddComponent<ParticleManager>();
        particles.smokeParticles = Child<ParticleSystem>(particles.transform, "Smoke");
        particles.grassParticles = Child<ParticleSystem>(particles.transform, "Grass");
        // The skid trail prefab that every wheel's effects receive.
        var trail = StandIn.Prefab("SkidTrail");
        trail.AddComponent<TrailRenderer>();
        var tires = new TireVisualController[4];
        KartDef model = null;
        KartEffectsController effects = null;
        SpriteRenderer shadow = null;
        var kart = Kart(-50, null, k =>
        {
            // The model hangs under a Visual child that interpolates the kart, and carries the
            // KartDef.
            model = Child<KartDef>(Child<MyInterpolateController>(k.transform, "Visual").transform, "Model");
            model.gameObject.AddComponent<InterpolateData>();
            model.visualRoot = Child<Transform>(model.transform, "VisualRoot");
            model.kartModel = Child<MeshRenderer>(model.visualRoot, "Body");
            model.kartModel.sharedMaterial = new Material(shader);
            var driver = Child<KartCharacterController>(model.visualRoot, "Driver");
            driver.characterRoot = Child<Transform>(driver.transform, "Root");
            // The driver's skin uses the same material object as the kart body.
            Child<SkinnedMeshRenderer>(driver.characterRoot, "Skin").sharedMaterial = model.kartModel.sharedMaterial;
            shadow = Child<SpriteRenderer>(k.transform, "Shadow");
            shadow.gameObject.AddComponent<SimpleKartShadowController>().sprite = shadow;
            for (int i = 0; i < 4; i++)
            {
                var wheel = k.GetComponent<KartPhysicsController>().wheels[i];
                wheel.gameObject.AddComponent<FakeSuspensionController>();
                tires[i] = wheel.gameObject.AddComponent<TireVisualController>();
                tires[i].wheel = wheel;
                // Radius and maximum distance are both 0.3; the tire centre is later expected 0.3
                // to 0.4 up, about one radius above the grass at 0.05.
                tires[i].tireRadius = tires[i].maxDistance = .3f;
                tires[i].tireModel = Child<MeshRenderer>(wheel.transform, "Tire").transform;
                wheel.gameObject.AddComponent<WheelEffects2>().SkidTrailPrefab = trail;
            }
            var visual = k.AddComponent<KartVisualController>();
            // Listed front left, front right, back left, back right. Wheels are ordered front
            // right, front left, back right, back left, so the indexes are 1, 0, 3, 2.
            visual.tireVisuals = new List<TireVisualController> { tires[1], tires[0], tires[3], tires[2] };
            visual.landingCurve = AnimationCurve.Linear(0, 0, 1, 1);
            effects = k.AddComponent<KartEffectsController>();
            // Indexes 3 and 2 are the back left and back right wheels.
            effects.rearLeft = tires[3];
            effects.rearRight = tires[2];
            effects.driftParticlesLeft = effects.driftParticlesRight = Child<ParticleSystem>(k.transform, "Sparks");
            // Each call adds one SparkDef with a lifetime of 1 plus an inactive flame child, so
            // the three flames line up with three spark definitions in order.
            GameObject Flame()
            {
                effects.sparkDefs.Add(new KartEffectsController.SparkDef { lifeTime = 1 });
                var flame = Child<Transform>(k.transform, "Flame").gameObject;
                flame.SetActive(false);
                return flame;
            }
            effects.blueBoost = Flame();
            effects.yellowBoost = Flame();
            effects.violetBoost = Flame();
            k.AddComponent<KartMaterialController>();
            k.AddComponent<KartVisibilityController>();
        });
        var physics = kart.GetComponent<KartPhysicsController>();
        var tire = tires[0].tireModel;
        var root = model.visualRoot;

        // Fast tires spinning at speed, held on the ground by the suspension; grass spray.
        Assert.True(StandIn.RunUntil(() => kart.transform.position.z > 40, 2));
        // At z 40 the kart is on the grass patch at z 30..45 and its tires use the fast material.
        Assert.Same(tireMaterials.fastTireMaterial, tire.GetComponent<MeshRenderer>().sharedMaterial);
        var spin = tire.localEulerAngles;
        // The tire's rotation changes within 0.05 s, showing that it spins.
        StandIn.Run(.05f);
        Assert.NotEqual(spin, tire.localEulerAngles);
        Assert.InRange(tire.position.y, .3f, .4f); // its radius above the grass at 0.05
        Assert.True(particles.grassParticles.particleCount > 0);
        // The shadow fades in the air.
        Assert.True(StandIn.RunUntil(() => !physics.IsGrounded, 2));
        StandIn.Run(.3f);
        // After 0.3 s in the air, the shadow's alpha is below 0.5.
        Assert.True(shadow.color.a < .5f);
        Assert.True(StandIn.RunUntil(() => physics.IsGrounded, 3));

        // A drift leans the body, smokes, lays skid trails and sparks; its boost lights a flame.
        Key(KeyCode.LeftArrow, true);
        Assert.True(StandIn.RunUntil(kart.GetComponent<DriftController>().IsDrifting, 2));
        StandIn.Run(.6f);
        // A left drift on an unmirrored track yaws the visual root between -30 and -5 degrees.
        Assert.InRange(Mathf.DeltaAngle(0, root.localEulerAngles.y), -30, -5);
        Assert.True(particles.smokeParticles.particleCount > 0);
        Assert.True(effects.rearLeft.GetComponent<WheelEffects2>().skidding);
        Assert.True(effects.driftParticlesLeft.particleCount > 0);
        Key(KeyCode.LeftArrow, false);
        // Releasing the drift fires its boost, which shows the blue flame within a second.
        Assert.True(StandIn.RunUntil(() => effects.blueBoost.activeSelf, 1));

        // The spin animation turns the visual root more than 60 degrees within 0.1 s.
        kart.GetComponent<KartVisualController>().SpinAnimation();
        StandIn.Run(.1f);
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(0, root.localEulerAngles.y)) > 60);

        // The overcharge item's tint is on copies of the materials; the originals come back.
        var original = model.kartModel.sharedMaterial;
        kart.GetComponent<KartMaterialController>().ChangeColor(Color.red);
        // The red tint shows on the renderer's current material.
        Assert.Equal(Color.red, model.kartModel.sharedMaterial.GetColor("_Color"));
        // The original material keeps its own colour, so the tint went onto a copy.
        Assert.NotEqual(Color.red, original.GetColor("_Color"));
        kart.GetComponent<KartMaterialController>().ResetMaterials();
        // ResetMaterials puts back the very same material object.
        Assert.Same(original, model.kartModel.sharedMaterial);
        Assert.Empty(StandIn.Errors);
    }
}
