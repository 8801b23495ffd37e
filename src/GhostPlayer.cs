/*
 * Replays a recorded GhostData run on a kart. AssignGhost places the kart on the first sample.
 * RaceController's start event records the start time and turns playback on. Each FixedUpdate then
 * takes the two samples around the elapsed time and sets position, rotation, steering and a
 * velocity derived from sample differences. It also drives drift and boost effects from the
 * recorded flags. When samples run out, ghost mode loads the menu; otherwise the kart's physics,
 * input and drift components are re-enabled and it becomes an AI bot. After SetMaterials,
 * LateUpdate fades the ghost's materials by its distance from the player kart.
 */
using Colyseus.Schema;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GhostPlayer : MonoBehaviour
{
    bool fade = false;
    float alpha = 1f;
    Vector3 oldFixedPosition = Vector3.zero;
    Transform playerKart;
    InterpolateData interpolateData;
    Rigidbody rb;
    KartPhysicsSettings physicsSettings;
    KartPhysicsController physicsController;
    DriftController driftController;
    KartBoostController boostController;

    GhostData ghostData;
    float raceStartTime;
    bool playback;

    float timeStep;
    /// <summary>
    /// Consecutive recorded samples are frameInterval steps of timeStep apart.
    /// </summary>
    int frameInterval;

    List<Material> materials;
    Color ghostColor;

    bool itemBoostOn;
    bool padBoostOn;
    bool landBoostOn;

    void Start()
    {
    }

    public void enableFade(bool enable)
    {
        fade = enable;
    }


    public void SetMaterials(List<Material> ghostMaterials, Color color)
    {
        playerKart = MonoSingleton<GameHelper>.Instance.GetPlayer().Kart.transform;

        materials = ghostMaterials;
        ghostColor = color;

        alpha = color.a;
        // The colour's alpha becomes the maximum opacity for the distance fade.
        fade = true;
    }

    public void AssignGhost(GhostData ghost)
    {
        if (ghost == null)
        {
            return;
        }
        ghostData = ghost;
        timeStep = ghostData.timestep;
        frameInterval = ghostData.frameInterval;

        // Both interpolation ends are seeded with the first sample, so the kart does not slide in
        // from an earlier position.
        Vector3 position = ghostData.data[0].position;
        Quaternion rotation = ghostData.data[0].rotation;

        transform.position = position;
        transform.rotation = rotation;

        InterpolateData interpolate = GetComponent<InterpolateData>();
        interpolate.interpolatePositionFrom = position;
        interpolate.interpolatePositionTo = position;
        interpolate.interpolateRotationFrom = rotation;
        interpolate.interpolateRotationTo = rotation;
    }

    void OnEnable()
    {
        // Subscribed while enabled and removed again in OnDisable.
        RaceController.OnRaceStart += StartRace;
        RaceController.OnRaceEnd += EndRace;
        rb = GetComponent<Rigidbody>();

        interpolateData = GetComponent<InterpolateData>();
        physicsSettings = GetComponent<KartPhysicsSettings>();
        physicsController = GetComponent<KartPhysicsController>();
        driftController = GetComponent<DriftController>();
        boostController = GetComponent<KartBoostController>();
    }

    void OnDisable()
    {
        RaceController.OnRaceStart -= StartRace;
        RaceController.OnRaceEnd -= EndRace;
    }

    void FixedUpdate()
    {
        if (!playback)
        {
            return;
        }
        // Sample index as a fraction. With timeStep 0.02 and frameInterval 5, each sample covers
        // 0.1 s, so 1.25 s gives frame 12.5, blending samples 12 and 13 halfway.
        float frame = (Time.time - raceStartTime) / (timeStep * (float)frameInterval);
        int frameFirst = (int)frame;
        int frameSecond = frameFirst + 1;
        int frameThird = frameSecond + 1;

        float framePercentage = frame - (float)frameFirst;

        // Both surrounding samples are needed; once the second passes the end of the data,
        // playback stops.
        if (frameFirst >= ghostData.data.Count || frameSecond >= ghostData.data.Count)
        {
            Debug.LogError("Ran out of ghost data!");
            playback = false;

            if (GameManager.gameType == GameType.GHOST)
            {
                MonoSingleton<LevelManager>.Instance.LoadMenu(null);
            }
            else
            {
                // Hands the kart back to normal control so it keeps racing as a bot after the
                // recording ends.
                KartAIController aiController = GetComponentInChildren<KartAIController>();

                GetComponent<KartPhysicsController>().enabled = true;
                GetComponent<KartInputController>().enabled = true;
                GetComponent<DriftController>().enabled = true;
                GetComponentInChildren<MyInterpolateController>().enabled = true;

                GetComponent<KartPhysicsHelper>().ignoreCollision = false;
                GetComponent<MultiplayerCar>().Player.IsBot = true;
                aiController.ActivateAI(true);
            }

            return;
        }

        GhostDataSample sampleOne = ghostData.data[frameFirst];
        GhostDataSample sampleTwo = ghostData.data[frameSecond];
        GhostDataSample sampleThree = null;

        if(frameThird < ghostData.data.Count)
        {
            sampleThree = ghostData.data[frameThird];
        }

        // Stores the position before and after this step in InterpolateData.
        interpolateData.interpolatePositionFrom = transform.position;
        transform.position = Vector3.Lerp(sampleOne.position, sampleTwo.position, framePercentage);
        transform.rotation = Quaternion.Slerp(sampleOne.rotation, sampleTwo.rotation, framePercentage);
        float steerInput = Mathf.Lerp(sampleOne.input, sampleTwo.input, framePercentage);

        float oneOverTimeStep = 1f / (timeStep * (float)frameInterval);

        // Velocity is the distance between consecutive samples divided by their spacing. It is
        // blended with the next pair's velocity so speed changes smoothly, and the last pair
        // reuses its own value.
        Vector3 velocityOne = (sampleTwo.position - sampleOne.position) * oneOverTimeStep;
        Vector3 velocityTwo = velocityOne;

        if (sampleThree != null)
        {
            velocityTwo = (sampleThree.position - sampleTwo.position) * oneOverTimeStep;
        }

        Vector3 finalVelocity = Vector3.Lerp(velocityOne, velocityTwo, framePercentage);

        physicsSettings.steerInput = steerInput;
        physicsController.SetVelocity(finalVelocity);
        physicsController.UpdateValues();
        physicsController.UpdateVelocity();
        driftController.HandleGhostDrift(sampleTwo.isDrifting);

        interpolateData.interpolatePositionTo = transform.position;
        // Rigidbody motion is cleared because the transform is set directly each step.
        rb.velocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;

        // Boost flags are compared with the local copies so each start and end call runs once per
        // change.
        if(sampleTwo.isItemBoostOn && !itemBoostOn)
        {
            boostController.StartGhostBoost(BoostType.ITEM);
            itemBoostOn = true;
        }
        else if(!sampleTwo.isItemBoostOn && itemBoostOn)
        {
            boostController.EndGhostBoost(BoostType.ITEM);
            itemBoostOn = false;
        }

        if (sampleTwo.isPadBoostOn && !padBoostOn)
        {
            boostController.StartGhostBoost(BoostType.PAD);
            padBoostOn = true;
        }
        else if (!sampleTwo.isPadBoostOn && padBoostOn)
        {
            boostController.EndGhostBoost(BoostType.PAD);
            padBoostOn = false;
        }

        if (sampleTwo.isLandingBoostOn && !landBoostOn)
        {
            boostController.StartGhostBoost(BoostType.LAND);
            landBoostOn = true;
        }
        else if (!sampleTwo.isLandingBoostOn && landBoostOn)
        {
            boostController.EndGhostBoost(BoostType.LAND);
            landBoostOn = false;
        }
    }


    void LateUpdate()
    {
        if (fade)
        {
            // Opacity rises by 0.02 per unit of distance, clamped between 0.15 and alpha; at 20
            // units it is 0.4 when alpha is higher.
            float opacity = Mathf.Clamp(Vector3.Distance(playerKart.position, transform.position) * 0.02f, 0.15f, alpha);
            ghostColor.a = opacity;
            for (int i = 0; i < materials.Count; i++)
            {
                materials[i].SetColor("_Color", ghostColor);
            }
        }
    }


    /// <summary>
    /// Draws the path and a marker at each sample, once ghost data is assigned.
    /// </summary>
    public void OnDrawGizmos()
    {
        if (ghostData == null)
        {
            return;
        }
        for (int i = 0; i < ghostData.data.Count; i++)
        {
            int next = i + 1;

            if (next < ghostData.data.Count)
            {
                Debug.DrawLine(ghostData.data[i].position, ghostData.data[next].position, Color.red, 0.1f, false);
                Debug.DrawLine(ghostData.data[i].position, ghostData.data[i].position + Vector3.up, Color.red, 0.1f, false);
            }
        }
    }

    void StartRace()
    {
        GetComponentInChildren<MyInterpolateController>().enabled = true;
        raceStartTime = Time.time;
        // Playback only starts if ghost data was assigned before the race began.
        if (ghostData != null)
        {
            playback = true;
        }
    }

    void EndRace()
    {
        playback = false;
    }

    IEnumerator StartDelay()
    {
        yield return new WaitForSeconds(0.06f);
        raceStartTime = Time.time;
        playback = true;
    }


    public GhostData GetGhostData()
    {
        return ghostData;
    }




}
