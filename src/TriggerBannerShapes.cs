/*
 * Builds the kill banner's flat-colour backdrop each time Unity repopulates this graphic's mesh:
 * OnPopulateMesh reads elapsed time, wipe, fade and slide from the view's Timeline, lays out
 * panel, bars, sweep lines, a triangle mark and a passing ribbon, and passes each piece to Para or
 * Tri. Those helpers append to the VertexHelper stored in vh, which is set only during
 * OnPopulateMesh, and later shapes draw over earlier ones.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner
{
    internal sealed class TriggerBannerShapes : MaskableGraphic
    {
        internal TriggerKillBannerView View;

        // A single parallelogram per bar.
        private const float Skew = 0.21f;
        private static readonly Color Panel = new Color(0.06f, 0.07f, 0.085f);
        private static readonly Color Orange = new Color(0.95686275f, 0.6313726f, 0.41960785f);
        private static readonly Color Line = new Color(1f, 0.94509804f, 0.73333335f);
        private static readonly Color Blue = new Color(0f, 0.6666667f, 1f);

        private VertexHelper vh;

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            if (!View)
            {
                return;
            }

            vh = helper;
            float t, wipe, alpha, slide;
            View.Timeline(out t, out wipe, out alpha, out slide);

            // Scale bump after a multiplier increment: 1.06 at the moment of Pop, falling linearly
            // to 1 over 0.15s, so 1.03 at 0.075s and 1 while Pop is still -10.
            float pop = 1f + 0.06f * Mathf.Clamp01(1f - (Time.unscaledTime - View.Pop) / 0.15f);

            float left = -280f + slide;           // the banner's own 1080p anchor
            float top = -29f;
            // Bar width grows with the wipe, so at wipe 0 the width-scaled pieces have zero width
            // and Para skips them.
            float barW = 560f * wipe;

            Para(left + 6f, top - 6f, barW, 58f, Color.black, alpha * 0.35f); // drop shadow
            Para(left, top, barW, 58f, Panel, alpha * 0.86f);
            Para(left - 18f, top, 12f, 58f, Orange, alpha);
            if (wipe < 1f) // bright edge tracking the advancing bar
                Para(left + barW - 4f, top, 4f, 58f, Color.white, alpha * 0.9f);
            Para(left - 18f, top + 58f + 5f, 600f * wipe, 2f, Line, alpha * 0.9f); // sweep, leading
            Para(left + 40f, top - 7f, 540f * wipe, 2f, Line, alpha * 0.55f);      // sweep, trailing
            Para(left + 560f * wipe - 70f, top - 7f, 50f * wipe, 2f, Blue, alpha); // blue gate

            float px = left + 34f;
            float py = 0f;
            float pr = 17f * pop * wipe;
            Tri(new Vector2(px, py), pr, Orange, alpha);
            // A smaller triangle in the panel colour, nudged up 1.5 and drawn over the first,
            // leaves an orange outline.
            Tri(new Vector2(px, py + 1.5f), pr * 0.42f, Panel, alpha);

            // A light ribbon sweeps across the bar once the wipe is done.
            float ribbon = (t - 0.16f) / 0.35f;
            if (ribbon < 1f && ribbon > 0f)
            {
                // The ribbon runs from 0.16s to 0.51s after the refresh; at t = 0.335 it is 0.5,
                // so rx is left + 260 and the main strip's opacity is 0.06 times alpha.
                float rx = left + Mathf.Lerp(-40f, 560f, ribbon);
                Para(rx, top, 34f, 58f, Line, 0.12f * (1f - ribbon) * alpha);
                Para(rx + 40f, top, 10f, 58f, Line, 0.08f * (1f - ribbon) * alpha); // trailer
            }

            vh = null;
        }

        private void Para(float x, float y, float w, float h, Color tint, float a)
        {
            if (w <= 0f || a <= 0f)
            {
                return;
            }

            Color32 col = Paint(tint, a);
            // The top edge is shifted right by h * 0.21, e.g. 12.18 for a 58-tall bar, which gives
            // the slant.
            float skew = h * Skew;
            int i = vh.currentVertCount;
            vh.AddVert(new Vector3(x, y), col, Vector2.zero);
            vh.AddVert(new Vector3(x + skew, y + h), col, Vector2.zero);
            vh.AddVert(new Vector3(x + skew + w, y + h), col, Vector2.zero);
            vh.AddVert(new Vector3(x + w, y), col, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        private void Tri(Vector2 c, float s, Color tint, float a)
        {
            if (s <= 0f || a <= 0f)
            {
                return;
            }

            Color32 col = Paint(tint, a);
            int i = vh.currentVertCount;
            for (int k = 0; k < 3; k++)
            {
                float rad = (-90f + k * 120f) * Mathf.Deg2Rad;
                vh.AddVert(c + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * s, col, Vector2.zero);
            }

            vh.AddTriangle(i, i + 1, i + 2);
        }

        private Color32 Paint(Color tint, float a)
        {
            Color c = tint;
            c.a = Mathf.Clamp01(a);
            return c;
        }
    }
}
