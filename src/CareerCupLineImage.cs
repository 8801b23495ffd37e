using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A straight line of the career map between two nodes, drawn as a quad of the given width with
/// the line sprite tiled along it.
/// </summary>
public class CareerCupLineImage : MaskableGraphic
{
    public float width = 12f;

    private Vector3 start;
    private Vector3 end;
    private Sprite sprite;

    public override Texture mainTexture
    {
        get { return sprite != null ? sprite.texture : s_WhiteTexture; }
    }

    /// <summary>
    /// The points are in world space; the line keeps them in this rect's space.
    /// </summary>
    public void SetPoints(Vector3 worldStart, Vector3 worldEnd, Sprite sprite, Color color)
    {
        start = rectTransform.InverseTransformPoint(worldStart);
        end = rectTransform.InverseTransformPoint(worldEnd);
        this.sprite = sprite;
        this.color = color;
        SetAllDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Vector2 dir = end - start;
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        Vector3 side = new Vector3(-dir.y, dir.x, 0f).normalized * (width * 0.5f);
        float repeat = dir.magnitude / width;
        Color32 c = color;
        vh.AddVert(start - side, c, new Vector2(0f, 0f));
        vh.AddVert(start + side, c, new Vector2(0f, 1f));
        vh.AddVert(end + side, c, new Vector2(repeat, 1f));
        vh.AddVert(end - side, c, new Vector2(repeat, 0f));
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(2, 3, 0);
    }
}
