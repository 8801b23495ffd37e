/*
 * A UI graphic that draws one quad. Its texture coordinates are first narrowed to the sprite's
 * region and then cropped on one axis to match the rect's aspect. Assigning a sprite marks layout,
 * vertices and material dirty, so the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws its sprite over the whole rect keeping the sprite's aspect: the sides that stick out are
/// cropped, as a track picture filling its frame.
/// </summary>
public class FillImage : MaskableGraphic
{
    [SerializeField] private Sprite m_Sprite;

    public Sprite sprite
    {
        get { return m_Sprite; }
        set
        {
            m_Sprite = value;
            SetAllDirty();
        }
    }

    public override Texture mainTexture
    {
        get { return m_Sprite != null ? m_Sprite.texture : s_WhiteTexture; }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        Rect r = GetPixelAdjustedRect();
        Vector4 uv = new Vector4(0f, 0f, 1f, 1f);
        if (m_Sprite != null && m_Sprite.texture != null && r.width > 0f && r.height > 0f)
        {
            Rect s = m_Sprite.rect;
            float w = m_Sprite.texture.width;
            float h = m_Sprite.texture.height;
            // Texture coordinates of the sprite's own region, so a sprite packed in an atlas
            // samples only its part.
            uv = new Vector4(s.xMin / w, s.yMin / h, s.xMax / w, s.yMax / h);
            // A ratio above 1 means the rect is wider than the sprite, so the height is cropped.
            // For example, a 200x100 rect with a square full-texture sprite gives ratio 2 and cut
            // 1*(1-0.5)*0.5 = 0.25, so v runs from 0.25 to 0.75.
            float ratio = (r.width / r.height) / (s.width / s.height);
            if (ratio > 1f)
            {
                float cut = (uv.w - uv.y) * (1f - 1f / ratio) * 0.5f;
                uv.y += cut;
                uv.w -= cut;
            }
            else
            {
                float cut = (uv.z - uv.x) * (1f - ratio) * 0.5f;
                uv.x += cut;
                uv.z -= cut;
            }
        }
        Color32 c = color;
        vh.Clear();
        vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uv.x, uv.y));
        vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uv.x, uv.w));
        vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uv.z, uv.w));
        vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uv.z, uv.y));
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }
}
