// Stand-in for Unity UI's Image, RawImage and Mask (plain, written from the plugin's calls; not Unity's code).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        private Sprite m_OverrideSprite;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetVerticesDirty(); } }
        public Sprite overrideSprite { get => activeSprite; set { m_OverrideSprite = value; SetVerticesDirty(); } }
        Sprite activeSprite => m_OverrideSprite ? m_OverrideSprite : m_Sprite;
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public override Texture mainTexture => activeSprite ? activeSprite.texture : s_WhiteTexture;

        /// <summary>
        /// This draws the whole sprite as one quad whatever fillAmount is; Unity's Image has image
        /// types, and a Filled image draws only its filled part.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Sprite s = activeSprite;
            if (!s)
            {
                base.OnPopulateMesh(vh);
                return;
            }
            Vector2 min = Vector2.one, max = Vector2.zero;
            foreach (Vector2 uv in s.uv)
            {
                min = new Vector2(Mathf.Min(min.x, uv.x), Mathf.Min(min.y, uv.y));
                max = new Vector2(Mathf.Max(max.x, uv.x), Mathf.Max(max.y, uv.y));
            }
            DrawQuad(vh, min, max);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture { get => m_Texture; set { m_Texture = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Texture ? m_Texture : s_WhiteTexture;
    }

    public class Mask : UIBehaviour
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
    }
}
