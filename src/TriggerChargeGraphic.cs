/*
 * Draws a meter as generated mesh geometry in one of three styles, chosen from the names of its
 * own transform and its ancestors: a segmented vertical bar while charging, the same bar fully lit
 * and pulsing when ready, and a ring of ticks with an orbiting marker when offline. Progress is
 * read by reflection from the first image of the nearest parent ImageFillController. LateUpdate
 * marks the vertices dirty every frame, so OnPopulateMesh rebuilds the mesh each frame from the
 * current progress and unscaled time. Drawing helpers append into the VertexHelper, which is
 * stored only while the mesh is being populated.
 */
using System;
using System.Reflection;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner {
    public sealed class TriggerChargeGraphic : MaskableGraphic {
        static readonly Color Line = new Color(1f, .94509804f, .73333335f), Gold = new Color(1f, .9019608f, .63529414f), Orange = new Color(.95686275f, .6313726f, .41960785f);
        /// <summary>
        /// The fields are looked up by reflection, including non-public ones; a failed lookup
        /// leaves the field null and Progress falls back to the mode defaults.
        /// </summary>
        static readonly FieldInfo ImagesField = typeof(ImageFillController).GetField("images", Flags);
        static readonly FieldInfo ScalarField = typeof(ImageFillController).GetField("fillScalar", Flags);
        /// <summary>
        /// The values stored in mode; -1 means Resolve has not run yet.
        /// </summary>
        const int Charging=0, Ready=1, Offline=2;
        const BindingFlags Flags = BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;
        ImageFillController fill; VertexHelper vh; int mode = -1;
        protected override void OnEnable() {
            raycastTarget = false; maskable = false; base.OnEnable(); Resolve();
        }
        void Resolve() {
            fill = GetComponentInParent<ImageFillController>();
            mode = Charging;
            // Walks from this transform up to the root; the nearest name containing Offline or
            // Ready decides the mode, with Offline tested first at each level, and otherwise the
            // mode is Charging.
            for (Transform t = transform; t; t = t.parent) {
                if (t.name.Contains("Offline")) { mode = Offline; return; }
                if (t.name.Contains("Ready")) { mode = Ready; return; }
            }
        }
        /// <summary>
        /// Forces a rebuild every frame so the pulse, rotation and progress animate.
        /// </summary>
        void LateUpdate() => SetVerticesDirty();
        float Progress() {
            var images = fill && ImagesField != null ? ImagesField.GetValue(fill) as Image[] : null;
            if (images != null && images.Length > 0 && images[0]) {
                // The fill amount is divided by the controller's scalar, e.g. fillAmount 0.3 with
                // scalar 0.6 gives 0.5; a non-positive scalar leaves the amount as it is, and the
                // result is clamped to 0..1.
                float div = ScalarField != null ? (float)ScalarField.GetValue(fill) : 1f;
                return Mathf.Clamp01(div > 0f ? images[0].fillAmount / div : images[0].fillAmount);
            }
            // With no readable image, Ready shows full and the other modes show empty.
            if (mode == Ready) return 1f;
            return 0f;
        }
        protected override void OnPopulateMesh(VertexHelper helper) {
            // mode stays -1 until Resolve runs, so a rebuild that comes first resolves here.
            helper.Clear(); if (mode < 0) Resolve();
            Rect r = rectTransform.rect; if (r.width <= 1f || r.height <= 1f) return;
            vh = helper; float t = Progress(), time = Time.unscaledTime;
            if (mode == Offline) Ring(r, t, time); else Bar(r, t, mode == Ready, time);
            vh = null;
        }
        void Bar(Rect r, float t, bool ready, float time) {
            float xa = r.xMin, xb = r.xMax, y0 = r.yMin, y1 = r.yMax, w = 1.4f, cut = 6f;
            // Clipped trapezoid frame.
            for (int side = 0; side < 2; side++) {
                float x = side == 0 ? xa : xb, sx = side == 0 ? 1f : -1f;
                Seg(new Vector2(x + sx * cut, y1), new Vector2(x, y1 - cut), w, Line, .9f, true);
                Seg(new Vector2(x, y1 - cut), new Vector2(x, y0 + cut), w, Line, .9f, true);
                Seg(new Vector2(x, y0 + cut), new Vector2(x + sx * cut, y0), w, Line, .9f, true);
            }
            // Short 8-unit orange accents extend from the top-left cut and end at the bottom-right
            // cut, with no glow.
            Seg(new Vector2(xa + cut, y1), new Vector2(xa + cut + 8f, y1), w, Orange, .8f, false);
            Seg(new Vector2(xb - cut - 8f, y0), new Vector2(xb - cut, y0), w, Orange, .8f, false);

            // Rungs stop 12 units in from the top and bottom; when ready, the pulse swings between
            // .6 and 1.0 at 7 radians per second and scales the lit alpha of .95.
            float top = y1 - 12f, bottom = y0 + 12f, pulse = ready ? .8f + .2f * Mathf.Sin(time * 7f) : 1f;
            const int segments = 16;
            // lit counts the filled rungs, with a fraction at the edge: t = 0.4 gives 6.4, so
            // rungs 0-5 are full, rung 6 is 40% lit and the rest stay at .16 alpha.
            float lit = ready ? segments : t * segments;
            for (int i = 0; i < segments; i++) {
                // Every fourth rung is longer (10-unit inset) and thicker; insets are capped at
                // 30% of the bar width, so each rung spans at least 40% of a narrow bar.
                float y = Mathf.Lerp(bottom, top, i / (float)(segments - 1)), inset = i % 4 == 0 ? 10f : 16f;
                inset = Mathf.Min(inset, (xb - xa) * .3f);
                float local = Mathf.Clamp01(lit - i), alpha = Mathf.Lerp(.16f, .95f * pulse, local);
                // Lit rungs use the pale line color with glow, and unlit ones use gold without
                // glow.
                Seg(new Vector2(xa + inset, y), new Vector2(xb - inset, y), i % 4 == 0 ? 1.6f : 1.1f,
                    local > 0f ? Line : Gold, alpha, local > 0f);
            }
            // The pointer follows the height of the lit fill and is pinned to the top rung when
            // ready.
            float pointer = ready ? top : Mathf.Lerp(bottom, top, Mathf.Clamp01(lit / segments));
            Triangle(new Vector2(xa - 9f, pointer), 5f, Vector2.right, Orange, .9f);
            if (ready) {
                // In ready mode a gauge 6 units below the frame splits at t into a thick, glowing
                // part and a faint remainder.
                float g = Mathf.Lerp(xa + 2f, xb - 2f, t);
                Seg(new Vector2(xa + 2f, y0 - 6f), new Vector2(g, y0 - 6f), 2f, Orange, .9f, true);
                Seg(new Vector2(g, y0 - 6f), new Vector2(xb - 2f, y0 - 6f), 1f, Orange, .18f, false);
            }
        }
        void Ring(Rect r, float t, float time) {
            // The ring radius is 36% of the shorter side; the loop below draws an L-shaped 8-unit
            // bracket at each rect corner.
            Vector2 c = r.center; float radius = Mathf.Min(r.width, r.height) * .36f, cut = 8f, w = 1.4f;
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) {
                float px = x==0?r.xMin:r.xMax, py = y==0?r.yMin:r.yMax, sx = x==0?1f:-1f, sy = y==0?1f:-1f;
                Seg(new Vector2(px,py+sy*cut), new Vector2(px,py), w, Orange, .85f, true);
                Seg(new Vector2(px,py), new Vector2(px+sx*cut,py), w, Orange, .85f, true);
            }
            const int ticks = 28;
            for (int i = 0; i < ticks; i++) {
                // Ticks start at the top (π/2) and go clockwise, and each one lights as t passes
                // its share: t = 0.5 fully lights ticks 0-13 of 28. Every seventh tick, one per
                // quarter, is major, so it is longer and thicker.
                float a = Mathf.PI * .5f - Mathf.PI * 2f * i / ticks, local = Mathf.Clamp01(t * ticks - i);
                bool major = i % 7 == 0; Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Seg(c + d * (radius - (major?5f:3f)), c + d * (radius + (major?2f:1f)), major?1.5f:1.1f,
                    local > 0f ? Orange : Gold, Mathf.Lerp(.15f, .95f, local), local > 0f);
            }
            float inner = radius * .62f;
            for (int i = 0; i < 48; i++) {
                // The dashed inner circle is at 62% of the radius: 48 dashes, each covering 60% of
                // its 7.5-degree slot.
                float a = Mathf.PI * 2f * i / 48f, b = Mathf.PI * 2f * (i + .6f) / 48f;
                Seg(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * inner, c + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * inner,
                    1f, Line, .55f, false);
            }
            // The outer marker orbits clockwise at 3 radians per second, 7 units outside the ring,
            // and points inward.
            float r0 = -time * 3f; Vector2 dir = new Vector2(Mathf.Cos(r0), Mathf.Sin(r0));
            Triangle(c + dir * (radius + 7f), 4f, -dir, Line, .9f);
            Triangle(c + Vector2.down * 2f, 3f, Vector2.up, Orange, .8f);
        }
        void Seg(Vector2 a, Vector2 b, float width, Color tint, float alpha, bool glow) {
            // The glow is two wider, faint quads (4.5x width at .06 alpha and 2.5x at .12), drawn
            // first so the solid stroke lies on top.
            if (glow) { Quad(a, b, width * 4.5f, tint, .06f); Quad(a, b, width * 2.5f, tint, .12f); }
            Quad(a, b, width, tint, alpha);
        }
        void Quad(Vector2 a, Vector2 b, float width, Color tint, float alpha) {
            Vector2 d = b - a; if (d.sqrMagnitude < .0001f) return;
            Vector2 n = new Vector2(-d.y, d.x).normalized * (width * .5f); Color32 o = Paint(tint, alpha); int i = vh.currentVertCount;
            vh.AddVert(a+n, o, Vector2.zero); vh.AddVert(b+n, o, Vector2.zero); vh.AddVert(b-n, o, Vector2.zero); vh.AddVert(a-n, o, Vector2.zero);
            vh.AddTriangle(i,i+1,i+2); vh.AddTriangle(i,i+2,i+3);
        }
        void Triangle(Vector2 p, float size, Vector2 direction, Color tint, float alpha) {
            // The direction is normalized, so only its angle matters; a zero vector falls back to
            // pointing right.
            direction = direction.sqrMagnitude > 0f ? direction.normalized : Vector2.right;
            Vector2 side = new Vector2(-direction.y, direction.x) * (size * .8f); Color32 o = Paint(tint, alpha); int i = vh.currentVertCount;
            vh.AddVert(p+direction*size, o, Vector2.zero); vh.AddVert(p+side, o, Vector2.zero); vh.AddVert(p-side, o, Vector2.zero);
            vh.AddTriangle(i,i+1,i+2);
        }
        /// <summary>
        /// The tint's alpha is replaced by the given alpha times the graphic color's alpha.
        /// </summary>
        Color32 Paint(Color tint, float alpha) { Color x = tint * color; x.a = alpha * color.a; return x; }
    }
}
