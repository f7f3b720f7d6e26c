// Stand-in for Unity UI's Graphic and MaskableGraphic (plain, written from the plugin's calls; not Unity's code).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;

        /// <summary>
        /// The mesh is marked dirty here even when the color is unchanged; Unity's Graphic does so
        /// only when the color changes.
        /// </summary>
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material defaultMaterial => Canvas.GetDefaultCanvasMaterial();
        public virtual Material material { get => m_Material ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Texture mainTexture => s_WhiteTexture;
        public RectTransform rectTransform => transform as RectTransform;

        // Stand-in only: the mesh of the last rebuild, for inspection.
        public VertexHelper Populated { get; private set; }

        public virtual void SetVerticesDirty()
        {
            if (IsActive()) Host.MarkDirty(this);
        }

        internal void Rebuild()
        {
            if (!this || !IsActive()) return;
            Populated ??= new VertexHelper();
            Populated.Clear();
            OnPopulateMesh(Populated);
        }

        protected override void OnEnable() => SetVerticesDirty();
        protected override void OnDisable() => Populated?.Clear();

        protected virtual void OnPopulateMesh(VertexHelper vh) => DrawQuad(vh, Vector2.zero, Vector2.one);

        internal void DrawQuad(VertexHelper vh, Vector2 uvMin, Vector2 uvMax)
        {
            // The plain rect is used here; Unity's default mesh takes GetPixelAdjustedRect, which
            // snaps to pixels on a pixel-perfect canvas.
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(uvMin.x, uvMin.y));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(uvMin.x, uvMax.y));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(uvMax.x, uvMax.y));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(uvMax.x, uvMin.y));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] private bool m_Maskable = true;

        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }
}
