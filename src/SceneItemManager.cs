using System.Collections.Generic;
using UnityEngine;
using VallaNex;

/// <summary>
/// Collects the scene's pickups at load, enables or removes them per game mode, and drives their
/// per-frame updates itself from LateUpdate.
/// </summary>
public class SceneItemManager : MonoBehaviour
{
    List<ItemBoxController> itemBoxes = new List<ItemBoxController>();
    List<CoinController> coins = new List<CoinController>();
    List<ClockItemController> clocks = new List<ClockItemController>();
    List<SimpleShadowController> shadows = new List<SimpleShadowController>();

    ActionHandler actionHandler;

    private void Awake()
    {
        actionHandler = GetComponent<ActionHandler>();

        InitCoins();
        InitItemBoxes();
        InitClocks();
        InitDriftChallengeSurfaces();

        // Shadows are gathered only after the Init calls, so boxes deactivated there are no longer
        // active in the hierarchy and are left out.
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
        CoinController[] c  = FindObjectsOfType<CoinController>();

        for(int i = 0; i < c.Length; i++)
        {
            c[i].Set(actionHandler);
            coins.Add(c[i]);
        }
    }

    void InitItemBoxes()
    {
        ItemBoxController[] b = FindObjectsOfType<ItemBoxController>();

        // In timed and challenge modes only boxes with an override item survive, and only in
        // TIME_TRIAL or GHOST; in CHALLENGE and DRIFT_CHALLENGE every box is hidden.
        if(GameManager.gameType == GameType.TIME_TRIAL ||
            GameManager.gameType == GameType.GHOST ||
            GameManager.gameType == GameType.CHALLENGE || 
            GameManager.gameType == GameType.DRIFT_CHALLENGE)
        {
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i].overrideItemID.Length>0 && 
                    (GameManager.gameType==GameType.TIME_TRIAL ||
                     GameManager.gameType == GameType.GHOST))
                {
                    b[i].Set(actionHandler);
                    itemBoxes.Add(b[i]);
                }
                else
                {
                    // The shadow is switched off separately, so it may not sit under the box in
                    // the hierarchy.
                    b[i].shadow.gameObject.SetActive(false);
                    b[i].gameObject.SetActive(false);
                }
            }
        }
        else
        {
            // In the remaining modes the rule flips: override boxes are hidden and plain boxes are
            // kept.
            for (int i = 0; i < b.Length; i++)
            {
                if(b[i].overrideItemID.Length > 0)
                {
                    b[i].shadow.gameObject.SetActive(false);
                    b[i].gameObject.SetActive(false);
                }
                else
                {
                    b[i].Set(actionHandler);
                    itemBoxes.Add(b[i]);
                }
            }
        }

    }

    void InitClocks()
    {
        ClockItemController[] c = FindObjectsOfType<ClockItemController>();

        if (GameManager.gameType == GameType.CHALLENGE)
        {
            for (int i = 0; i < c.Length; i++)
            {
                clocks.Add(c[i]);
            }
        }
        else
        {
            for (int i = 0; i < c.Length; i++)
            {
                // Clocks are destroyed rather than hidden outside CHALLENGE; the list stays empty,
                // so they get no updates.
                Destroy(c[i].gameObject);
            }
        }
    }

    void InitDriftChallengeSurfaces()
    {
        DriftChallengeSurface[] c = FindObjectsOfType<DriftChallengeSurface>();

        if (GameManager.gameType != GameType.DRIFT_CHALLENGE)
        {
            for (int i = 0; i < c.Length; i++)
            {
                Destroy(c[i].gameObject);
            }
        }

    }

    /// <summary>
    /// Boxes and coins receive the frame delta, while clocks are called with no argument.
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
