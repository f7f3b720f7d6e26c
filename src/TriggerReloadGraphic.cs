/*
 * Draws a custom active-reload bar over the game's reload reticle. It reads the native
 * controller's private cursor, window and animator fields through reflection, hides the
 * controller's own Images, and builds its own mesh. LateUpdate samples the native state into
 * fields, turns rising edges into timestamps and marks the vertices dirty. OnPopulateMesh then
 * calls Draw, which builds the track, content and end caps through small shape helpers that all
 * feed Poly or GradientRect and the shared VertexHelper. On destroy, a detached copy takes the
 * last sampled state with folding set, plays a closing animation and then destroys itself.
 */
using UnityEngine;
using UnityEngine.UI;
using RoR2.UI;
using System;
using System.Reflection;

namespace TriggerRailgunner
{
    /// <summary>
    /// Cloned onto the native active-reload reticle as an overlay. Draws the track, end caps,
    /// cursor and window itself. Native Images are suppressed and their Animator state
    /// feeds this component so the vanilla success/failure response remains live.
    /// </summary>
    public sealed class TriggerReloadGraphic : MaskableGraphic
    {
        /// <summary>
        /// Public and non-public instance fields are both searched, so the lookups work whatever
        /// access level the controller's members have.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Each lookup runs once, when the type is initialised. GetField returns null if the name
        /// is absent, and every use below checks for null before reading.
        /// </summary>
        private static readonly FieldInfo TimeField = typeof(ActiveReloadBarController).GetField("timeIndicatorTransform", Flags);
        private static readonly FieldInfo WindowField = typeof(ActiveReloadBarController).GetField("windowIndicatorTransform", Flags);
        private static readonly FieldInfo AnimatorField = typeof(ActiveReloadBarController).GetField("animator", Flags);
        /// <summary>
        /// These three fields hold animator parameter hashes as ints. Flag passes them to
        /// Animator.GetBool.
        /// </summary>
        private static readonly FieldInfo ActiveHashField = typeof(ActiveReloadBarController).GetField("isWindowActiveParamHash", Flags);
        private static readonly FieldInfo HitHashField = typeof(ActiveReloadBarController).GetField("wasWindowHitParamHash", Flags);
        private static readonly FieldInfo FailHashField = typeof(ActiveReloadBarController).GetField("wasFailureParamHash", Flags);

        private static readonly Color Cap = Hex(0x5B6068);
        private static readonly Color Bevel = Hex(0x9AA1AA);
        private static readonly Color CapDark = Hex(0x24272C);
        private static readonly Color Slot = Hex(0x16181C);
        private static readonly Color Track = Hex(0x101216);
        private static readonly Color Edge = Hex(0x2C3038);
        private static readonly Color Stripe = Hex(0x1D2027);
        private static readonly Color Blue = Hex(0x00AAFF);
        private static readonly Color BlueHigh = Hex(0x9FE0FF);
        private static readonly Color Orange = Hex(0xFF8A1E);
        private static readonly Color OrangeDeep = Hex(0xC85A10);
        private static readonly Color White = Hex(0xFFF6E8);
        private static readonly Color Gold = Hex(0xFFF1BB);
        private static readonly Color Red = Hex(0x8E2323);
        private static readonly Color BrightRed = Hex(0xFF3B3B);
        private static readonly Color Gray = Hex(0x59606A);

        /// <summary>
        /// Splits a 24-bit value into 8-bit red, green and blue channels, each divided by 255 to
        /// fall in 0..1, with alpha fixed at 1.
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        /// <summary>
        /// Static, so one quit handler covers every instance. SpawnFold checks it so that no fold
        /// object is created while the application shuts down.
        /// </summary>
        private static bool quitting;
        private static bool quitHooked;

        private ActiveReloadBarController controller;
        private RectTransform cursor;
        private RectTransform window;
        private Animator animator;
        private Image[] natives;

        /// <summary>
        /// Non-null only during OnPopulateMesh. All drawing helpers write into it, so they must
        /// only be called from Draw.
        /// </summary>
        private VertexHelper vh;
        /// <summary>
        /// t is the cursor position and w0..w1 the window span, all normalised to 0..1 along the
        /// track. The defaults stay in place when no native transform is found.
        /// </summary>
        private float t;
        private float w0 = 0.50f, w1 = 0.60f;
        private bool active = true, hit, fail;

        // Physical deployment of the native bracket plates: opens from the center rather than sliding.
        private const float DeployTime = 0.18f;
        /// <summary>
        /// Content starts showing once 70% of DeployTime has passed, then reaches full reveal over
        /// RevealTime.
        /// </summary>
        private const float RevealTime = 0.15f;
        /// <summary>
        /// Stays negative until OnEnable runs, and SpawnFold refuses to fold an instance that never
        /// appeared.
        /// </summary>
        private float appearTime = -1f;
        private bool folding;
        private float foldStart;
        private const float FoldTime = 0.20f;
        /// <summary>
        /// Starting at -10 makes every age start large, so flashes, bursts and shakes computed from
        /// these times stay inactive before the first event.
        /// </summary>
        private float enterTime = -10f, hitTime = -10f, hitX, failTime = -10f;
        /// <summary>
        /// Previous-frame values, used in Sample to detect rising edges.
        /// </summary>
        private bool wasInside, wasHit, wasFail;
        private float triangleGap = 7f;
        /// <summary>
        /// Ring buffer of recent cursor positions and their timestamps. trailHead indexes the
        /// newest slot.
        /// </summary>
        private readonly float[] trailT = new float[12];
        private readonly float[] trailTime = new float[12];
        private int trailHead;
        private Vector2 pivot;
        private float scaleX = 1f, scaleY = 1f, shake;
        /// <summary>
        /// Right-hand clip edge used by Rect, GradientRect, Slant and Triangle. MaxValue means no
        /// clipping.
        /// </summary>
        private float clipMax = float.MaxValue;

        protected override void OnEnable()
        {
            // The overlay neither blocks UI raycasts nor is clipped by masks.
            raycastTarget = false;
            maskable = false;
            base.OnEnable();

            if (!quitHooked)
            {
                quitHooked = true;
                Application.quitting += () => quitting = true;
            }

            // A fold clone gets folding set while it is still inactive. When it is activated,
            // OnEnable returns here, keeping the copied appearTime and skipping the controller
            // lookup.
            if (folding)
                return;

            appearTime = Time.unscaledTime;
            controller = GetComponentInParent<ActiveReloadBarController>();
            if (controller)
            {
                cursor = TimeField != null ? TimeField.GetValue(controller) as RectTransform : null;
                window = WindowField != null ? WindowField.GetValue(controller) as RectTransform : null;
                animator = AnimatorField != null ? AnimatorField.GetValue(controller) as Animator : null;
                // Passing true includes inactive children. Only Image components are collected, so
                // this graphic itself is not in the list.
                natives = controller.GetComponentsInChildren<Image>(true);
            }
        }

        protected override void OnDestroy()
        {
            // Called before the base teardown, so the sampled fields are still intact to copy into
            // the fold clone.
            SpawnFold();
            base.OnDestroy();
        }

        private void LateUpdate()
        {
            float now = Time.unscaledTime;

            if (folding)
            {
                // A fold clone destroys itself after FoldTime and redraws every frame until then.
                if (now - foldStart > FoldTime)
                    Destroy(gameObject);
                else
                    SetVerticesDirty();
                return;
            }

            // Checked every frame, so any native Image that gets enabled again is turned off on
            // the next LateUpdate.
            if (natives != null)
                foreach (Image image in natives)
                    if (image && image.enabled)
                        image.enabled = false;

            Sample(now);
            SetVerticesDirty();
        }

        private void Sample(float now)
        {
            // The native bar encodes the cursor position in anchorMin.x. It is clamped to 0..1,
            // and 0 is used when there is no cursor.
            t = cursor ? Mathf.Clamp01(cursor.anchorMin.x) : 0f;
            if (window)
            {
                w0 = Mathf.Clamp01(window.anchorMin.x);
                w1 = Mathf.Clamp01(window.anchorMax.x);
                // Ordering w0 <= w1 keeps the window rect and the inside test valid.
                if (w1 < w0) { float swap = w0; w0 = w1; w1 = swap; }
            }

            // active falls back to true when the animator cannot be read, so the window keeps its
            // active pulse.
            active = Flag(ActiveHashField, true);
            hit = Flag(HitHashField, false);
            fail = Flag(FailHashField, false);

            // Example: with w0 = 0.5, w1 = 0.6 and t = 0.55, an active, non-failed state is
            // inside. enterTime is stamped only on the frame inside turns true.
            bool inside = active && !fail && t >= w0 && t <= w1;
            if (inside && !wasInside) enterTime = now;
            // hitX keeps the cursor position at the moment of the hit, so the burst in Content
            // radiates from there.
            if (hit && !wasHit) { hitTime = now; hitX = t; }
            if (fail && !wasFail) failTime = now;
            wasInside = inside;
            wasHit = hit;
            wasFail = fail;

            float targetGap = inside || hit ? 3.5f : 7f;
            // Frame-rate independent easing. At 60 fps the delta is about 0.0167, so each frame
            // closes about 26% of the gap to 3.5 or 7.
            triangleGap = Mathf.Lerp(triangleGap, targetGap, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));

            // Advancing before writing keeps trailHead on the newest sample, and the
            // twelfth-oldest slot is overwritten.
            trailHead = (trailHead + 1) % trailT.Length;
            trailT[trailHead] = t;
            trailTime[trailHead] = now;
        }

        private bool Flag(FieldInfo hash, bool fallback)
        {
            try
            {
                // Returns the fallback when the hash field, animator or its controller is missing
                // or disabled. The catch also returns it if reading or unboxing the hash throws.
                if (hash == null || !animator || !animator.isActiveAndEnabled || !animator.runtimeAnimatorController)
                    return fallback;
                return animator.GetBool((int)hash.GetValue(controller));
            }
            catch
            {
                return fallback;
            }
        }

        private void SpawnFold()
        {
            // Skips a clone that is already folding, shutdown, an instance that never appeared,
            // and a controller that is gone.
            if (folding || quitting || appearTime < 0f || !controller)
                return;
            Transform controllerTransform = controller.transform;
            Transform parent = controllerTransform.parent;
            // No fold is spawned when the parent hierarchy is inactive or the controller's scene
            // is no longer loaded.
            if (!parent || !parent.gameObject.activeInHierarchy || !controllerTransform.gameObject.scene.isLoaded)
                return;
            RectTransform rect = controllerTransform as RectTransform;
            if (!rect)
                return;

            // Created inactive so that OnEnable does not run until the fields below have been
            // copied.
            GameObject clone = new GameObject("TriggerReloadFold");
            clone.SetActive(false);
            clone.layer = controllerTransform.gameObject.layer;
            RectTransform cloneRect = clone.AddComponent<RectTransform>();
            clone.AddComponent<CanvasRenderer>();
            TriggerReloadGraphic fold = clone.AddComponent<TriggerReloadGraphic>();

            // Passing false keeps local values, so the copied anchors, size, position, rotation
            // and scale place the clone exactly over the controller's rect.
            cloneRect.SetParent(parent, false);
            cloneRect.anchorMin = rect.anchorMin;
            cloneRect.anchorMax = rect.anchorMax;
            cloneRect.pivot = rect.pivot;
            cloneRect.sizeDelta = rect.sizeDelta;
            cloneRect.anchoredPosition3D = rect.anchoredPosition3D;
            cloneRect.localRotation = controllerTransform.localRotation;
            cloneRect.localScale = controllerTransform.localScale;

            // The clone has no controller or animator to sample, so it only draws the frozen state
            // copied here.
            fold.folding = true;
            fold.foldStart = Time.unscaledTime;
            fold.appearTime = appearTime;
            fold.t = t;
            fold.w0 = w0;
            fold.w1 = w1;
            fold.active = active;
            fold.hit = hit;
            fold.fail = fail;
            fold.hitTime = hitTime;
            fold.hitX = hitX;
            fold.failTime = failTime;
            fold.triangleGap = triangleGap;
            fold.color = color;
            // Activation triggers OnEnable, which returns early because folding is already set.
            clone.SetActive(true);
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            Rect r = rectTransform.rect;
            // Below 80 by 8 units nothing is drawn, and the mesh stays cleared.
            if (r.width < 80f || r.height < 8f)
                return;
            vh = helper;
            Draw(r, Time.unscaledTime);
            vh = null;
        }

        private void Draw(Rect r, float now)
        {
            float cy = r.center.y;
            const float th = 7f;
            pivot = r.center;

            // Plates open outward from the center to form the track.
            float deploy = folding
                ? 1f - Smooth(Mathf.Clamp01((now - foldStart) / FoldTime))
                : BackOut(Mathf.Clamp01((now - appearTime) / DeployTime));
            // deploy goes 0 to 1 with a BackOut overshoot when appearing and 1 to 0 by smoothstep
            // when folding. reveal begins at 0.126 s (70% of 0.18) and reaches 1 at 0.276 s.
            float reveal = folding ? 1f : Mathf.Clamp01((now - appearTime - DeployTime * 0.7f) / RevealTime);
            // Example: for a width of 200 at deploy 0.5, half is 50. half never drops below 30, so
            // the caps keep a minimum spacing while opening or folding.
            float half = Mathf.Max(30f, r.width * 0.5f * deploy);
            float x0 = r.center.x - half, x1 = r.center.x + half;
            // Caps are 24 units wide, so a 26-unit inset leaves a 2-unit gap between each cap and
            // the track.
            float inner0 = x0 + 26f, inner1 = x1 - 26f;
            // While folding, fade stays 1 until deploy drops below 0.625, then falls linearly to
            // 0.
            float fade = folding ? Mathf.Clamp01(deploy * 1.6f) : 1f;

            float hitAge = now - hitTime;
            float failAge = now - failTime;
            // The Clamp01 term ramps the bulge in over about 0.033 s, then it decays
            // exponentially. Example: at hitAge 0.05, exp(-0.55) ≈ 0.577, giving mag ≈ 1.127 and
            // scaleX ≈ 1.032.
            float mag = hit ? 1f + 0.22f * Mathf.Exp(-hitAge * 11f) * Mathf.Clamp01(hitAge * 30f) : 1f;
            scaleX = 1f + (mag - 1f) * 0.25f;
            scaleY = mag;
            // A decaying sine oscillation lasting 0.35 s after a failure. Map adds it to x only,
            // so the shake is horizontal.
            shake = fail && failAge < 0.35f ? Mathf.Sin(failAge * 70f) * 3.5f * Mathf.Exp(-failAge * 9f) : 0f;

            // The track and content need more than 4 units between the inner edges, but the end
            // caps are drawn regardless.
            if (inner1 > inner0 + 4f)
            {
                // clipMax sweeps from inner0 to inner1 as reveal goes from 0 to 1, uncovering the
                // content left to right. It is reset afterwards so the caps are unaffected.
                clipMax = Mathf.Lerp(inner0, inner1, reveal);

                Rect(inner0 - 2f, cy - th - 2f, inner1 + 2f, cy + th + 2f, Edge, fade);
                Rect(inner0, cy - th, inner1, cy + th, Track, fade);
                Rect(inner0, cy - th * 0.5f - 1f, inner1, cy - th * 0.5f + 1f, Stripe, fade);
                Rect(inner0, cy + th * 0.5f - 1f, inner1, cy + th * 0.5f + 1f, Stripe, fade);

                if (reveal > 0f)
                    Content(inner0, inner1, cy, th, now, fade);

                clipMax = float.MaxValue;
            }

            EndCap(x0, cy, 1f, fade);
            EndCap(x1, cy, -1f, fade);
            // Reset so the next mesh build starts unscaled and unshaken, since Map reads these
            // fields.
            scaleX = scaleY = 1f;
            shake = 0f;
        }

        private void Content(float x0, float x1, float cy, float th, float now, float fade)
        {
            // Converts a normalised 0..1 track position to an x coordinate between the inner
            // edges.
            float X(float f) => Mathf.Lerp(x0, x1, f);
            float hitAge = now - hitTime;
            float failAge = now - failTime;

            // After a hit the whole track fills, and the return skips the cursor, window and
            // trail.
            if (hit)
            {
                float pulse = 0.88f + 0.12f * Mathf.Sin(now * 10f);
                Rect(x0 + 2f, cy - th + 2f, x1 - 2f, cy + th - 2f, OrangeDeep, pulse * fade);
                Rect(x0 + 2f, cy - th + 3.5f, x1 - 2f, cy + th - 3.5f, Orange, pulse * fade);
                Rect(x0 + 4f, cy - 1f, x1 - 4f, cy + 1f, White, pulse * fade);

                if (hitAge < 0.30f)
                {
                    // spread grows to the full track length over FoldTime, and burst fades
                    // linearly over 0.30 s. The outer Glow pairs fade out 14 units beyond each
                    // front.
                    float spread = (x1 - x0) * Mathf.Clamp01(hitAge / FoldTime);
                    float center = X(hitX);
                    float burst = (1f - hitAge / 0.30f) * fade;
                    Glow(Mathf.Max(x0, center - spread - 14f), Mathf.Max(x0, center - spread), cy, th, White, 0f, burst);
                    Glow(Mathf.Max(x0, center - spread), center, cy, th, White, burst, burst * 0.25f);
                    Glow(center, Mathf.Min(x1, center + spread), cy, th, White, burst * 0.25f, burst);
                    Glow(Mathf.Min(x1, center + spread), Mathf.Min(x1, center + spread + 14f), cy, th, White, burst, 0f);
                }

                if (hitAge > RevealTime)
                {
                    // After RevealTime a highlight pass repeats every 0.6 s, starting 20 units
                    // left of the track and ending 20 units right of it.
                    float sweep = ((hitAge - RevealTime) / 0.6f) % 1f;
                    float p = Mathf.Lerp(x0 - 20f, x1 + 20f, sweep);
                    GradientRect(Mathf.Max(x0 + 4f, p - 24f), p, cy - 2f, cy + 2f, White, 0f, fade);
                    GradientRect(p, Mathf.Min(x1 - 4f, p + 24f), cy - 2f, cy + 2f, White, fade, 0f);
                }
                return;
            }

            // Native-style filled cursor with a restrained finite-locator sweep.
            float cursorX = X(t);
            Color cursorColor = fail ? Gray : Blue;
            // The fill is drawn only once the cursor is more than 3 units past the left edge.
            if (cursorX > x0 + 3f)
            {
                Rect(x0 + 2f, cy - th + 2f, cursorX, cy + th - 2f, cursorColor, 0.95f * fade);
                if (!fail)
                {
                    const float hatch = 10f;
                    // The hatch scrolls at 32 units per second and wraps every 10 units. The loop
                    // starts one period early, and Slant clips the partial stripe at the left
                    // edge.
                    float offset = (now * 32f) % hatch;
                    for (float pos = x0 + 2f - hatch + offset; pos < cursorX; pos += hatch)
                        Slant(pos, cy - th + 2f, cy + th - 2f, 4f, 5f, x0 + 2f, cursorX, BlueHigh, 0.22f * fade);

                    float travel = cursorX - x0;
                    // The sweep wraps every 0.9 s and crosses the filled length plus 20 units on
                    // each side. Both halves are clamped to the fill.
                    float sweep = x0 + ((now / 0.9f) % 1f) * (travel + 40f) - 20f;
                    GradientRect(Mathf.Max(x0 + 2f, sweep - 18f), Mathf.Min(cursorX, sweep), cy - th + 2f, cy + th - 2f, White, 0f, 0.45f * fade);
                    GradientRect(Mathf.Max(x0 + 2f, sweep), Mathf.Min(cursorX, sweep + 18f), cy - th + 2f, cy + th - 2f, White, 0.45f * fade, 0f);
                }
                Rect(x0 + 2f, cy + th - 4f, cursorX, cy + th - 2.5f, fail ? Gray : BlueHigh, 0.8f * fade);

                float split = th - 2f;
                // 11 points: the lower edge point, nine arc points from -90° to +90° with a
                // horizontal radius of 0.6 × split, and the upper edge point. Poly fans them from
                // the first point.
                Vector2[] leading = new Vector2[11];
                leading[0] = new Vector2(cursorX, cy - split);
                for (int i = 0; i <= 8; i++)
                {
                    float angle = -Mathf.PI * 0.5f + i * Mathf.PI / 8f;
                    leading[i + 1] = new Vector2(cursorX + Mathf.Cos(angle) * split * 0.6f, cy + Mathf.Sin(angle) * split);
                }
                leading[10] = new Vector2(cursorX, cy + split);
                Poly(leading, cursorColor, 0.95f * fade);
            }

            // flash is 1 on window entry and decays at e^-8 per second. It drops below the 0.01
            // draw threshold after about 0.58 s.
            float flash = Mathf.Exp(-(now - enterTime) * 8f);
            bool inside = active && !fail && t >= w0 && t <= w1;
            // fail gives 0.9 and inside gives 1. Active but outside pulses between 0.5 and 0.9,
            // and inactive between 0.18 and 0.42.
            float bodyAlpha = (fail ? 0.9f : inside ? 1f : active ? 0.7f + 0.20f * Mathf.Sin(now * 5f) : 0.3f + 0.12f * Mathf.Sin(now * 3f)) * fade;

            Rect(X(w0), cy - th + 1f, X(w1), cy + th - 1f, fail ? Red : OrangeDeep, bodyAlpha);
            Rect(X(w0), cy - th + 3f, X(w1), cy + th - 3f, fail ? Red : Orange, bodyAlpha);
            if (!fail)
            {
                Rect(X(w0) + 1f, cy - 1f, X(w1) - 1f, cy + 1f, White, bodyAlpha);
            }
            if (!fail && flash > 0.01f)
                Rect(X(w0) - 2f, cy - th - 1f, X(w1) + 2f, cy + th + 1f, White, 0.6f * flash * fade);

            // Triangles above and below point at the window centre. Their gap narrows toward 3.5
            // while inside or after a hit.
            float windowX = X((w0 + w1) * 0.5f);
            Triangle(new Vector2(windowX, cy + th + triangleGap), 4f, Vector2.down, fail ? Red : Orange, bodyAlpha);
            Triangle(new Vector2(windowX, cy - th - triangleGap), 4f, Vector2.up, fail ? Red : Orange, bodyAlpha);

            if (fail && failAge < 0.45f)
            {
                // Imitate the native strong intermittent strobing failure signal.
                float strobe = Mathf.Sin(failAge * 45f) > 0f ? 0.55f : 0.12f;
                // Alternates between 0.55 and 0.12 with the sign of the sine, scaled by a linear
                // decay over 0.45 s.
                Rect(x0, cy - th, x1, cy + th, BrightRed, strobe * (1f - failAge / 0.45f) * fade);
            }

            // The trail starts at the smallest cursor position sampled in the last 0.12 s that
            // lies behind the current cursor. It is drawn only when at least 1 unit long.
            float trailStart = t;
            for (int i = 0; i < trailT.Length; i++)
                if (now - trailTime[i] < 0.12f && trailT[i] < trailStart) trailStart = trailT[i];
            if (X(trailStart) < cursorX - 1f)
                GradientRect(X(trailStart), cursorX, cy - th - 3f, cy + th + 3f, White, 0f, 0.45f * fade);

            // The white needle and gold marker are drawn last, so they sit on top of the fill and
            // the window.
            Rect(cursorX - 1f, cy - th - 5f, cursorX + 1f, cy + th + 5f, White, 0.95f * fade);
            Triangle(new Vector2(cursorX, cy + th + 10f), 3.5f, Vector2.down, Gold, 0.95f * fade);
        }

        private void EndCap(float x, float cy, float side, float fade)
        {
            // side is +1 for the left cap, which extends rightward, and -1 to mirror the right
            // cap.
            float X(float v) => x + side * v;
            Poly(new[]
            {
                new Vector2(X(0f), cy - 11f + 3f), new Vector2(X(6f), cy + 11f), new Vector2(X(24f), cy + 11f),
                new Vector2(X(24f), cy - 11f), new Vector2(X(3f), cy - 11f)
            }, CapDark, fade);
            Poly(new[]
            {
                new Vector2(X(1.5f), cy - 11f + 4f), new Vector2(X(7f), cy + 11f - 1.5f),
                new Vector2(X(22.5f), cy + 11f - 1.5f), new Vector2(X(22.5f), cy - 11f + 1.5f), new Vector2(X(4f), cy - 11f + 1.5f)
            }, Cap, fade);
            Poly(new[]
            {
                new Vector2(X(6f), cy + 11f - 1.5f), new Vector2(X(22.5f), cy + 11f - 1.5f),
                new Vector2(X(22.5f), cy + 11f - 4f), new Vector2(X(5f), cy + 11f - 4f)
            }, Bevel, 0.9f * fade);
            // Wide interior screw slot plus one dark flat face for the thick 3D moulding illusion.
            Rect(Mathf.Min(X(9f), X(17f)), cy - 4f, Mathf.Max(X(9f), X(17f)), cy + 2f, Slot, fade, false);
            // Min and Max reorder the mirrored coordinates. With side -1, X(20) exceeds X(22.5),
            // and Rect would otherwise discard the shape. Passing clip false keeps caps out of the
            // reveal clip.
            Rect(Mathf.Min(X(20f), X(22.5f)), cy - 11f + 1.5f, Mathf.Max(X(20f), X(22.5f)), cy + 11f - 1.5f, CapDark, 0.8f * fade, false);
        }

        /// <summary>
        /// Smoothstep: 0 at 0, 1 at 1, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float x) => x * x * (3f - 2f * x);
        /// <summary>
        /// Gives 0 at x = 0 and 1 at x = 1, overshooting in between. Example: at x = 0.8, x - 1 =
        /// -0.2, giving 1 + 0.04 × 1.08 ≈ 1.043.
        /// </summary>
        private static float BackOut(float x)
        {
            x -= 1f;
            return 1f + x * x * (2.6f * x + 1.6f);
        }

        private void Rect(float x0, float y0, float x1, float y1, Color tint, float alpha, bool clip = true)
        {
            // Only the right edge is clipped, matching the left-to-right reveal.
            if (clip)
                x1 = Mathf.Min(x1, clipMax);
            // Empty, inverted or fully transparent rects add no vertices.
            if (x1 <= x0 || y1 <= y0 || alpha <= 0f)
                return;
            Poly(new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) }, tint, alpha);
        }

        private void Glow(float x0, float x1, float cy, float th, Color tint, float leftAlpha, float rightAlpha)
            => GradientRect(x0, x1, cy - th + 2f, cy + th - 2f, tint, leftAlpha, rightAlpha);

        private void GradientRect(float x0, float x1, float y0, float y1, Color tint, float leftAlpha, float rightAlpha)
        {
            float visibleRight = Mathf.Min(x1, clipMax);
            if (visibleRight <= x0 || y1 <= y0)
                return;
            // A partial clip interpolates the right alpha so the gradient keeps its slope.
            // Example: x0 = 0, x1 = 10, clip at 5, alphas 0 to 1 gives a right alpha of 0.5.
            if (visibleRight < x1)
                rightAlpha = Mathf.Lerp(leftAlpha, rightAlpha, (visibleRight - x0) / (x1 - x0));
            x1 = visibleRight;

            // Triangle indices are offset from the vertex count before this quad is added.
            int start = vh.currentVertCount;
            Color32 a = Paint(tint, leftAlpha), b = Paint(tint, rightAlpha);
            vh.AddVert(Map(new Vector2(x0, y0)), a, Vector2.zero);
            vh.AddVert(Map(new Vector2(x1, y0)), b, Vector2.zero);
            vh.AddVert(Map(new Vector2(x1, y1)), b, Vector2.zero);
            vh.AddVert(Map(new Vector2(x0, y1)), a, Vector2.zero);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start, start + 2, start + 3);
        }

        private void Slant(float x, float y0, float y1, float width, float skew, float minX, float maxX, Color tint, float alpha)
        {
            maxX = Mathf.Min(maxX, clipMax);
            // All four corners are clamped into [minX, maxX], giving a stripe that leans right by
            // skew.
            float a = Mathf.Clamp(x, minX, maxX), b = Mathf.Clamp(x + width, minX, maxX);
            float c = Mathf.Clamp(x + skew, minX, maxX), d = Mathf.Clamp(x + skew + width, minX, maxX);
            // Skips the stripe when both its top and bottom edges have collapsed under clamping.
            if (b - a < 0.1f && d - c < 0.1f) return;
            Poly(new[] { new Vector2(a, y0), new Vector2(b, y0), new Vector2(d, y1), new Vector2(c, y1) }, tint, alpha);
        }

        private void Triangle(Vector2 p, float size, Vector2 direction, Color tint, float alpha)
        {
            // Only the tip point is tested, and any triangle whose point lies past the clip edge
            // is dropped entirely.
            if (p.x > clipMax) return;
            // side is perpendicular to direction and sets the base half-width to 0.8 × size. The
            // tip sits size units from p along direction.
            Vector2 side = new Vector2(-direction.y, direction.x) * (size * 0.8f);
            Poly(new[] { p + direction * size, p + side, p - side }, tint, alpha);
        }

        private void Poly(Vector2[] points, Color tint, float alpha)
        {
            if (alpha <= 0f) return;
            Color32 c = Paint(tint, alpha);
            int start = vh.currentVertCount;
            foreach (Vector2 p in points)
                vh.AddVert(Map(p), c, Vector2.zero);
            // Fan triangulation from the first vertex, which suits convex shapes: n points give n
            // - 2 triangles.
            for (int i = 1; i < points.Length - 1; i++)
                vh.AddTriangle(start, start + i, start + i + 1);
        }

        /// <summary>
        /// Scales around the track centre stored in pivot, then adds the horizontal shake.
        /// </summary>
        private Vector3 Map(Vector2 p) => new Vector3(pivot.x + (p.x - pivot.x) * scaleX + shake, pivot.y + (p.y - pivot.y) * scaleY, 0f);

        private Color32 Paint(Color tint, float alpha)
        {
            // The tint is multiplied by the graphic's color. Alpha is replaced by the clamped
            // alpha times color.a, so a fold clone keeps the copied color's transparency.
            Color c = tint * color;
            c.a = Mathf.Clamp01(alpha) * color.a;
            return c;
        }
    }
}
