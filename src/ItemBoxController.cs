/*
 * A rotating item box that is pulled into a kart, bursts and later resets. ManualUpdate is called
 * each frame with the caller's delta time. It either animates the pickup or, while the box is
 * visible, wobbles and spins the model and turns the highlight toward the main camera. After the
 * burst, a 0.8 s timer calls ResetBox, which re-enables the collider and runs the base Respawn
 * with its scale tweens. This timer does not run in time trial.
 */
using VallaNex;
using UnityEngine;

public class ItemBoxController : BaseCollectable
{
    public Transform modelRoot;
    public Transform highlightRoot;
    public float rotateSpeed = 100f;

    MeshRenderer modelRootMesh;
    Transform boxTransform;
    Transform cameraTransform;

    Vector3 rotateAngle = Vector3.zero;
    float timer;
    public string overrideItemID = "";

    bool collectAnimation;
    float collectTimer;

    bool resetting;
    float resetTimer;

    private void Start()
    {
        base.Start();
        rotateAngle = new Vector3(0f, Random.Range(0, 360), 0f);
        // A random phase keeps neighbouring boxes from wobbling in unison.
        timer = Random.Range(0f, Mathf.PI * 2f);
        modelRootMesh = GetComponentInChildren<MeshRenderer>(true);

        boxTransform = base.transform;
        // The camera is cached only once, so a main camera must exist when Start runs.
        cameraTransform = Camera.main.transform;

    }
    public void ManualUpdate(float deltaTime)
    {
        if (resetting && GameManager.gameType != GameType.TIME_TRIAL)
        {
            // Runs before the active check, because the box is inactive while it waits to reset.
            resetTimer += deltaTime;

            if (resetTimer >= 0.8f)
            {
                ResetBox();
                resetting = false;
            }
        }

        if (gameObject == null || !gameObject.activeInHierarchy) {
            return;
        }
        if (collectAnimation)
        {
            // The box is pulled toward a point 0.6 units up in the kart visual root's space while
            // it shrinks.
            boxTransform.localPosition = Vector3.Lerp(boxTransform.localPosition, new Vector3(0f, 0.6f, 0f), deltaTime * 15f);
            boxTransform.localScale = Vector3.Lerp(boxTransform.localScale, Vector3.zero, deltaTime * 5f);

            collectTimer += deltaTime;
            if (collectTimer > 0.07f)
            {
                // The explosion is placed at the box's current local position under that visual
                // root.
                ParticleManager.ptr.CreateBoxExplosion(boxTransform.parent, boxTransform.localPosition);
                gameObject.SetActive(false);

                if (!resetting) {
                    resetting = true;
                    resetTimer = 0.0f;
                }
            }
        }
        else
        {
            if (modelRootMesh.isVisible)
            {
                // The wobble phase advances 4 radians per second. The x and z tilts share one sine
                // and swing within ±17 degrees.
                timer += deltaTime * 4;
                rotateAngle.x = Mathf.Sin(timer) * 17;
                rotateAngle.z = Mathf.Sin(timer) * 17;

                rotateAngle.y += rotateSpeed * deltaTime;
                modelRoot.localRotation = Quaternion.Euler(rotateAngle);
                // The highlight is turned to face the camera from the box's position.
                Vector3 toTarget = (cameraTransform.position - boxTransform.position).normalized;
                highlightRoot.rotation = Quaternion.LookRotation(toTarget);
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
        // The collector must have a KartVisualController, because the box is parented into its
        // visualRoot.
        boxTransform.parent = collector.GetComponent<KartVisualController>().visualRoot;
        collectAnimation = true;
        collectTimer = 0.0f;
    }

    /// <summary>
    /// Respawn's scale tweens use this handler, so owners must call Set before the first reset.
    /// </summary>
    public void Set(ActionHandler actionHandler)
    {
        SetActionHandler(actionHandler);
    }

    public void ResetBox()
    {
        GetComponent<Collider>().enabled = true;

        collectTimer = 0f;
        collectAnimation = false;

        Respawn();
    }
}
