/*
 * Turns a kart's physics state into its visible motion: front-wheel steering, tire spin and
 * suspension height, a smoothed body rotation with drift lean, spin and flip hit animations, and a
 * squash on landing. Init must run first. After that, ManualFixedUpdate sets a from/to pair of
 * targets each physics step, and ManualLateUpdate blends between them by how far the frame is into
 * that step. Both are meant to be called every step and every frame by an outside loop. The local
 * player's kart (Player.IsMe) gets drift lean, the flip hop and the landing squash; other karts
 * get only the smoothed body rotation plus the hit animation rotation.
 */
using System.Collections.Generic;
using UnityEngine;

public class KartVisualController : MonoBehaviour
{
    private KartDef kartDef;
    [HideInInspector]
    public Transform visualRoot;
    public List<TireVisualController> tireVisuals = new List<TireVisualController>();
    public float maxSteeringAngle = 45.0f;

    private KartPhysicsController kartPhysics;
    private KartPhysicsSettings physicsSettings;
    private KartBoostController boostController;
    private DriftController driftController;
    private MultiplayerCar multiplayerCar;
    private KartVisibilityController kartVisibility;
    private KartAIController kartAI;

    /// <summary>
    /// Init fills this in front-left, front-right, back-left, back-right order from tireVisuals 0
    /// to 3, and GetGroundNormal and GetGroundForward read it by those indices.
    /// </summary>
    private List<FakeSuspensionController> fakeSuspensionControllers = new List<FakeSuspensionController>();
    private float fakeSuspensionLength = 0.2f;

    private bool init = false;

    public void Init()
    {
        // The flag makes repeat calls no-ops, so the event subscriptions below are added once and
        // match the single removal in OnDestroy.
        if (!init)
        {
            init = true;
            kartDef = GetComponentInChildren<KartDef>();
            visualRoot = kartDef.visualRoot;
            kartPhysics = GetComponent<KartPhysicsController>();
            kartPhysics.OnGroundStateChanged += OnGroundStateChanged;
            physicsSettings = GetComponent<KartPhysicsSettings>();
            driftController = GetComponent<DriftController>();
            boostController = GetComponent<KartBoostController>();
            multiplayerCar = GetComponent<MultiplayerCar>();
            kartVisibility = GetComponentInChildren<KartVisibilityController>();
            kartAI = GetComponentInChildren<KartAIController>();

            driftController.OnDriftStart += OnDriftStart;

            rotation = visualRoot.localRotation;
            // Seeds rotationTo from the current pose, so the first fixed step's rotationFrom
            // copies where the model already is.
            rotationTo = visualRoot.rotation;
            oldPosition = visualRoot.localPosition;
            oldRotation = visualRoot.rotation;

            // Needs at least four tire visuals whose wheels carry a FakeSuspensionController;
            // entries 0 and 1 are also the ones UpdateTires steers.
            FakeSuspensionController fakeSuspensionFL = tireVisuals[0].wheel.GetComponent<FakeSuspensionController>();
            FakeSuspensionController fakeSuspensionFR = tireVisuals[1].wheel.GetComponent<FakeSuspensionController>();
            FakeSuspensionController fakeSuspensionBL = tireVisuals[2].wheel.GetComponent<FakeSuspensionController>();
            FakeSuspensionController fakeSuspensionBR = tireVisuals[3].wheel.GetComponent<FakeSuspensionController>();

            fakeSuspensionControllers.Clear();
            fakeSuspensionControllers.Add(fakeSuspensionFL);
            fakeSuspensionControllers.Add(fakeSuspensionFR);
            fakeSuspensionControllers.Add(fakeSuspensionBL);
            fakeSuspensionControllers.Add(fakeSuspensionBR);

            foreach (var tireVisual in tireVisuals)
            {
                tireVisual.Init();
            }
        }
    }

    public void OnDestroy()
    {
        if (kartPhysics != null)
        {
            kartPhysics.OnGroundStateChanged -= OnGroundStateChanged;
        }

        if (driftController != null)
        {
            driftController.OnDriftStart -= OnDriftStart;
        }
    }

    public void ManualFixedUpdate()
    {
        RaceController raceController = MonoSingleton<RaceController>.Instance;
        bool isRaceState = raceController.raceState == RaceState.RACE;

        // Tire heights are only recomputed within 50 units while racing; outside the race state
        // every kart's tires update regardless of distance.
        float distance = kartVisibility.GetDistance();
        float fixedDeltaTime = Time.fixedDeltaTime;
        if (distance < 50 || !isRaceState)
        {
            for (int i = 0; i < tireVisuals.Count; i++)
            {
                tireVisuals[i].ManualFixedUpdate(fixedDeltaTime);
            }
        }

        for (int i = 0; i < fakeSuspensionControllers.Count; i++)
        {
            fakeSuspensionControllers[i].ManualFixedUpdate(fixedDeltaTime);
        }

        if (multiplayerCar.Player.IsMe)
        {
            // The kart model is pinned to its parent's origin each step, so all visual motion
            // comes through visualRoot.
            kartDef.transform.localPosition = Vector3.zero;
            kartDef.transform.localRotation = Quaternion.identity;

            rotationFrom = rotation;

            // A factor of 35 per second reaches 1 at about a 35 Hz physics rate, so at common step
            // rates smoothedBodyRotation snaps almost fully to the body rotation every step.
            smoothedBodyRotation = Quaternion.Slerp(smoothedBodyRotation, transform.rotation, fixedDeltaTime * 35f);

            bodyRotation = smoothedBodyRotation;

            // Expresses the smoothed body rotation in visualRoot's parent space, so its Euler
            // angles can be edited and used as a local rotation.
            Quaternion worldVisualSpace = Quaternion.Inverse(visualRoot.parent.rotation) * bodyRotation;
            Vector3 euler = worldVisualSpace.eulerAngles;

            // OnDriftStart sets minDriftAngle to 7 and it decays toward 0 here, giving a fresh
            // drift a minimum lean that fades out.
            minDriftAngle = Mathf.Lerp(minDriftAngle, 0, Time.deltaTime * 1.0f);
            if (driftController.IsDrifting())
            {
                // The lean opposes sideways speed and is capped at 30 degrees. For example,
                // sideways speed 0.5 with minDriftAngle 7 gives a target of -(0.5*30+7) = -22
                // degrees, approached at 5 per second of fixed step.
                float leanSign = -Mathf.Sign(kartPhysics.GetSidewaysSpeed());
                yRot = Mathf.Lerp(yRot, leanSign * Mathf.Clamp(Mathf.Abs(kartPhysics.GetSidewaysSpeed()) * 30f + minDriftAngle, 0, 30), fixedDeltaTime * 5.0f);
            }
            else if (kartPhysics.IsGrounded)
            {
                // On the ground and not drifting, the lean returns to zero at 6 per second; in the
                // air it fades at only 0.15, so a jump mostly holds the lean from takeoff.
                yRot = Mathf.Lerp(yRot, 0, fixedDeltaTime * 6.0f);
            }
            else
            {
                yRot = Mathf.Lerp(yRot, 0, fixedDeltaTime * 0.15f);
            }

            // The body's own yaw relative to the parent is dropped and replaced by the lean, while
            // pitch and roll keep following the smoothed body.
            euler.y = yRot;

            // The previous target becomes the new start and visualRoot is snapped to it, so the
            // late-update blend always runs from the last target to the new one. animateRotation
            // here is the value from the previous UpdateAnimation call, so it is one step behind.
            rotationFrom = rotationTo;
            visualRoot.localRotation = rotationTo;
            rotationTo = Quaternion.Euler(euler) * animateRotation;

            Quaternion groundSpace = Quaternion.Inverse(visualRoot.rotation) * Quaternion.LookRotation(GetGroundForward(), GetGroundNormal());
            euler = groundSpace.eulerAngles;
            euler.y = 0;

            positionFrom = positionTo;

            // During a flip animateOffset lifts the model; otherwise it is zero, keeping
            // visualRoot at its parent's origin.
            positionTo = animateOffset;
        }
        else
        {
            // Other karts keep the full smoothed body rotation, yaw included, with no drift lean
            // or position offset.
            rotationFrom = rotationTo;
            smoothedBodyRotation = Quaternion.Slerp(smoothedBodyRotation, transform.rotation, fixedDeltaTime * 35f);

            bodyRotation = smoothedBodyRotation;

            Quaternion worldVisualSpace = Quaternion.Inverse(visualRoot.parent.rotation) * bodyRotation;
            Vector3 euler = worldVisualSpace.eulerAngles;

            rotationTo = Quaternion.Euler(euler) * animateRotation;
        }

        // Tires and animation update after the targets are set, so changes they make appear in the
        // next step's targets.
        UpdateTires();

        UpdateAnimation();
    }

    Quaternion bodyRotation = Quaternion.identity;
    Quaternion smoothedBodyRotation = Quaternion.identity;

    /// <summary>
    /// Seconds that either the spin or the flip lasts.
    /// </summary>
    float animationLength = 0.6f;
    Quaternion animateRotation = Quaternion.identity;
    Vector3 animateOffset = Vector3.zero;
    public void SpinAnimation()
    {
        // Off-screen karts ignore the request; a visible kart restarts the timer even if an
        // animation is already running.
        if (!kartVisibility.IsVisible())
        {
            return;
        }

        animate = true;
        animationTimer = 0;
        animationType = AnimationType.SPIN;
    }

    public void FlipAnimation()
    {
        if (!kartVisibility.IsVisible())
        {
            return;
        }

        animate = true;
        animationTimer = 0;
        animationType = AnimationType.FLIP;
    }

    private void UpdateAnimation()
    {
        if (animate)
        {
            animationTimer += Time.fixedDeltaTime;

            // t runs from 0 to about 1 over animationLength and can pass 1 slightly on the last
            // step before the reset below.
            float t = animationTimer / animationLength;

            if (animationType == AnimationType.SPIN)
            {
                // Eases out from a full turn back to none; at t = 0.5, sin(pi/4) ≈ 0.707, so rotT
                // ≈ 0.29, about 105 degrees.
                float rotT = 1 - Mathf.Sin(t * Mathf.PI * 0.5f);

                animateRotation = Quaternion.AngleAxis(rotT * 360f, Vector3.up);
            }
            else if (animationType == AnimationType.FLIP)
            {
                // The yaw swings out to 40 degrees at mid-flip and back, while rollT climbs from 0
                // to 1 for one full negative turn about the local x axis.
                float yawT = Mathf.Sin(t * Mathf.PI);
                float rollT = (t + Mathf.Sin(t * Mathf.PI * 0.5f)) / 2;

                animateRotation = Quaternion.AngleAxis(yawT * 40f, Vector3.up) * Quaternion.AngleAxis(-rollT * 360f, Vector3.right);

                float offsetT = Mathf.Sin(t * Mathf.PI);
                // The hop peaks at 2.7 units at t = 0.5 and returns to zero at the end.
                animateOffset = new Vector3(0, offsetT * 2.7f, 0);
            }

            // Reset to identity and zero so the next fixed step's targets carry no leftover
            // animation.
            if (animationTimer >= animationLength)
            {
                animate = false;
                animateOffset = Vector3.zero;
                animateRotation = Quaternion.identity;
            }
        }
    }

    private enum AnimationType
    {
        SPIN,
        FLIP
    }

    private bool animate = false;
    private float animationTimer = 0;
    private AnimationType animationType;

    private float yPos = 0;

    public void OnDriftStart()
    {
        minDriftAngle = 7;
    }

    private float yRot = 0;
    private float minDriftAngle = 0;

    private void UpdateTires()
    {
        // Horizontal dot of the kart's right vector with its velocity direction; its sign tells
        // which side the kart is sliding toward.
        float sidewaysDot = kartPhysics.transformRight.x * kartPhysics.velocityNormalized.x + kartPhysics.transformRight.z * kartPhysics.velocityNormalized.z;
        // While drifting, the angle between the model's heading and its travel direction, signed
        // by the slide side, is subtracted from steering, so the front wheels counter-steer toward
        // where the kart is moving.
        float addedAngle = driftController.IsDrifting() ? (Vector3.Angle(visualRoot.forward, kartPhysics.velocityNormalized) * (sidewaysDot > 0 ? -1 : 1)) : 0.0f;
        // AI karts show their FakeSteering instead of player input. The result is held to 1.5
        // times maxSteeringAngle; for example, input 1 at 45 degrees with addedAngle -30 gives 75,
        // which is clamped to 67.5.
        float steering = Mathf.Clamp((kartAI.IsAIActive()? kartAI.FakeSteering : physicsSettings.steerInput) * maxSteeringAngle - addedAngle, -maxSteeringAngle * 1.5f, maxSteeringAngle * 1.5f);

        tireVisuals[0].SetSteering(steering);
        tireVisuals[1].SetSteering(steering);

        // Degrees added per step from forward speed; for example, 10 units per second at a 0.02 s
        // step spins each tire 24 degrees.
        float spinAngle = Vector3.Dot(kartPhysics.GetVelocity(), kartPhysics.transformForward) * Time.fixedDeltaTime * 120;
        for (int i = 0; i < tireVisuals.Count; i++)
        {
            tireVisuals[i].UpdateRotation(spinAngle);
        }
    }

    public Vector3 GetTirePosition()
    {
        Vector3 total = Vector3.zero;
        for (int i = 0; i < tireVisuals.Count; i++)
        {
            total += tireVisuals[i].tireModel.position;
        }

        // Divides the sum by four, the tire count Init expects.
        return total / 4;
    }

    public void ManualLateUpdate()
    {
        RaceController raceController = MonoSingleton<RaceController>.Instance;
        bool isRaceState = raceController.raceState == RaceState.RACE;

        if (kartVisibility.GetDistance() < 50 || !isRaceState)
        {
            for (int i = 0; i < tireVisuals.Count; i++)
            {
                tireVisuals[i].ManualLateUpdate();
            }
        }

        if (multiplayerCar.Player.IsMe)
        {
            // Fraction of the current physics step already elapsed; for example, Time.time 0.105
            // with fixedTime 0.1 and a 0.02 step gives 0.25. Slerp clamps it to 0..1.
            float t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
            visualRoot.localRotation = Quaternion.Slerp(rotationFrom, rotationTo, t);
            visualRoot.localPosition = Vector3.Slerp(positionFrom, positionTo, t);

            engineTimer += Time.deltaTime * engineSpeed;

            if (animateLanding)
            {
                landingTimer += Time.deltaTime;

                // landingCurve must be assigned. Its value drives one full sine cycle, so the kart
                // first widens by up to 13% and flattens by up to 3%, then does the reverse, and
                // scale returns to one after 0.32 s.
                float timeT = landingTimer / landingTime;
                float lerpT = landingCurve.Evaluate(timeT);
                float sin = Mathf.Sin(lerpT * Mathf.PI * 2);

                Vector3 squashAmount = new Vector3(0.13f, 0.03f, 1.0f);
                visualRoot.localScale = new Vector3(1 + squashAmount.x * sin, 1 - squashAmount.y * sin, 1);

                if (landingTimer >= landingTime)
                {
                    animateLanding = false;
                    visualRoot.localScale = Vector3.one;
                }
            }
        }
        else
        {
            // Other karts only blend rotation; their visualRoot position and scale are left as
            // they are.
            float t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
            visualRoot.localRotation = Quaternion.Slerp(rotationFrom, rotationTo, t);
        }
    }

    public float engineSpeed = 30;
    public float engineHeight = 0.05f;

    private float engineTimer = 0;

    private bool animateLanding = false;
    private float landingTimer = 0;
    private float landingTime = 0.32f;
    public AnimationCurve landingCurve;

    public void OnGroundStateChanged(bool grounded)
    {
        // Only landings start the squash, and a new landing restarts it; leaving the ground does
        // nothing here.
        if (grounded)
        {
            animateLanding = true;
            landingTimer = 0;
        }
    }

    Quaternion rotation;
    Quaternion rotationFrom;
    Quaternion rotationTo;
    Vector3 oldPosition;
    Quaternion oldRotation;

    Vector3 positionFrom = Vector3.zero;
    Vector3 positionTo = Vector3.zero;

    float test = 0;

    public Vector3 GetGroundNormal()
    {
        FakeSuspensionController fl = fakeSuspensionControllers[0];
        FakeSuspensionController fr = fakeSuspensionControllers[1];
        FakeSuspensionController bl = fakeSuspensionControllers[2];
        FakeSuspensionController br = fakeSuspensionControllers[3];

        // Side edges run back to front and are averaged into a forward direction; the front and
        // back edges run right to left, so their average is negated to point right.
        Vector3 rightEdge = fr.GetPosition() - br.GetPosition();
        Vector3 leftEdge = fl.GetPosition() - bl.GetPosition();

        Vector3 frontEdge = fl.GetPosition() - fr.GetPosition();
        Vector3 backEdge = bl.GetPosition() - br.GetPosition();

        Vector3 meanForward = (rightEdge + leftEdge).normalized;
        Vector3 meanRight = (frontEdge + backEdge).normalized * -1;

        // Cross(forward, right) gives the upward normal of the plane through the four suspension
        // points; for example, forward (0,0,1) and right (1,0,0) give (0,1,0). It is not
        // normalized when the two averages are not perpendicular.
        return Vector3.Cross(meanForward, meanRight);
    }

    public Vector3 GetGroundForward()
    {
        FakeSuspensionController fl = fakeSuspensionControllers[0];
        FakeSuspensionController fr = fakeSuspensionControllers[1];
        FakeSuspensionController bl = fakeSuspensionControllers[2];
        FakeSuspensionController br = fakeSuspensionControllers[3];

        Vector3 rightEdge = fr.GetPosition() - br.GetPosition();
        Vector3 leftEdge = fl.GetPosition() - bl.GetPosition();
        Vector3 frontEdge = fl.GetPosition() - fr.GetPosition();
        Vector3 backEdge = bl.GetPosition() - br.GetPosition();

        // The same averaged back-to-front direction GetGroundNormal uses; ManualFixedUpdate pairs
        // the two in a LookRotation.
        Vector3 meanForward = (rightEdge + leftEdge).normalized;
        Vector3 meanRight = (frontEdge + backEdge).normalized * -1;

        Vector3 up = Vector3.Cross(meanRight, meanForward);

        return meanForward;
    }
}
