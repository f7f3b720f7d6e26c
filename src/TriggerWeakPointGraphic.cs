/*
 * Draws a triangular lock-on reticle as UI geometry and hides the stock images under the same
 * visualizer root. OnEnable finds that root, one level above a "Scaler" parent, and records the
 * start time. LateUpdate hides the native images, eases the aimed value toward whether "Center" is
 * active, and marks the mesh dirty every frame. OnPopulateMesh then rebuilds the shapes from the
 * elapsed time through Triangle, Seg and Filled, which write into the helper held in vh. Attach
 * adds one stretched instance under a visualizer.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner
{
    /// <summary>
    /// The weak-point read-out: a small locking triangle around the target.
    /// </summary>
    public sealed class TriggerWeakPointGraphic : MaskableGraphic
    {
        private static readonly Color Line = new Color(1f, 0.94509804f, 0.73333335f);
        private static readonly Color Orange = new Color(0.95686275f, 0.6313726f, 0.41960785f);

        private const float LockTime = 0.2f;

        /// <summary>
        /// Unscaled time of the last enable; every animation phase is measured from it, so
        /// re-enabling replays the lock-in.
        /// </summary>
        private float born;
        private float aimed;
        private Image[] natives;
        private GameObject center;
        private bool light;
        private VertexHelper vh;

        protected override void OnEnable()
        {
            raycastTarget = false;
            // Set before base.OnEnable so the graphic registers without raycasting or masking.
            maskable = false;
            base.OnEnable();
            born = Time.unscaledTime;
            var root = transform.parent;
            // Attach parents this under "Scaler" when one exists, so the real root is one level
            // higher.
            if (root && root.name == "Scaler" && root.parent) root = root.parent;
            if (root)
            {
                // Includes inactive images, so ones that get switched on later are hidden too.
                natives = root.GetComponentsInChildren<Image>(true);
                var c = root.Find("Center");
                center = c ? c.gameObject : null;
                light = root.name.Contains("Light");
            }
        }

        private void LateUpdate()
        {
            // Runs every frame, so images re-enabled elsewhere are turned off again.
            if (natives != null)
                foreach (var im in natives)
                    if (im && im.enabled) im.enabled = false;
            var t = center && center.activeInHierarchy ? 1f : 0f;
            // eases the aimed state in and out over 80 ms
            aimed = Mathf.MoveTowards(aimed, t, Time.unscaledDeltaTime / 0.08f);
            // The shape depends on time, so the mesh is rebuilt each frame.
            SetVerticesDirty();
        }

        private static float EaseOut(float x)
        {
            // Cubic ease-out: 0.5 maps to 0.875.
            x = Mathf.Clamp01(x);
            return 1f - (1f - x) * (1f - x) * (1f - x);
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            // Triangle, Seg and Filled read vh, so it is only valid during this call.
            vh = helper;
            var a = rectTransform.rect.center;
            var wall = Time.unscaledTime - born;
            var s = EaseOut(wall / LockTime);
            // 40% of the shorter side, clamped to 7..44. A 50×30 rect gives 12, then th ≈ 1.09.
            var r = Mathf.Clamp(Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.4f, 7f, 44f);
            var th = Mathf.Clamp(r / 11f, 0.8f, 1.5f);
            // Shrinks from 1.6r to r while locking, and a further 12% once aimed.
            var gap = r * Mathf.Lerp(1.6f, 1f, s) * (1f - 0.12f * aimed);
            var angle = Mathf.Lerp(120f, 0f, s);
            var alpha = Mathf.Clamp01(wall / 0.12f);
            // White flash that starts when the lock completes and fades over 0.18 s.
            var hold = wall > LockTime ? Mathf.Clamp01(1f - (wall - LockTime) / 0.18f) : 0f;
            var line = light ? Orange : Line;
            var tint = Color.Lerp(line, Color.white, hold);
            // the impact ring flashes once at the end of the lock-in: size 1.0 -> 1.5,
            // alpha 0.55 -> 0 over 0.25 s
            var ring = (wall - LockTime) / 0.25f;
            // At wall 0.325, ring is 0.5, so size is 1.25 gap at alpha 0.275. It is drawn at the
            // settled angle 0.
            if (ring > 0f && ring < 1f)
                Triangle(a, gap * Mathf.Lerp(1f, 1.5f, ring), 0f, 1.2f * th, line, 0.55f * (1f - ring));
            // Halo alpha pulses between 0.06 and 0.14.
            var halo = 0.10f + 0.04f * Mathf.Sin(Time.unscaledTime * 6f);
            Triangle(a, gap, angle, 4.5f * th, line, halo * alpha);
            Triangle(a, gap, angle, 1.6f * th, tint, 0.95f * alpha);
            // Three outward ticks, from gap + 2.5 th to gap + 6.5 th beyond each corner.
            for (var i = 0; i < 3; i++)
            {
                var o = Corner(i, angle);
                Seg(a + o * (gap + 2.5f * th), a + o * (gap + 6.5f * th), 1.4f * th, Orange,
                    0.9f * alpha);
            }
            var core = r * Mathf.Lerp(0.22f, 0.32f, aimed);
            // Drawn last, so it sits over the outline.
            Filled(a, core, angle,
                Color.Lerp(Orange, Color.white, aimed * 0.6f), Mathf.Lerp(0.7f, 1f, aimed) * alpha);
            vh = null;
        }

        private static Vector2 Corner(int i, float angle)
        {
            // At angle 0 the corners sit at −90°, 30° and 150°.
            var rad = (-90f + i * 120f + angle) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
        }

        private void Triangle(Vector2 c, float size, float angle, float width, Color tint, float alpha)
        {
            for (var i = 0; i < 3; i++)
                Seg(c + Corner(i, angle) * size, c + Corner((i + 1) % 3, angle) * size, width, tint, alpha);
        }

        private void Filled(Vector2 c, float size, float angle, Color tint, float alpha)
        {
            var col = Paint(tint, alpha);
            var i0 = vh.currentVertCount;
            for (var i = 0; i < 3; i++)
                vh.AddVert(c + Corner(i, angle) * size, col, Vector2.zero);
            vh.AddTriangle(i0, i0 + 1, i0 + 2);
        }

        private void Seg(Vector2 a, Vector2 b, float width, Color tint, float alpha)
        {
            if (alpha <= 0f) return;
            var d = b - a;
            if (d.sqrMagnitude < 0.0001f) return;
            // n offsets the quad sideways by half the width. e pushes both ends out by the same
            // amount, so segments overlap at triangle corners with no notch.
            var n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            var e = d.normalized * (width * 0.5f);
            var col = Paint(tint, alpha);
            var i0 = vh.currentVertCount;
            vh.AddVert(a - e + n, col, Vector2.zero);
            vh.AddVert(b + e + n, col, Vector2.zero);
            vh.AddVert(b + e - n, col, Vector2.zero);
            vh.AddVert(a - e - n, col, Vector2.zero);
            vh.AddTriangle(i0, i0 + 1, i0 + 2);
            vh.AddTriangle(i0, i0 + 2, i0 + 3);
        }

        // The element's own colour times the given tint, with the given alpha scaled by the element's alpha
        private Color32 Paint(Color tint, float alpha)
        {
            var c = tint * color;
            c.a = Mathf.Clamp01(alpha) * color.a;
            return c;
        }

        internal static void Attach(GameObject visualizer)
        {
            // Skips a missing visualizer and one that already has this graphic, even inactive, so
            // repeated calls add nothing.
            if (!visualizer || visualizer.GetComponentInChildren<TriggerWeakPointGraphic>(true)) return;
            var go = new GameObject("TriggerWeakPoint",
                typeof(RectTransform), typeof(CanvasRenderer)) { layer = visualizer.layer };
            var rt = (RectTransform)go.transform;
            var t = visualizer.transform.Find("Scaler") ?? visualizer.transform;
            rt.SetParent(t, false);
            // Stretches to fill the parent, so the reticle radius follows the parent's rect.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // last child: drawn over its siblings
            rt.SetAsLastSibling();
            // White leaves Paint's tints unchanged.
            go.AddComponent<TriggerWeakPointGraphic>().color = Color.white;
        }
    }
}
