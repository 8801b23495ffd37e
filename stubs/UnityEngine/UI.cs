// Stand-in for the Unity engine: UI (RectTransform, Canvas, textures, sprites, events, graphics, buttons, scroll rects). Plain: keeps values, does the work the game relies on.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace
    }

    public enum SpriteMeshType
    {
        FullRect, Tight
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal, Vertical
        }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { Relayout(() => m_AnchorMin = value); }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { Relayout(() => m_AnchorMax = value); }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { Relayout(() => m_Pivot = value); }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { Relayout(() => m_SizeDelta = value); }
        }

        // The pivot's place relative to the anchor reference point in the parent's rect.
        public Vector2 anchoredPosition
        {
            get { return (Vector2)localPosition - AnchorReference(); }
            set
            {
                var r = AnchorReference();
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        public Rect rect
        {
            get
            {
                var ps = ParentSize();
                var w = ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                var h = ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var i = (int)axis;
            var sd = m_SizeDelta;
            sd[i] = size - ParentSize()[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }

        public void ForceUpdateRectTransforms()
        {
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (var i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        Vector2 ParentSize()
        {
            var p = parent as RectTransform;
            return p == null ? Vector2.zero : p.rect.size;
        }

        Vector2 AnchorReference()
        {
            var p = parent as RectTransform;
            if (p == null)
            {
                return Vector2.zero;
            }
            var r = p.rect;
            var a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot);
            return new Vector2(r.x + r.width * a.x, r.y + r.height * a.y);
        }

        // Layout values keep every anchoredPosition in this subtree, as the engine does.
        void Relayout(Action change)
        {
            var saved = new List<KeyValuePair<RectTransform, Vector2>>();
            Snapshot(this, saved);
            change();
            foreach (var s in saved)
            {
                s.Key.anchoredPosition = s.Value;
            }
        }

        static void Snapshot(RectTransform t, List<KeyValuePair<RectTransform, Vector2>> saved)
        {
            saved.Add(new KeyValuePair<RectTransform, Vector2>(t, t.anchoredPosition));
            for (var i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i) is RectTransform c)
                {
                    Snapshot(c, saved);
                }
            }
        }

        internal static void Require(Component c)
        {
            if (!(c.transform is RectTransform))
            {
                c.gameObject.AddComponent<RectTransform>();
            }
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public float referencePixelsPerUnit = 100f;

        // Layout is computed on demand here, so there is nothing pending to rebuild.
        public static void ForceUpdateCanvases()
        {
        }

        internal override void StandInAwake()
        {
            RectTransform.Require(this);
        }
    }

    public class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector4.zero
        };
    }

    public class Texture : Object
    {
        protected Texture()
        {
        }

        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
            {
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            }
            colors.CopyTo(pixels, 0);
        }

        /// <summary>
        /// Pixels set by SetPixels are read back by GetPixels at once and nothing is uploaded here,
        /// while Unity copies them to the GPU in Apply.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        Sprite()
        {
        }

        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border
            };
        }
    }

    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            return UV(sprite, Vector4.zero);
        }

        public static Vector4 GetInnerUV(Sprite sprite)
        {
            return UV(sprite, sprite.border);
        }

        // Sprites here are never packed or trimmed, so their texture rect is their rect.
        public static Vector4 GetPadding(Sprite sprite)
        {
            return Vector4.zero;
        }

        static Vector4 UV(Sprite sprite, Vector4 b)
        {
            var t = sprite.texture;
            if (t == null || t.width == 0 || t.height == 0)
            {
                return Vector4.zero;
            }
            var r = sprite.rect;
            return new Vector4((r.xMin + b.x) / t.width, (r.yMin + b.y) / t.height, (r.xMax - b.z) / t.width, (r.yMax - b.w) / t.height);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        protected Delegate[] Snapshot()
        {
            return listeners.ToArray();
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            listeners.Remove(call);
        }

        public void Invoke()
        {
            foreach (UnityAction a in Snapshot())
            {
                a();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            listeners.Remove(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in Snapshot())
            {
                a(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentEventSystem = eventSystem;
        }

        public EventSystem currentEventSystem { get; private set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left, Right, Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public int pointerId { get; set; } = -1;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        // Host side, not engine API: the pointer ids that are over a UI object.
        [EditorBrowsable(EditorBrowsableState.Never)]
        public readonly HashSet<int> StandInPointersOverUI = new HashSet<int>();

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
            set
            {
                systems.Remove(value);
                if (value != null)
                {
                    systems.Insert(0, value);
                }
            }
        }

        /// <summary>
        /// Unity answers this by raycasting from the pointer's position, while here the answer is
        /// only whether the host has put that pointer id into StandInPointersOverUI.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            return StandInPointersOverUI.Contains(pointerId);
        }

        protected override void OnEnable()
        {
            if (!systems.Contains(this))
            {
                systems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        // Host side, not engine API: the mesh as built.
        [EditorBrowsable(EditorBrowsableState.Never)]
        public readonly List<UIVertex> StandInVertices = new List<UIVertex>();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public readonly List<int> StandInIndices = new List<int>();

        public int currentVertCount
        {
            get { return StandInVertices.Count; }
        }

        public int currentIndexCount
        {
            get { return StandInIndices.Count; }
        }

        public void Clear()
        {
            StandInVertices.Clear();
            StandInIndices.Clear();
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex = StandInVertices[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            StandInVertices[i] = vertex;
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            AddVert(v);
        }

        public void AddVert(UIVertex v)
        {
            StandInVertices.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            StandInIndices.Add(idx0);
            StandInIndices.Add(idx1);
            StandInIndices.Add(idx2);
        }

        public void Dispose()
        {
            Clear();
        }
    }

    public class Graphic : UIBehaviour
    {
        static Material defaultUI;
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        protected static Texture2D s_WhiteTexture
        {
            get { return Texture2D.whiteTexture; }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set
            {
                if (m_Color != value)
                {
                    m_Color = value;
                    SetVerticesDirty();
                }
            }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (defaultUI == null)
                {
                    defaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                }
                return defaultUI;
            }
        }

        public virtual Material defaultMaterial
        {
            get { return defaultGraphicMaterial; }
        }

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set
            {
                if (m_Material != value)
                {
                    m_Material = value;
                    SetMaterialDirty();
                }
            }
        }

        public virtual Texture mainTexture
        {
            get { return s_WhiteTexture; }
        }

        public RectTransform rectTransform
        {
            get
            {
                RectTransform.Require(this);
                return (RectTransform)transform;
            }
        }

        internal override void StandInAwake()
        {
            RectTransform.Require(this);
        }

        // Meshes are built when asked for (StandInPopulate), so nothing waits on these marks.
        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
        }

        public virtual void SetMaterialDirty()
        {
        }

        /// <summary>
        /// Unity snaps this rect to whole pixels when the canvas is pixel perfect, while here the
        /// rect always comes back unsnapped.
        /// </summary>
        public Rect GetPixelAdjustedRect()
        {
            return rectTransform.rect;
        }

        // Host side, not engine API: builds the mesh as the canvas would and hands it back.
        [EditorBrowsable(EditorBrowsableState.Never)]
        public VertexHelper StandInPopulate()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            return vh;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Quad(vh, GetPixelAdjustedRect(), new Vector4(0f, 0f, 1f, 1f));
        }

        internal void Quad(VertexHelper vh, Rect r, Vector4 uv)
        {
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

    public class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple, Sliced, Tiled, Filled
        }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;
        public Type type;
        public bool preserveAspect;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set
            {
                if (m_Sprite != value)
                {
                    m_Sprite = value;
                    SetAllDirty();
                }
            }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set
            {
                m_FillAmount = Mathf.Clamp01(value);
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (sprite != null)
                {
                    return sprite.texture;
                }
                return material != null && material.mainTexture != null ? material.mainTexture : s_WhiteTexture;
            }
        }

        public void SetNativeSize()
        {
            if (sprite == null)
            {
                return;
            }
            var canvas = GetComponentInParent<Canvas>();
            var scale = (canvas != null ? canvas.referencePixelsPerUnit : 100f) / sprite.pixelsPerUnit;
            var rt = rectTransform;
            rt.anchorMax = rt.anchorMin;
            rt.sizeDelta = new Vector2(sprite.rect.width * scale, sprite.rect.height * scale);
            SetAllDirty();
        }

        /// <summary>
        /// Only the simple look is built here: type and fillAmount are kept but never change the
        /// mesh, while Unity builds sliced, tiled and filled meshes for those types.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (sprite == null)
            {
                base.OnPopulateMesh(vh);
                return;
            }
            var r = GetPixelAdjustedRect();
            if (preserveAspect && sprite.rect.height > 0f && r.height > 0f)
            {
                var aspect = sprite.rect.width / sprite.rect.height;
                if (r.width / r.height > aspect)
                {
                    var w = r.height * aspect;
                    r = new Rect(r.x + (r.width - w) * rectTransform.pivot.x, r.y, w, r.height);
                }
                else
                {
                    var h = r.width / aspect;
                    r = new Rect(r.x, r.y + (r.height - h) * rectTransform.pivot.y, r.width, h);
                }
            }
            Quad(vh, r, Sprites.DataUtility.GetOuterUV(sprite));
        }
    }

    /// <summary>
    /// Text adds no mesh of its own here, so StandInPopulate gives one plain quad in the text
    /// colour over its rect, while Unity builds a quad for each glyph.
    /// </summary>
    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment = TextAnchor.UpperLeft;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (m_Text != value)
                {
                    m_Text = value ?? "";
                    SetVerticesDirty();
                }
            }
        }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] bool m_Interactable = true;

        protected bool isPointerInside { get; set; }
        protected bool isPointerDown { get; set; }

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        // A disabled CanvasGroup above this object blocks it, up to one that ignores its parents.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable)
                    {
                        return false;
                    }
                    if (g.ignoreParentGroups)
                    {
                        return true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A press here only marks the pointer as down, while Unity's Selectable also makes an
        /// interactable object the selected one.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                isPointerDown = true;
            }
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                isPointerDown = false;
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
            {
                m_OnClick.Invoke();
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
        public float flexibleWidth = -1f;
        public float flexibleHeight = -1f;
        public int layoutPriority = 1;

        internal override void StandInAwake()
        {
            RectTransform.Require(this);
        }
    }

    // Moves its content inside the view by drags, inertia and normalized positions; the content is held within the view.
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public bool inertia = true;
        public float decelerationRate = 0.135f;
        public Vector2 velocity;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        bool dragging;
        Vector2 prevPosition;

        protected RectTransform viewRect
        {
            get { return viewport != null ? viewport : (RectTransform)transform; }
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalized(0); }
            set { SetNormalized(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalized(1); }
            set { SetNormalized(value, 1); }
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(GetNormalized(0), GetNormalized(1)); }
            set
            {
                SetNormalized(value.x, 0);
                SetNormalized(value.y, 1);
            }
        }

        internal override void StandInAwake()
        {
            RectTransform.Require(this);
        }

        /// <summary>
        /// No scroll-wheel handler exists here, while Unity's ScrollRect also implements
        /// IScrollHandler. Here only drags, inertia and the normalized positions move the content.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive())
            {
                velocity = Vector2.zero;
                dragging = true;
            }
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (dragging && eventData.button == PointerEventData.InputButton.Left && IsActive())
            {
                // The content moves by the raw pointer delta here, with no change from screen
                // space to the view's local space. Unity follows the pointer's position in local
                // space, so on a scaled canvas a drag moves the content at a different rate here.
                Move(eventData.delta);
            }
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                dragging = false;
            }
        }

        protected virtual void LateUpdate()
        {
            if (content == null)
            {
                return;
            }
            var dt = Time.unscaledDeltaTime;
            var pos = content.anchoredPosition;
            if (dragging && inertia && dt > 0f)
            {
                velocity = Vector2.Lerp(velocity, (pos - prevPosition) / dt, dt * 10f);
            }
            else if (!dragging)
            {
                for (var i = 0; i < 2; i++)
                {
                    velocity[i] *= Mathf.Pow(decelerationRate, dt);
                    if (!inertia || Mathf.Abs(velocity[i]) < 1f)
                    {
                        velocity[i] = 0f;
                    }
                }
                Move(velocity * dt);
            }
            pos = content.anchoredPosition;
            if (pos != prevPosition)
            {
                prevPosition = pos;
                onValueChanged.Invoke(normalizedPosition);
            }
        }

        /// <summary>
        /// Content is pulled back inside the view on every move here, like Unity's Clamped movement
        /// type. Unity's default Elastic type lets the content overshoot and spring back, which
        /// never happens here. Velocity on a clamped axis drops to zero.
        /// </summary>
        void Move(Vector2 delta)
        {
            if (!horizontal)
            {
                delta.x = 0f;
            }
            if (!vertical)
            {
                delta.y = 0f;
            }
            Bounds(out var viewMin, out var viewSize, out var contentMin, out var contentSize);
            for (var i = 0; i < 2; i++)
            {
                var min = contentMin[i] + delta[i];
                var minOffset = viewMin[i] - min;
                var maxOffset = viewMin[i] + viewSize[i] - (min + contentSize[i]);
                var offset = minOffset < -0.001f ? minOffset : maxOffset > 0.001f ? maxOffset : 0f;
                if (offset != 0f)
                {
                    delta[i] += offset;
                    velocity[i] = 0f;
                }
            }
            if (delta.x != 0f || delta.y != 0f)
            {
                content.anchoredPosition += delta;
            }
        }

        float GetNormalized(int i)
        {
            Bounds(out var viewMin, out var viewSize, out var contentMin, out var contentSize);
            if (contentSize[i] - viewSize[i] <= 0.0001f)
            {
                return viewMin[i] > contentMin[i] ? 1f : 0f;
            }
            return (viewMin[i] - contentMin[i]) / (contentSize[i] - viewSize[i]);
        }

        void SetNormalized(float value, int i)
        {
            if (content == null)
            {
                return;
            }
            Bounds(out var viewMin, out var viewSize, out var contentMin, out var contentSize);
            var newMin = viewMin[i] - value * (contentSize[i] - viewSize[i]);
            var pos = content.anchoredPosition;
            var target = pos[i] + newMin - contentMin[i];
            if (Mathf.Abs(pos[i] - target) > 0.01f)
            {
                pos[i] = target;
                content.anchoredPosition = pos;
                velocity[i] = 0f;
            }
        }

        // The view's rect and the content's bounds in the view's space; content smaller than the view counts as the view's size.
        void Bounds(out Vector2 viewMin, out Vector2 viewSize, out Vector2 contentMin, out Vector2 contentSize)
        {
            var view = viewRect;
            var vr = view.rect;
            viewMin = vr.min;
            viewSize = vr.size;
            contentMin = contentSize = Vector2.zero;
            if (content == null)
            {
                return;
            }
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = view.InverseTransformPoint(corners[0]);
            var max = min;
            for (var k = 1; k < 4; k++)
            {
                Vector2 p = view.InverseTransformPoint(corners[k]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            contentMin = min;
            contentSize = max - min;
            for (var i = 0; i < 2; i++)
            {
                var excess = viewSize[i] - contentSize[i];
                if (excess > 0f)
                {
                    contentMin[i] -= excess * content.pivot[i];
                    contentSize[i] = viewSize[i];
                }
            }
        }
    }
}
