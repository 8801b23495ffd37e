/*
 * A track coin with a collect, hide and reset cycle. ManualUpdate drives it and is called by an
 * owner each frame with its own delta time. Collect parents the coin to the collector and starts a
 * shrink. After just over 0.05 s the charge effect plays, the coin deactivates and a 0.2 s reset
 * timer starts. When the timer ends, ResetCoin re-enables the collider and the base Respawn
 * restores and rescales the coin. In time trial the timer does not advance, so collected coins
 * stay hidden.
 */
using VallaNex;
using UnityEngine;

public class CoinController : BaseCollectable
{
    public Transform modelRoot;
    public float rotateSpeed = 10f;

    MeshRenderer modelRootMesh;
    Transform coinTransform;

    Vector3 euler = Vector3.zero;
    bool appearing = true;
    bool collectAnimation;
    float collectTimer;

    bool resetting;
    float resetTimer;

    float appearTimer;

    Transform coinCollector;

    void Start()
    {
        base.Start();
        euler = new Vector3(0f, Random.Range(0, 360), 0f);
        modelRootMesh = modelRoot.GetComponent<MeshRenderer>();

        coinTransform = base.transform;
    }

    public void ManualUpdate(float deltaTime)
    {
        // The reset timer is checked before the active test below, because the coin is inactive
        // while it waits.
        if (resetting && GameManager.gameType != GameType.TIME_TRIAL)
        {
            resetTimer += deltaTime;

            if (resetTimer >= 0.2f)
            {
                ResetCoin();
                resetting = false;
                appearing = true;
                appearTimer = 0.15f;
            }
        }

        if (gameObject == null || !gameObject.activeInHierarchy) {
            return;
        }
        if (collectAnimation)
        {
            coinTransform.localPosition = Vector3.Lerp(coinTransform.localPosition, Vector3.zero, deltaTime * 15f);
            coinTransform.localScale = Vector3.Lerp(coinTransform.localScale, Vector3.zero, deltaTime * 5f);

            collectTimer += deltaTime;
            if (collectTimer > 0.05f)
            {
                CoinEffect(coinCollector, Vector3.zero);

                gameObject.SetActive(false);

                if (!resetting) {
                    resetting = true;
                    resetTimer = 0.0f;
                }
            }
        }
        else
        {
            // The coin spins only while its mesh is being rendered.
            if (modelRootMesh.isVisible)
            {
                euler.y += rotateSpeed * deltaTime;
                modelRoot.localRotation = Quaternion.Euler(euler);
            }
        }
    }

    public override void Collect(GameObject collector)
    {
        if (shadow != null)
        {
            shadow.gameObject.SetActive(false);
        }
        GetComponent<Collider>().enabled = false;
        // Parenting under the collector lets the local lerp toward zero pull the coin to the
        // collector's origin as it shrinks.
        coinTransform.parent = collector.transform;
        collectAnimation = true;
        collectTimer = 0.0f;

        // The effect is anchored to the MyInterpolateController object found under the collector's
        // root.
        coinCollector = collector.transform.root.GetComponentInChildren<MyInterpolateController>().transform;
    }

    public static void CoinEffect(Transform parent, Vector3 position)
    {
        ParticleManager.ptr.CreateChargeEffect(parent, position);
    }

    /// <summary>
    /// Respawn's scale tweens use this handler, so owners must call Set before the first reset.
    /// </summary>
    public void Set(ActionHandler actionHandler)
    {
        SetActionHandler(actionHandler);
    }

    public void ResetCoin()
    {
        // Collect disabled the collider to stop repeat pickups, and it is re-enabled before
        // Respawn shows the coin again.
        GetComponent<Collider>().enabled = true;

        collectTimer = 0f;
        collectAnimation = false;

        Respawn();
    }
}
