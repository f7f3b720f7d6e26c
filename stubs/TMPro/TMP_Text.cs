// Stand-in for TextMeshPro's TMP_Text, TextMeshProUGUI and alignment options (plain, written from the plugin's calls; not TextMeshPro's code).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left, Center, Right, Justified, Flush, Geometry }
    public enum VerticalAlignmentOptions { Top, Middle, Bottom, Baseline, Geometry, Capline }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected HorizontalAlignmentOptions m_HorizontalAlignment = HorizontalAlignmentOptions.Left;
        [SerializeField] protected VerticalAlignmentOptions m_VerticalAlignment = VerticalAlignmentOptions.Top;

        public virtual string text { get => m_text; set { m_text = value; SetVerticesDirty(); } }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; SetVerticesDirty(); } }
        public HorizontalAlignmentOptions horizontalAlignment { get => m_HorizontalAlignment; set { m_HorizontalAlignment = value; SetVerticesDirty(); } }
        public VerticalAlignmentOptions verticalAlignment { get => m_VerticalAlignment; set { m_VerticalAlignment = value; SetVerticesDirty(); } }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }

        // The stand-in has no font assets: a text has no glyph geometry of its own.
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text { }
}
