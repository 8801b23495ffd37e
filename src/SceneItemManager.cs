/*
 * Gathers the scene's coins, item boxes, clocks and drift challenge surfaces on Awake, and keeps,
 * hides or destroys each one according to GameManager.gameType. The kept coins, item boxes and
 * clocks are then driven from this object's LateUpdate with one shared delta time. Coins and kept
 * item boxes get the ActionHandler on the same GameObject through Set, so GetComponent must run
 * before the Init calls.
 */
using System.Collections.Generic;
using UnityEngine;
using VallaNex;

public class SceneItemManager : MonoBehaviour
{
    List<ItemBoxController> itemBoxes = new List<ItemBoxController>();
    List<CoinController> coins = new List<CoinController>();
    List<ClockItemController> clocks = new List<ClockItemController>();
    /// <summary>
    /// Filled in Awake with only those shadows whose GameObject is active in the hierarchy at that
    /// moment.
    /// </summary>
    List<SimpleShadowController> shadows = new List<SimpleShadowController>();

    ActionHandler actionHandler;

    private void Awake()
    {
        actionHandler = GetComponent<ActionHandler>();

        // The order matters: InitItemBoxes turns off the shadows of hidden boxes, so the shadow
        // loops below skip them.
        InitCoins();
        InitItemBoxes();
        InitClocks();
        InitDriftChallengeSurfaces();

        for(int i = 0; i < coins.Count; i++)
        {
            if(coins[i].shadow.gameObject.activeInHierarchy)
            {
                shadows.Add(coins[i].shadow);
            }
        }

        for (int i = 0; i < itemBoxes.Count; i++)
        {
            if (itemBoxes[i].shadow.gameObject.activeInHierarchy)
            {
                shadows.Add(itemBoxes[i].shadow);
            }
        }

        for (int i = 0; i < clocks.Count; i++)
        {
            if (clocks[i].shadow.gameObject.activeInHierarchy)
            {
                shadows.Add(clocks[i].shadow);
            }
        }
    }

    void InitCoins()
    {
        CoinController[] sceneCoins  = FindObjectsOfType<CoinController>();

        for(int i = 0; i < sceneCoins.Length; i++)
        {
            sceneCoins[i].Set(actionHandler);
            coins.Add(sceneCoins[i]);
        }
    }

    void InitItemBoxes()
    {
        ItemBoxController[] sceneItemBoxes = FindObjectsOfType<ItemBoxController>();

        // In these modes a box is kept only if it has a non-empty overrideItemID and the mode is
        // TIME_TRIAL or GHOST. In CHALLENGE and DRIFT_CHALLENGE every box is hidden. For example,
        // in GHOST a box with an override ID stays, and one with an empty ID is hidden.
        if(GameManager.gameType == GameType.TIME_TRIAL ||
            GameManager.gameType == GameType.GHOST ||
            GameManager.gameType == GameType.CHALLENGE || 
            GameManager.gameType == GameType.DRIFT_CHALLENGE)
        {
            for (int i = 0; i < sceneItemBoxes.Length; i++)
            {
                if (sceneItemBoxes[i].overrideItemID.Length>0 && 
                    (GameManager.gameType==GameType.TIME_TRIAL ||
                     GameManager.gameType == GameType.GHOST))
                {
                    sceneItemBoxes[i].Set(actionHandler);
                    itemBoxes.Add(sceneItemBoxes[i]);
                }
                else
                {
                    // The shadow is turned off on its own, so the activeInHierarchy check in Awake
                    // leaves it out of the shadow list.
                    sceneItemBoxes[i].shadow.gameObject.SetActive(false);
                    sceneItemBoxes[i].gameObject.SetActive(false);
                }
            }
        }
        else
        {
            // All other modes reverse the rule: plain boxes are kept, and boxes with an
            // overrideItemID are hidden.
            for (int i = 0; i < sceneItemBoxes.Length; i++)
            {
                if(sceneItemBoxes[i].overrideItemID.Length > 0)
                {
                    sceneItemBoxes[i].shadow.gameObject.SetActive(false);
                    sceneItemBoxes[i].gameObject.SetActive(false);
                }
                else
                {
                    sceneItemBoxes[i].Set(actionHandler);
                    itemBoxes.Add(sceneItemBoxes[i]);
                }
            }
        }

    }

    void InitClocks()
    {
        ClockItemController[] sceneClocks = FindObjectsOfType<ClockItemController>();

        // Clocks are kept only in CHALLENGE. In every other mode they are destroyed, not hidden,
        // and they are never passed the ActionHandler.
        if (GameManager.gameType == GameType.CHALLENGE)
        {
            for (int i = 0; i < sceneClocks.Length; i++)
            {
                clocks.Add(sceneClocks[i]);
            }
        }
        else
        {
            for (int i = 0; i < sceneClocks.Length; i++)
            {
                Destroy(sceneClocks[i].gameObject);
            }
        }
    }

    void InitDriftChallengeSurfaces()
    {
        DriftChallengeSurface[] surfaces = FindObjectsOfType<DriftChallengeSurface>();

        // Outside DRIFT_CHALLENGE the surfaces are destroyed. Kept surfaces are not stored or
        // updated here.
        if (GameManager.gameType != GameType.DRIFT_CHALLENGE)
        {
            for (int i = 0; i < surfaces.Length; i++)
            {
                Destroy(surfaces[i].gameObject);
            }
        }

    }

    /// <summary>
    /// Items are updated in a fixed order: boxes, then coins, then clocks. Clocks get no delta
    /// time.
    /// </summary>
    void LateUpdate()
    {
        float dt = Time.deltaTime;

        for (int i = 0; i < itemBoxes.Count; i++)
        {
            itemBoxes[i].ManualUpdate(dt);
        }

        for (int i = 0; i < coins.Count; i++)
        {
            coins[i].ManualUpdate(dt);
        }

        for (int i = 0; i < clocks.Count; i++)
        {
            clocks[i].ManualUpdate();
        }
    }
}
