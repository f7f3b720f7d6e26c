/*
 * Draws a chamfered panel for a UI element entirely from generated mesh geometry: a dark octagonal
 * fill, three nested faint orange octagons, a wide soft outline under a thin bright one, a short
 * tick near each corner and a small arrow to the left. OnPopulateMesh keeps the VertexHelper in a
 * field while it runs, so the shape helpers Chamfer, Outline, Seg and Tri can append vertices and
 * triangles to it. Paint multiplies every tint by the graphic's own color. A sibling icon is found
 * by name when none is assigned, and it is held at unit scale each frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner {
    public sealed class TriggerBoostGraphic : MaskableGraphic {
        /// <summary>
        /// The code that builds the icon sets this; if it is still unset when enabled, OnEnable
        /// looks for a sibling named TriggerBoostIcon.
        /// </summary>
        internal RectTransform Icon;
        /// <summary>
        /// Non-null only during OnPopulateMesh; every drawing helper writes into it.
        /// </summary>
        VertexHelper vh;
        static readonly Color Panel = new Color(.075f, .09f, .105f);
        static readonly Color Orange = new Color(.95686275f, .6313726f, .41960785f);
        static readonly Color Line = new Color(1f, .94509804f, .73333335f);

        protected override void OnEnable() {
            raycastTarget = false; maskable = false;
            base.OnEnable();
            if (!Icon && transform.parent) Icon = transform.parent.Find("TriggerBoostIcon") as RectTransform;
        }
        void LateUpdate() {
            // Runs after Update, and writes only when the scale differs, so a steady icon is left
            // alone.
            if (Icon && Icon.localScale != Vector3.one) Icon.localScale = Vector3.one;
        }
        protected override void OnPopulateMesh(VertexHelper helper) {
            helper.Clear();
            Rect r = rectTransform.rect;
            // Rects under 8 units on either side produce an empty mesh.
            if (r.width < 8f || r.height < 8f) return;
            vh = helper;
            // The corner cut is 16% of the shorter side, e.g. a 100x60 rect cuts 9.6 units at each
            // corner.
            float c = Mathf.Min(r.width, r.height) * .16f;
            Chamfer(r, c, Panel, .72f);
            for (int i = 0; i < 3; i++) {
                // The inset grows by 10% of the width per ring (12%, 22%, 32%) and is applied to
                // both axes, so on a 100-wide rect the third ring sits 32 units in; alpha rises
                // from .035 to .075.
                float inset = r.width * (.12f + i * .1f);
                Rect sq = new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset);
                Chamfer(sq, c * .6f, Orange, .035f + .02f * i);
            }
            Outline(r, c, 4.5f, Orange, .14f);
            Outline(r, c, 1.4f, Orange, .95f);
            float tick = c * .9f;
            foreach (Vector2 p in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin),
                                          new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) }) {
                // The signs point from each corner into the rect, so ticks run inward along x,
                // start 2 units past the chamfer, and sit 3 units outside the top or bottom edge.
                float sx = p.x == r.xMin ? 1f : -1f, sy = p.y == r.yMin ? 1f : -1f;
                Vector2 a = p + new Vector2(sx * (c + 2f), sy * -3f);
                Seg(a, a + new Vector2(sx * tick, 0f), 1.4f, Line, .9f);
            }
            // A right-pointing arrow 6 units left of the left edge, centred vertically.
            Tri(new Vector2(r.xMin - 6f, r.center.y), 4f, Vector2.right, Orange, .9f);
            vh = null;
        }
        /// <summary>
        /// The eight octagon points run counter-clockwise from the bottom edge, and each corner is
        /// cut back by c along both edges.
        /// </summary>
        Vector2[] Corners(Rect r, float c) => new[] {
            new Vector2(r.xMin+c,r.yMin), new Vector2(r.xMax-c,r.yMin), new Vector2(r.xMax,r.yMin+c), new Vector2(r.xMax,r.yMax-c),
            new Vector2(r.xMax-c,r.yMax), new Vector2(r.xMin+c,r.yMax), new Vector2(r.xMin,r.yMax-c), new Vector2(r.xMin,r.yMin+c) };
        void Chamfer(Rect r, float c, Color tint, float alpha) {
            Vector2[] p = Corners(r, c); Color32 o = Paint(tint, alpha); int b = vh.currentVertCount;
            vh.AddVert(r.center, o, Vector2.zero); foreach (var v in p) vh.AddVert(v, o, Vector2.zero);
            // Triangle fan: the centre vertex is at index b, followed by the eight corners; the
            // modulo closes the last triangle back to the first corner.
            for (int i = 0; i < p.Length; i++) vh.AddTriangle(b, b + 1 + i, b + 1 + (i + 1) % p.Length);
        }
        void Outline(Rect r, float c, float width, Color tint, float alpha) {
            Vector2[] p = Corners(r, c);
            for (int i = 0; i < p.Length; i++) Seg(p[i], p[(i + 1) % p.Length], width, tint, alpha);
        }
        void Seg(Vector2 a, Vector2 b, float width, Color tint, float alpha) {
            Vector2 d = b - a; if (d.sqrMagnitude < .0001f) return;
            // Both ends are offset by half the width along the perpendicular to form a
            // two-triangle quad; segments shorter than 0.01 units are skipped rather than
            // normalizing a near-zero vector.
            Vector2 n = new Vector2(-d.y, d.x).normalized * (width * .5f); Color32 o = Paint(tint, alpha); int i = vh.currentVertCount;
            vh.AddVert(a + n, o, Vector2.zero); vh.AddVert(b + n, o, Vector2.zero); vh.AddVert(b - n, o, Vector2.zero); vh.AddVert(a - n, o, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }
        void Tri(Vector2 p, float s, Vector2 dir, Color tint, float alpha) {
            // The tip is at p + dir*s and the base corners are 0.8*s to each side of p; dir is not
            // normalized, so its length scales the shape.
            Vector2 sd = new Vector2(-dir.y, dir.x) * (s * .8f); Color32 o = Paint(tint, alpha); int i = vh.currentVertCount;
            vh.AddVert(p + dir * s, o, Vector2.zero); vh.AddVert(p + sd, o, Vector2.zero); vh.AddVert(p - sd, o, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
        }
        /// <summary>
        /// The tint's own alpha is replaced by the clamped alpha times the graphic color's alpha.
        /// </summary>
        Color32 Paint(Color tint, float alpha) { Color x = tint * color; x.a = Mathf.Clamp01(alpha) * color.a; return x; }
    }
}
