/*
 * Keeps a career ghost kart hidden and transparent until the player is leading, then reveals it
 * and fades it in. Start reads the player's starting position from the room's spawn order, follows
 * later position changes and hides the ghost's nameplate. Set must run first: it hides the
 * renderers, zeroes material alpha, turns off the effect scripts and arms the activation check.
 * LateUpdate waits five seconds for the player to be in position 0 or 1. With other karts present
 * it also needs a first-to-second gap over 50. It then calls ActivateGhost and fades the materials
 * in over one second.
 */
using System.Collections.Generic;
using UnityEngine;

public class CareerGhostController : MonoBehaviour
{
    Renderer[] renderers;
    private float ghostFadeInTime = 1f;
    private float ghostFadeInTimer;
    private float activateDistanceToSecond = 50f;

    float initTimer;
    bool init;
    bool ghostFadeIn;

    Player player;
    Transform playerKart;
    int playerPosition = 6;

    List<Material> materials;
    Color ghostShaderColor;
    float ghostAlpha;
    float alpha;

    KartEffectsController effectsController;
    TireVisualController[] tireVisualControllers;
    WheelEffects2[] wheelEffects;
    GameObject namePlate;
    GhostPlayer ghostPlayer;

    void Start()
    {
        player = MonoSingleton<GameHelper>.Instance.GetPlayer();
        playerKart = player.Kart.transform;
        List<uint> activeIDs = MonoSingleton<GameHelper>.Instance.GetRoom().RoomData.GetValue<List<uint>>("spawnOrder", null);
        // The player's index in the spawn order serves as the starting position until LapCheck
        // reports a change.
        playerPosition = activeIDs.IndexOf(MonoSingleton<GameHelper>.Instance.GetPlayer().ID);
        playerKart.GetComponent<LapCheck>().OnPositionChanged += OnPositionChanged;

        //get the player nameplate from the multiplayer car script
        MultiplayerCar multi = transform.GetComponent<MultiplayerCar>();
        // Only the first linked item that carries a PlayerNameController is taken as the
        // nameplate.
        for (int i = 0; i < multi.LinkedItems.Count; i++)
        {
            if (multi.LinkedItems[i].GetComponent<PlayerNameController>() != null)
            {
                namePlate = multi.LinkedItems[i];
                namePlate.SetActive(false);
                break;
            }
        }
    }

    private void OnPositionChanged(int position)
    {
        playerPosition = position;
    }

    #region Set
    public void Set(List<Material> materials, Color color)
    {
        renderers = GetComponentsInChildren<Renderer>();
        this.materials = materials;
        ghostShaderColor = color;

        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].enabled = false;
        }

        // The requested alpha is saved before the materials are made fully transparent. Later it
        // caps the fade target.
        ghostAlpha = color.a;
        color.a = 0;
        for (int i = 0; i < materials.Count; i++)
        {
            materials[i].SetColor("_Color", color);
        }

        effectsController = GetComponent<KartEffectsController>();
        tireVisualControllers = GetComponentsInChildren<TireVisualController>();
        wheelEffects = GetComponentsInChildren<WheelEffects2>();

        // Kart effects stay off while the ghost is hidden.
        SetScripts(false);

        ghostPlayer = GetComponent<GhostPlayer>();
        ghostPlayer.enableFade(false);

        init = true;
    }

    void SetScripts(bool enable)
    {
        effectsController.enabled = enable;
        if (enable) effectsController.EnableGhost();
        else effectsController.DisableGhost();

        for (var i = 0; i < tireVisualControllers.Length; i++)
        {
            tireVisualControllers[i].enabled = enable;
        }
        for (var i = 0; i < wheelEffects.Length; i++)
        {
            wheelEffects[i].enabled = enable;
        }
    }
    #endregion

    private void LateUpdate()
    {
        if (init)
        {
            initTimer += Time.deltaTime;
            // Both conditions are required: at least five seconds since Set, and a player position
            // below 2.
            if (initTimer >= 5f && playerPosition < 2)
            {
                // With a single kart there is no second place, so the ghost activates without the
                // distance test.
                if (MonoSingleton<GameHelper>.Instance.Karts.Count > 1)
                {
                    if (GameManager.Instance.GetDistanceBetweenFirstAndSecond() > activateDistanceToSecond)
                    {
                        ActivateGhost();
                        return;
                    }
                }
                else
                {
                    ActivateGhost();
                    return;
                }
            }
        }
        else if (ghostFadeIn)
        {
            ghostFadeInTimer += Time.deltaTime;
            // For example, 0.5 s into the 1 s fade gives progress 0.5, which puts alpha halfway to
            // its target.
            float fadeProgress = Mathf.Clamp01(ghostFadeInTimer / ghostFadeInTime);
            // The colour of the first material keeps its RGB, and only the alpha is rewritten onto
            // every material.
            Color col = materials[0].GetColor("_Color");
            col.a = Mathf.Lerp(0, alpha, fadeProgress);
            for (int i = 0; i < materials.Count; i++)
            {
                materials[i].SetColor("_Color", col);
            }
            // This completion step runs once, because ghostFadeIn is cleared before the branch can
            // be entered again.
            if (fadeProgress >= 1f)
            {
                ghostFadeIn = false;
                ghostPlayer.enableFade(true);
                UIController.Instance.GetComponentInChildren<MinimapController>().AddGhostIndicator(transform);
            }
        }
    }

    void ActivateGhost()
    {
        Debug.Log("Activating career ghost!");
        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null)
            {
                renderers[i].enabled = true;
            }
            namePlate.SetActive(true);
            SetScripts(true);
        }
        // Clearing init ends the activation checks, so later frames go to the fade branch.
        init = false;
        // The target alpha is 1% of the distance to the player, clamped between 0.15 and the saved
        // alpha. For example, 40 units gives 0.4 unless the saved alpha is lower.
        alpha = Mathf.Clamp(Vector3.Distance(playerKart.position, transform.position) * 0.01f, 0.15f, ghostAlpha);
        ghostFadeIn = true;
    }
}
