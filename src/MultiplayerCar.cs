using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ties a kart to its Player and runs the kart's step each frame: the fixed step simulates the
/// kart where it is driven on this client (physics, collision with other karts, final move), then
/// boosts, visuals, effects, shadows and damage; the frame step runs weapons and the coin magnet,
/// and the late step the blended visuals. Objects in LinkedItems live and die with the kart.
/// </summary>
public class MultiplayerCar : MonoBehaviour
{
    public Player Player;
    public List<GameObject> LinkedItems = new List<GameObject>();

    private KartPhysicsController kartPhysics;
    private KartPhysicsHelper physicsHelper;
    private KartBoostController boostController;
    private KartVisualController visualController;
    private KartEffectsController effectsController;
    private KartMaterialController materialController;
    private SimpleKartShadowController shadowController;
    private DamageController damageController;
    private WeaponController weaponController;
    private CoinCollectController coinCollectController;
    private bool init;

    void OnEnable()
    {
        KartCollisionManager.Register(this);
    }

    void OnDisable()
    {
        KartCollisionManager.Unregister(this);
    }

    void OnDestroy()
    {
        KartCollisionManager.Unregister(this);
        for (int i = 0; i < LinkedItems.Count; i++)
        {
            if (LinkedItems[i] != null)
            {
                Destroy(LinkedItems[i]);
            }
        }
    }

    private void Init()
    {
        init = true;
        kartPhysics = GetComponent<KartPhysicsController>();
        physicsHelper = GetComponent<KartPhysicsHelper>();
        boostController = GetComponent<KartBoostController>();
        visualController = GetComponent<KartVisualController>();
        effectsController = GetComponent<KartEffectsController>();
        materialController = GetComponent<KartMaterialController>();
        shadowController = GetComponentInChildren<SimpleKartShadowController>();
        damageController = GetComponent<DamageController>();
        weaponController = GetComponent<WeaponController>();
        coinCollectController = GetComponentInChildren<CoinCollectController>();
        if (visualController != null)
        {
            visualController.Init();
        }
        if (effectsController != null)
        {
            effectsController.Init();
        }
    }

    /// <summary>
    /// The kart is driven here when it is this client's (the player's own kart, or a bot run by
    /// this client) and not a replayed ghost; other karts are placed from the network or the ghost
    /// data.
    /// </summary>
    public bool IsSimulated()
    {
        return Player != null && Player.IsLocal && !(Player.IsGhost && !Player.IsBot) && kartPhysics != null && kartPhysics.enabled;
    }

    public KartPhysicsHelper GetPhysicsHelper()
    {
        return physicsHelper;
    }

    void FixedUpdate()
    {
        if (Player == null)
        {
            return;
        }
        if (!init)
        {
            Init();
        }
        float dt = Time.fixedDeltaTime;
        if (IsSimulated())
        {
            physicsHelper.PhysicsStep(dt);
            KartCollisionManager.CheckCollisions(this);
            physicsHelper.FinalMove(dt);
        }
        else
        {
            physicsHelper.MultiplayerUpdate(dt);
        }
        if (boostController != null)
        {
            boostController.ManualFixedUpdate(dt);
        }
        if (visualController != null && visualController.enabled)
        {
            visualController.ManualFixedUpdate();
        }
        if (effectsController != null && effectsController.enabled)
        {
            effectsController.ManualFixedUpdate();
        }
        if (shadowController != null && shadowController.isActiveAndEnabled)
        {
            shadowController.ManualFixedUpdate();
        }
        if (damageController != null && damageController.enabled)
        {
            damageController.ManualFixedUpdate();
        }
    }

    void Update()
    {
        if (!init)
        {
            return;
        }
        if (weaponController != null && weaponController.enabled)
        {
            weaponController.ManualUpdate();
        }
        if (coinCollectController != null)
        {
            coinCollectController.ManualUpdate();
        }
    }

    void LateUpdate()
    {
        if (!init)
        {
            return;
        }
        if (visualController != null && visualController.enabled)
        {
            visualController.ManualLateUpdate();
        }
        if (effectsController != null && effectsController.enabled)
        {
            effectsController.ManualLateUpdate();
        }
        if (materialController != null && materialController.enabled)
        {
            materialController.ManualLateUpdate();
        }
        if (shadowController != null && shadowController.isActiveAndEnabled)
        {
            shadowController.ManualLateUpdate();
        }
    }
}
