/*
 * A time pickup for challenge races. Collecting it adds time to the race and pulls the clock into
 * the collecting kart before hiding it. ManualUpdate is called from outside each frame and runs
 * either that short shrink or the idle spin. This Collect override does not call the base version,
 * so no timed respawn is scheduled.
 */
using UnityEngine;

public class ClockItemController : BaseCollectable
{
    public Transform modelRoot;
    public float rotateSpeed = 50f;
    public float timeIncrease = 10f;

    MeshRenderer renderer;

    Vector3 euler = Vector3.zero;
    bool appearing = true;
    bool collectAnimation;
    float collectTimer;

    bool resetting;
    float resetTimer;

    float appearTimer;

    Transform clockCollector;

    void Start()
    {
        // Records the placement that the inherited Respawn restores.
        base.Start();
        // A random starting yaw keeps neighbouring clocks from spinning in step.
        euler = new Vector3(0f, Random.Range(0, 360), 0f);
        renderer = modelRoot.GetComponentInChildren<MeshRenderer>();
    }

    public void ManualUpdate()
    {
        // Once the shrink deactivates the object, this check stops all further updates.
        if (gameObject == null || !gameObject.activeInHierarchy) {
            return;
        }
        if (collectAnimation)
        {
            transform.localPosition = Vector3.Lerp(transform.localPosition, Vector3.zero, Time.deltaTime * 15f);
            transform.localScale = Vector3.Lerp(transform.localScale, Vector3.zero, Time.deltaTime * 5f);

            collectTimer += Time.deltaTime;
            // The pull-in lasts just over 0.05 s, only a few frames, before the sound and effect
            // play and the clock hides.
            if (collectTimer > 0.05f)
            {
                CollectEffect(clockCollector, Vector3.zero);

                gameObject.SetActive(false);
            }
        }
        else
        {
            // Spinning only happens while a camera renders the model.
            if (renderer.isVisible)
            {
                euler.y += rotateSpeed * Time.deltaTime;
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
        // Parenting to the collector lets the local-position lerp toward zero carry the clock to
        // the collector's origin.
        transform.parent = collector.transform;
        collectAnimation = true;
        collectTimer = 0.0f;

        MonoSingleton<RaceController>.Instance.AddChallengeTime(timeIncrease, GameType.CHALLENGE);

        // The effect is anchored to the MyInterpolateController object found under the collector's
        // root.
        clockCollector = collector.transform.root.GetComponentInChildren<MyInterpolateController>().transform;
    }

    public static void CollectEffect(Transform parent, Vector3 position)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound2D("COIN_COLLECT");
        ParticleManager.ptr.CreateChargeEffect(parent, position);
    }
}
