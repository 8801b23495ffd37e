/*
 * Draws a full-rect overlay with a rectangular cut-out that follows another RectTransform, as a UI
 * Graphic that builds its own mesh. OnPopulateMesh maps the target's corners into this rect's
 * local space and clamps them to the rect. It then emits 28 vertices and 32 triangles: eight quads
 * frame the cut-out, and eight more fill a padding band just inside its edge with the sprite's
 * border UVs. The padded centre is left undrawn. mainTexture and material pick what the mesh
 * samples, with fallbacks when no sprite or material is set.
 */
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

public class TutorialOverlay : MaskableGraphic
{
    /// <summary>
    /// Supplies the texture and both UV sets; when null, every vertex gets UV (0,0).
    /// </summary>
    [SerializeField]
    public Sprite sprite;
    /// <summary>
    /// Its rect becomes the cut-out; while null, no geometry is produced.
    /// </summary>
    public RectTransform holeRect;
    /// <summary>
    /// Inset from the cut-out edge to the undrawn centre, in this rect's local units; e.g. a
    /// 100-wide cut-out with padding 10 leaves an 80-wide opening.
    /// </summary>
    public float padding=10;

    public override Texture mainTexture
    {
        get
        {
            // Without a sprite, the texture of the material property below is preferred, then the
            // built-in white texture.
            if (sprite == null)
            {
                if (material != null && material.mainTexture != null)
                {
                    return material.mainTexture;
                }
                return s_WhiteTexture;
            }

            return sprite.texture;
        }
    }

    public override Material material
    {

        get
        {
            // An explicitly assigned material wins; otherwise the Graphic's default material is
            // used.
            return m_Material != null ? m_Material : defaultMaterial;
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Returns before vh.Clear(), so no vertices are added while there is no target.
        if (holeRect == null)
        {
            return;
        }

        Vector2 rectMin = Vector2.zero;
        Vector2 rectMax = Vector2.zero;

        // rectMin and rectMax hold this rect's min and max corners in local space.
        Rect pixelRect = GetPixelAdjustedRect();
        rectMin = pixelRect.min;
        rectMax = pixelRect.max;

        // Outer UVs cover the sprite's full area and inner UVs the area inside its borders, packed
        // as (xMin, yMin, xMax, yMax), so .x/.y go with min corners and .z/.w with max.
        Vector4 uvOuter = sprite != null ? DataUtility.GetOuterUV(sprite) : Vector4.zero;
        Vector4 uvInner = sprite != null ? DataUtility.GetInnerUV(sprite) : Vector4.zero;

        // Triangles below refer to vertices by their add order: 0-3 rect corners, 4-7 cut-out
        // corners, 8-15 where cut-out edges meet rect edges, 16-19 padded corners, 20-27 where
        // padded edges meet cut-out edges.
        vh.Clear();
        UIVertex v = UIVertex.simpleVert;

        v.position = new Vector2(rectMin.x, rectMin.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMin.x, rectMax.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMax.x, rectMax.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMax.x, rectMin.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.y);
        v.color = color;
        vh.AddVert(v);


        // The corners go from holeRect's local space to world space and back into this rect's
        // space, so the cut-out follows the target under any parenting or scale.
        Vector2 holeMin= holeRect.rect.min;
        Vector2 holeMax = holeRect.rect.max;
        holeMin = rectTransform.InverseTransformPoint(holeRect.TransformPoint(holeMin));
        // Clamping keeps the cut-out inside this rect; e.g. with rectMin.x = -400 and a target
        // edge mapping to -450, holeMin.x becomes -400 and the left frame strip has zero width.
        if (holeMin.x < rectMin.x)
        {
            holeMin.x = rectMin.x;
        }
        if (holeMin.y < rectMin.y)
        {
            holeMin.y = rectMin.y;
        }

        holeMax = rectTransform.InverseTransformPoint(holeRect.TransformPoint(holeMax));
        if (holeMax.x > rectMax.x)
        {
            holeMax.x = rectMax.x;
        }
        if (holeMax.y > rectMax.y)
        {
            holeMax.y = rectMax.y;
        }


        v.position = new Vector2(holeMin.x, holeMin.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMin.x, holeMax.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMax.x, holeMax.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMax.x, holeMin.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMin.x, holeMin.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMin.x, holeMax.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMin.x, rectMax.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMax.x, rectMax.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMax.x, holeMax.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(rectMax.x, holeMin.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMax.x, rectMin.y);
        v.uv0 = new Vector2(uvOuter.z, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMin.x, rectMin.y);
        v.uv0 = new Vector2(uvOuter.x, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        Vector2 holePaddingMin = holeMin+new Vector2(padding,padding);
        Vector2 holePaddingMax = holeMax - new Vector2(padding, padding);

        v.position = new Vector2(holePaddingMin.x, holePaddingMax.y);
        v.uv0 = new Vector2(uvInner.x, uvInner.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMax.x, holePaddingMax.y);
        v.uv0 = new Vector2(uvInner.z, uvInner.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMin.x, holePaddingMin.y);
        v.uv0 = new Vector2(uvInner.x, uvInner.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMax.x, holePaddingMin.y);
        v.uv0 = new Vector2(uvInner.z, uvInner.y);
        v.color = color;
        vh.AddVert(v);

        // Band vertices take outer UVs on the cut-out edge and inner UVs on the padded edge, so
        // the band stretches the sprite's border slices like a sliced image.
        v.position = new Vector2(holeMin.x, holePaddingMin.y);
        v.uv0 = new Vector2(uvOuter.x, uvInner.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMin.x, holePaddingMax.y);
        v.uv0 = new Vector2(uvOuter.x, uvInner.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMin.x, holeMax.y);
        v.uv0 = new Vector2(uvInner.x, uvOuter.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMax.x, holeMax.y);
        v.uv0 = new Vector2(uvInner.z, uvOuter.w);
        v.color = color;
        vh.AddVert(v);


        v.position = new Vector2(holeMax.x, holePaddingMax.y);
        v.uv0 = new Vector2(uvOuter.z, uvInner.w);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holeMax.x, holePaddingMin.y);
        v.uv0 = new Vector2(uvOuter.z, uvInner.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMax.x, holeMin.y);
        v.uv0 = new Vector2(uvInner.z, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        v.position = new Vector2(holePaddingMin.x, holeMin.y);
        v.uv0 = new Vector2(uvInner.x, uvOuter.y);
        v.color = color;
        vh.AddVert(v);

        // Outer frame as eight two-triangle quads: bottom-left, left, top-left, top, top-right,
        // right, bottom-right, bottom.
        vh.AddTriangle(0, 8, 15);
        vh.AddTriangle(8, 4, 15);

        vh.AddTriangle(8, 9, 4);
        vh.AddTriangle(9, 5, 4);

        vh.AddTriangle(9, 1, 5);
        vh.AddTriangle(1, 10, 5);

        vh.AddTriangle(5, 10, 6);
        vh.AddTriangle(10, 11, 6);

        vh.AddTriangle(6, 11, 12);
        vh.AddTriangle(11, 2, 12);

        vh.AddTriangle(7, 6, 13);
        vh.AddTriangle(6, 12, 13);

        vh.AddTriangle(14, 7, 3);
        vh.AddTriangle(7, 13, 3);

        vh.AddTriangle(15, 4, 14);
        vh.AddTriangle(4, 7, 14);

        // Padding band in the same order; quad 16-17-18-19 gets no triangles, so the padded centre
        // shows what lies behind.
        vh.AddTriangle(4, 20, 27);
        vh.AddTriangle(20, 18, 27);

        vh.AddTriangle(20, 21, 18);
        vh.AddTriangle(21, 16, 18);

        vh.AddTriangle(21, 5, 16);
        vh.AddTriangle(5, 22, 16);

        vh.AddTriangle(16, 22, 17);
        vh.AddTriangle(22, 23, 17);

        vh.AddTriangle(17, 23, 24);
        vh.AddTriangle(23, 6, 24);

        vh.AddTriangle(19, 17, 25);
        vh.AddTriangle(17, 24, 25);

        vh.AddTriangle(26, 19, 7);
        vh.AddTriangle(19, 25, 7);

        vh.AddTriangle(27, 18, 26);
        vh.AddTriangle(18, 19, 26);
    }
}
