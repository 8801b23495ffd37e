/*
 * Tints a kart's character and body with one color by swapping in private copies of their
 * materials, and restores the original shared materials on request. Init runs lazily from
 * ManualLateUpdate, so ChangeColor and ResetMaterials need at least one ManualLateUpdate first.
 */
using UnityEngine;

public class KartMaterialController : MonoBehaviour
{
    private void Init()
    {
        if (!this.init)
        {
            this.init = true;
            this.character = base.GetComponentInChildren<KartCharacterController>().characterRoot.GetComponentInChildren<SkinnedMeshRenderer>();
            this.originalCharacterMaterial = this.character.sharedMaterial;
            // A copy, so setting its color never changes the shared material other karts use.
            this.characterMaterial = new Material(this.originalCharacterMaterial);
            this.kartModel = base.GetComponentInChildren<KartDef>().kartModel.GetComponent<MeshRenderer>();
            this.originalKartMaterial = this.kartModel.sharedMaterial;
            this.kartMaterial = new Material(this.originalKartMaterial);
        }
    }

    public void ManualLateUpdate()
    {
        this.Init();
    }

    /// <summary>
    /// Reuses the same two copies on every call and assigns them in place of the originals.
    /// </summary>
    public void ChangeColor(Color newColor)
    {
        this.characterMaterial.SetColor("_Color", newColor);
        this.kartMaterial.SetColor("_Color", newColor);
        this.character.sharedMaterial = this.characterMaterial;
        this.kartModel.sharedMaterial = this.kartMaterial;
    }

    public void ResetMaterials()
    {
        this.character.sharedMaterial = this.originalCharacterMaterial;
        this.kartModel.sharedMaterial = this.originalKartMaterial;
    }

    private bool init;

    public SkinnedMeshRenderer character;

    public MeshRenderer kartModel;

    private Material characterMaterial;

    private Material kartMaterial;

    private Material originalCharacterMaterial;

    private Material originalKartMaterial;
}
