/*
 * Keeps a name tag above a target transform, turned toward a camera, and fades it out with
 * distance. Set must be called before the tag shows anything: it picks the normal or boss look,
 * writes the name, widens the background sprite to fit the text, records the starting alphas and
 * picks the camera. Each LateUpdate then moves and turns the tag and feeds the camera distance to
 * UpdateCanvas. The tag destroys itself once its target is gone.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerNameController : MonoBehaviour
{
    public float fadeStartDistance = 0;
    public float fadeEndDistance = 0;
    public Vector3 offset;
    public float padding = 0;

    public GameObject normalRoot;
    public SpriteRenderer backgroundRendererNormal;
    public TextMeshPro playerNameTextNormal;

    [Space]
    public GameObject bossRoot;
    public SpriteRenderer backgroundRendererBoss;
    public TextMeshPro playerNameTextBoss;

    Transform target;
    Transform cameraTransform;
    Quaternion rotationOffset;

    void Start()
    {
        if (TrackMirroringController.Instance != null && TrackMirroringController.Instance.mirrored)
        {
            Vector3 scale = transform.localScale;
            scale.x *= -1;
            transform.localScale = scale;
        }

        nameTransform = transform;
        // LookRotation below aims the tag's forward axis at the camera; this 180-degree yaw turns
        // it to point away, which puts the camera on the side from which the text reads normally.
        rotationOffset = Quaternion.Euler(new Vector3(0, 180, 0));

        if (cameraTransform == null)
        {
            cameraTransform = Camera.main.transform;
        }
    }

    public void Set(Transform newTarget, string playerName, bool isBoss = false, string layer = null, Camera cam = null)
    {
        if (layer != null)
        {
            int layerIndex = LayerMask.NameToLayer(layer);

            gameObject.layer = layerIndex;
            playerNameTextNormal.gameObject.layer = layerIndex;
            backgroundRendererNormal.gameObject.layer = layerIndex;
        }

        target = newTarget;

        this.isBoss = isBoss;

        if (!isBoss)
        {
            NetUtils.SetActiveFast(normalRoot, true);
            NetUtils.SetActiveFast(bossRoot, false);

            playerNameTextNormal.text = playerName;
            Vector2 preferredSize = playerNameTextNormal.GetPreferredValues();

            Vector3 scale = backgroundRendererNormal.transform.localScale;
            Sprite spriteNormal = backgroundRendererNormal.sprite;
            // Background width in sprite widths: text width divided by the sprite's width in world
            // units, plus padding. For example, text 3 units wide on a 200-pixel sprite at 100
            // pixels per unit gives 1.5 plus padding.
            scale.x = (preferredSize.x / (spriteNormal.rect.width / spriteNormal.pixelsPerUnit)) + padding;
            backgroundRendererNormal.transform.localScale = scale;

            // UpdateCanvas fades from these values toward zero.
            originalBgAlpha = backgroundRendererNormal.color.a;
            originalNameAlpha = playerNameTextNormal.color.a;
        }
        else
        {
            NetUtils.SetActiveFast(normalRoot, false);
            NetUtils.SetActiveFast(bossRoot, true);

            playerNameTextBoss.text = playerName;
            Vector2 preferredSize = playerNameTextBoss.GetPreferredValues();

            Vector3 scale = backgroundRendererBoss.transform.localScale;
            Sprite spriteBoss = backgroundRendererBoss.sprite;
            scale.x = (preferredSize.x / (spriteBoss.rect.width / spriteBoss.pixelsPerUnit)) + padding;
            backgroundRendererBoss.transform.localScale = scale;

            originalBgAlpha = backgroundRendererBoss.color.a;
            originalNameAlpha = playerNameTextBoss.color.a;
        }

        if (cam == null)
        {
            // With no camera given, the follow camera is used, replacing the main camera chosen in
            // Start.
            cameraTransform = CameraFollowController.Instance.cam.transform;
        }
        else
        {
            cameraTransform = cam.transform;
        }
    }

    private bool isBoss = false;

    Transform nameTransform;

    float originalBgAlpha;
    float originalNameAlpha;

    void LateUpdate()
    {
        if (target == null)
        {
            // The tag lives only as long as its target.
            Destroy(gameObject);

            return;
        }

        Vector3 worldPos = target.position + offset;

        nameTransform.position = worldPos;

        Vector3 dir = (cameraTransform.position - worldPos);
        distance = dir.magnitude;
        Vector3 normalizedDir = dir / distance;

        nameTransform.rotation = Quaternion.LookRotation(normalizedDir) * rotationOffset;

        UpdateCanvas();
    }

    float distance;

    void UpdateCanvas()
    {
        // Maps distance to 1 at fadeStartDistance and 0 at fadeEndDistance; for example, start 10,
        // end 30 and distance 20 give (20-30)/(10-30) = 0.5. Values outside 0..1 are clamped by
        // Mathf.Lerp below.
        float alphaT = (distance - fadeEndDistance) / (fadeStartDistance - fadeEndDistance);

        // Colors are only rewritten when the value moves more than 0.05 from the last one applied,
        // so the shown alpha can trail the exact value by up to that amount.
        if (Mathf.Abs(alphaT - oldAlphaT) > 0.05f)
        {
            if (isBoss)
            {
                tempColor = playerNameTextBoss.color;
                tempColor.a = Mathf.Lerp(0, originalNameAlpha, alphaT);
                playerNameTextBoss.color = tempColor;

                tempColor = backgroundRendererBoss.color;
                tempColor.a = Mathf.Lerp(0, originalBgAlpha, alphaT);
                backgroundRendererBoss.color = tempColor;
            }
            else
            {
                tempColor = playerNameTextNormal.color;
                tempColor.a = Mathf.Lerp(0, originalNameAlpha, alphaT);
                playerNameTextNormal.color = tempColor;

                tempColor = backgroundRendererNormal.color;
                tempColor.a = Mathf.Lerp(0, originalBgAlpha, alphaT);
                backgroundRendererNormal.color = tempColor;
            }

            oldAlphaT = alphaT;
        }
    }

    Color tempColor;
    float oldAlphaT;
}
