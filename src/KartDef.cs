using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One kart model: its ID and name, skins, shadow and visual parts, and the upgrade levels it can
/// reach. KartManager puts it under the shared kart root.
/// </summary>
public class KartDef : MonoBehaviour
{
    [Serializable]
    public class KartSkin
    {
        public string skinID;
        public string friendlyName;
        public Color color = Color.white;
        public string texturePath;
    }

    public string kartID;
    public string friendlyName;
    public List<KartSkin> kartSkins = new List<KartSkin>();
    public Sprite shadowSprite;
    public Transform visualRoot;
    public MeshRenderer kartModel;
    public int maxUpgradeLevel = 10;

    /// <summary>
    /// Moves the model under the kart's interpolated visual object, so it follows the blended
    /// pose rather than the physics body.
    /// </summary>
    public void AttachToParent()
    {
        MyInterpolateController visual = transform.parent != null ? transform.parent.GetComponentInChildren<MyInterpolateController>(true) : null;
        if (visual != null)
        {
            transform.SetParent(visual.transform, false);
        }
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    }

    public string GetSkinID(int index)
    {
        return kartSkins[Mathf.Clamp(index, 0, kartSkins.Count - 1)].skinID;
    }

    /// <summary>
    /// Unknown skins give the first one.
    /// </summary>
    public int GetSkinIndex(string skinID)
    {
        return Mathf.Max(0, kartSkins.FindIndex(s => s.skinID == skinID));
    }

    /// <summary>
    /// Skin textures are loaded from Resources when shown, so only the shown one stays in memory.
    /// </summary>
    public Texture GetSkinTexture(int index)
    {
        return Resources.Load<Texture>(kartSkins[Mathf.Clamp(index, 0, kartSkins.Count - 1)].texturePath);
    }

    /// <summary>
    /// The kart's level is 1 plus the upgrade levels of its four parts owned by the user.
    /// </summary>
    public void GetTotalLevel(out int level, out int maxLevel)
    {
        int parts = Enum.GetValues(typeof(KartUpgradeType)).Length;
        level = 1;
        for (int i = 0; i < parts; i++)
        {
            level += User.Me != null ? User.Me.GetUpgradeLevel(kartID, i) : 0;
        }
        maxLevel = 1 + parts * maxUpgradeLevel;
    }
}
