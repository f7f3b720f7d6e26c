/*
 * Draws the banner's lettering as textured quads cut from the plugin font's atlas, which
 * mainTexture hands to the UI renderer, falling back to a white texture when no font is loaded.
 * OnPopulateMesh reads the same timeline as the shape graphic and uses its left anchor so the
 * words stay on the bar, then Draw lays each string out left to right, revealing letters one after
 * another.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner
{
    internal sealed class TriggerBannerText : MaskableGraphic
    {
        private static readonly Color Line = new Color(1f, 0.94509804f, 0.73333335f);
        private static readonly Color Orange = new Color(0.95686275f, 0.6313726f, 0.41960785f);
        private static readonly Color Blue = new Color(0.55f, 0.85f, 1.000f);

        internal TriggerKillBannerView View;

        public override Texture mainTexture => Plugin.FontAsset == null ? Texture2D.whiteTexture : Plugin.FontAsset.Atlas;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            TriggerFont font = Plugin.FontAsset;
            if (!View || font == null)
            {
                return;
            }

            float t, wipe, alpha, slide;
            View.Timeline(out t, out wipe, out alpha, out slide);
            float left = -280f + slide; // the banner's own 1080p anchor, shared with the shapes

            // Title letters start revealing 0.07s after the refresh, 18ms apart; the subtitle
            // starts at 0.12s, 8ms apart.
            Draw(vh, font, "TARGET ELIMINATED", left + 66f, 0f, 34f, 3.5f, Line, alpha, t - 0.07f, 0.018f, true);
            Draw(vh, font, "WEAK POINT // CRITICAL", left + 20f, 51f, 15f, 2.5f, Orange, alpha * 0.95f, t - 0.12f, 0.008f, false);

            // The multiplier shows from the second kill on.
            if (View.Count > 1)
            {
                float pop = 1f + 0.35f * Mathf.Clamp01(1f - (Time.unscaledTime - View.Pop) / 0.18f);
                // Passing t = 1 with no stagger shows the multiplier fully at once; its size peaks
                // at 30 * 1.35 = 40.5 right after a new kill.
                Draw(vh, font, "X" + View.Count, left + 560f - 46f, 0f, 30f * pop, 1f, Blue, alpha, 1f, 0f, true);
            }
        }

        private static void Draw(VertexHelper vh, TriggerFont font, string s, float x, float y,
            float size, float spacing, Color tint, float alpha, float t, float stagger, bool center)
        {
            float k = size / font.EmSize;
            float topY = y + 42f * k;     // top of the line, 42 font units above y
            for (int i = 0; i < s.Length; i++)
            {
                // An unrecognised glyph costs the letter, not everything after it.
                if (!font.TryGet(s[i], out TriggerFont.Glyph glyph)
                    && !font.TryGet(char.ToLowerInvariant(s[i]), out glyph))
                {
                    x += size * 0.3f;
                    continue;
                }

                // Letter i begins at i * stagger and finishes 0.12s later; title letter 5 at t -
                // 0.07 = 0.15 gives (0.15 - 0.09) / 0.12 = 0.5, eased to 0.875. Without stagger
                // the letter is simply on once t reaches 0.
                float f = stagger > 0f ? TriggerKillBannerView.EaseOut((t - i * stagger) / 0.12f)
                    : t >= 0f ? 1f : 0f;
                if (f > 0f && glyph.Visible)
                {
                    float slide = (1f - f) * 10f; // up to 10 units, over the first 120ms
                    float gx0 = x + slide + glyph.Offset.x * k;
                    float gy1 = topY - glyph.Offset.y * k;
                    float gx1 = gx0 + glyph.Size.x * k;
                    float gy0 = gy1 - glyph.Size.y * k;
                    // Letters start white and settle into the tint as f reaches 1, fading in
                    // together with it.
                    Color tinted = Color.Lerp(Color.white, tint, f);
                    tinted.a = Mathf.Clamp01(alpha * f);
                    Color32 col = tinted;
                    int v = vh.currentVertCount;
                    vh.AddVert(new Vector3(gx0, gy0), col, new Vector2(glyph.Uv.xMin, glyph.Uv.yMin));
                    vh.AddVert(new Vector3(gx0, gy1), col, new Vector2(glyph.Uv.xMin, glyph.Uv.yMax));
                    vh.AddVert(new Vector3(gx1, gy1), col, new Vector2(glyph.Uv.xMax, glyph.Uv.yMax));
                    vh.AddVert(new Vector3(gx1, gy0), col, new Vector2(glyph.Uv.xMax, glyph.Uv.yMin));
                    vh.AddTriangle(v, v + 1, v + 2);
                    vh.AddTriangle(v, v + 2, v + 3);
                }
                // Invisible glyphs such as spaces still advance; spacing is added unscaled, in
                // canvas units.
                x += glyph.Advance * k + spacing;
            }
        }
    }
}
