/*
 * For a Railgunner whose model carries an applied TriggerVisual, entering the scope state briefly
 * points the state's overlay and crosshair prefab fields at cached clones. In those clones the
 * decorative images are hidden, and the overlay clone also gets a procedural TriggerScopeGraphic
 * layer. The prefix saves the original references in a RestoreState. The native OnEnter then runs
 * against the clones, and the postfix and finalizer write the originals back. Clones sit under one
 * inactive holder, keyed by the original's instance id, until Cleanup. TriggerScopeGraphic
 * rebuilds its mesh every frame from Plugin.ScopeAsset, with entry and firing animations.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates.Railgunner.Reload;
using EntityStates.Railgunner.Scope;
using HarmonyLib;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using RoR2.UI;
using Object = UnityEngine.Object;

namespace TriggerRailgunner
{
    internal static class TriggerScope
    {
        /// <summary>
        /// Public and non-public instance members are both searched, so the lookups work whatever
        /// the members' access level is.
        /// </summary>
        private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
        /// <summary>
        /// These resolve once and are null if absent; Install checks them before anything is
        /// patched.
        /// </summary>
        private static readonly System.Reflection.FieldInfo OverlayField = typeof(BaseScopeState).GetField("scopeOverlayPrefab", Flags);
        private static readonly System.Reflection.FieldInfo CrosshairField = typeof(BaseScopeState).GetField("crosshairOverridePrefab", Flags);
        private static readonly System.Reflection.PropertyInfo BodyProperty = typeof(EntityStates.EntityState).GetProperty("characterBody", Flags);
        private static GameObject templates;
        private static readonly Dictionary<int, GameObject> Overlays = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, GameObject> Crosshairs = new Dictionary<int, GameObject>();
        private static bool failureLogged;

        internal static void Install(Harmony harmony)
        {
            // Install throws instead of patching unless both fields exist, are per-instance and
            // hold GameObject, and the body property exists.
            if (OverlayField == null || CrosshairField == null || BodyProperty == null ||
                OverlayField.IsStatic || CrosshairField.IsStatic ||
                OverlayField.FieldType != typeof(GameObject) || CrosshairField.FieldType != typeof(GameObject))
                throw new MissingMemberException("Supported per-instance Railgunner scope fields unavailable");
            var enter = AccessTools.Method(typeof(BaseScopeState), "OnEnter", Type.EmptyTypes);
            if (enter == null)
                throw new MissingMethodException("Railgunner scope OnEnter unavailable");
            // Priority.Last runs this prefix after other prefixes on OnEnter. The finalizer
            // restores the fields even when OnEnter throws.
            harmony.Patch(enter,
                prefix: new HarmonyMethod(typeof(TriggerScope), "BeforeScope") { priority = Priority.Last },
                postfix: new HarmonyMethod(typeof(TriggerScope), "AfterScope"),
                finalizer: new HarmonyMethod(typeof(TriggerScope), "FinishScope"));
            Plugin.Log.LogInfo("Trigger scope interface registered for the Trigger skin.");
        }

        /// <summary>
        /// The postfix and the finalizer both call Restore on a normal exit, so the restored flag
        /// makes the second call do nothing.
        /// </summary>
        internal sealed class RestoreState
        {
            internal object Instance;
            internal GameObject Overlay;
            internal GameObject Crosshair;
            bool restored;
            internal void Restore()
            {
                if (restored) return;
                restored = true;
                OverlayField.SetValue(Instance, Overlay);
                CrosshairField.SetValue(Instance, Crosshair);
            }
        }

        /// <summary>
        /// A null __state means nothing was swapped. The prefix returns early when the scope is
        /// disabled, there is no asset, the body has no model, the visual is not applied, or there
        /// is no overlay.
        /// </summary>
        static void BeforeScope(BaseScopeState __instance, out RestoreState __state)
        {
            __state = null;
            if (!Plugin.ScopeEnabled.Value || Plugin.ScopeAsset == null) return;
            try
            {
                var body = BodyProperty.GetValue(__instance, null) as CharacterBody;
                if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
                var visual = body.modelLocator.modelTransform.GetComponent<TriggerVisual>();
                if (!visual || !visual.IsApplied) return;
                var overlay = OverlayField.GetValue(__instance) as GameObject;
                var crosshair = CrosshairField.GetValue(__instance) as GameObject;
                if (!overlay) return;
                // Swap only the enabling instance's two asset references around the native call.
                var nativeOverlay = Template(overlay, true);
                // The crosshair is optional; when it is missing, its field is left untouched.
                var nativeCrosshair = crosshair ? Template(crosshair, false) : null;
                // The state is built before any SetValue, so the catch can put back whatever was
                // already changed.
                __state = new RestoreState { Instance = __instance, Overlay = overlay,
                    Crosshair = crosshair };
                OverlayField.SetValue(__instance, nativeOverlay);
                if (crosshair) CrosshairField.SetValue(__instance, nativeCrosshair);
            }
            catch (Exception e)
            {
                // On failure the originals are restored and __state is nulled, so the postfix has
                // nothing to do and the native scope runs as usual. Only the first failure is
                // logged.
                if (__state != null) __state.Restore();
                __state = null;
                if (!failureLogged)
                {
                    failureLogged = true;
                    Plugin.Log.LogWarning("Trigger scope unavailable; native scope retained: " + e);
                }
            }
        }

        static void AfterScope(RestoreState __state)
        {
            if (__state != null) __state.Restore();
        }

        static Exception FinishScope(Exception __exception, RestoreState __state)
        {
            if (__state != null) __state.Restore();
            // Returning the received exception passes it on unchanged; the finalizer only adds the
            // restore.
            return __exception;
        }

        static GameObject Template(GameObject original, bool overlay)
        {
            // Separate caches mean one prefab used both as overlay and as crosshair gets two
            // differently prepared clones.
            var cache = overlay ? Overlays : Crosshairs;
            int originalId = original.GetInstanceID();
            GameObject existing;
            // Unity's null check makes a destroyed cached clone fall through and be rebuilt.
            if (cache.TryGetValue(originalId, out existing) && existing) return existing;
            // Hide the manager inactive before parenting the loaded overlay.
            if (!templates)
            {
                // Because the holder is inactive, clones parented under it stay inactive in the
                // hierarchy even after SetActive(true). They only serve as sources for the scope
                // state.
                templates = new GameObject("TriggerScopeTemplates") { hideFlags = HideFlags.HideAndDontSave };
                templates.SetActive(false);
                Object.DontDestroyOnLoad(templates);
            }
            var go = Object.Instantiate(original, templates.transform, false);
            try
            {
                go.name = original.name + "_TriggerScope";
                go.SetActive(true);
                // This includes inactive children. A Mask keeps masking but stops drawing its own
                // graphic, which disabling the graphic would not preserve. Other plain images are
                // disabled, and anything FunctionalGraphic keeps stays as it is.
                foreach (var g in go.GetComponentsInChildren<Graphic>(true))
                {
                    if (FunctionalGraphic(g, go.transform)) continue;
                    var mask = g.GetComponent<Mask>();
                    if (mask) mask.showMaskGraphic = false;
                    else if (g is Image || g is RawImage) g.enabled = false;
                }
                if (overlay)
                {
                    // The clone root is stretched to fill its parent so the new layer can cover
                    // the whole screen.
                    var root = go.GetComponent<RectTransform>();
                    if (!root) throw new InvalidOperationException("Native scope overlay has no UI rectangle");
                    root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
                    root.offsetMin = root.offsetMax = Vector2.zero;
                    // The new layer fills the root and is made the first sibling, so the kept
                    // native elements draw over it.
                    var ui = new GameObject("TriggerScopeInterface", typeof(RectTransform), typeof(CanvasRenderer), typeof(TriggerScopeGraphic));
                    ui.layer = go.layer;
                    var rt = (RectTransform)ui.transform;
                    rt.SetParent(go.transform, false);
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    var graphic = ui.GetComponent<TriggerScopeGraphic>();
                    graphic.raycastTarget = false; graphic.maskable = false; graphic.color = Color.white;
                    rt.SetAsFirstSibling();
                }
                // A clone is cached only once fully prepared. On any exception the partial clone
                // is destroyed and the exception rethrown to BeforeScope.
                cache[originalId] = go;
                Plugin.Log.LogInfo("Trigger " + (overlay ? "scope overlay" : "scoped crosshair") + " prepared from " + original.name);
                return go;
            }
            catch
            {
                Object.Destroy(go);
                throw;
            }
        }

        /// <summary>
        /// Returns true to keep a graphic. Every non-Image, non-RawImage graphic is kept, as is
        /// anything under a target viewer or charge indicator other than one on the root. So is
        /// anything whose path below the root has a name containing one of the listed words; for
        /// example "AmmoBar/Fill" is kept through "ammo".
        /// </summary>
        static bool FunctionalGraphic(Graphic graphic, Transform root)
        {
            if (!(graphic is Image) && !(graphic is RawImage)) return true;
            var target = graphic.GetComponentInParent<SniperTargetViewer>(true);
            var charge = graphic.GetComponentInParent<SniperScopeChargeIndicatorController>(true);
            // A component on the root itself is ignored, since every graphic in the clone would
            // otherwise match it.
            if ((target && target.transform != root) || (charge && charge.transform != root)) return true;
            for (var t = graphic.transform; t && t != root; t = t.parent)
            {
                var name = t.name.ToLowerInvariant();
                if (name.Contains("weak") || name.Contains("boost") || name.Contains("charge") ||
                    name.Contains("stock") || name.Contains("ammo")) return true;
            }
            return false;
        }

        internal static void Cleanup()
        {
            // Destroying the holder also destroys every clone under it; the caches are emptied so
            // later calls build fresh ones.
            if (templates) Object.Destroy(templates);
            templates = null;
            Overlays.Clear();
            Crosshairs.Clear();
        }
    }

    public sealed class TriggerScopeGraphic : MaskableGraphic
    {
        static readonly Color Orange = new Color(1f, 0.60f, 0.24f);
        static readonly Color Hot = new Color(1f, 0.72f, 0.44f);
        /// <summary>
        /// readyAlpha dims layer-1 vertices to 0.4 while the primary skill cannot execute.
        /// </summary>
        float readyAlpha = 1f; float opacity = 1f;
        HUD hud;
        float enterTime;
        /// <summary>
        /// fireTime starts at -10 so no ray burst plays at first. fireSeed changes per shot so each
        /// burst gets a new ray pattern.
        /// </summary>
        float fireTime = -10f; int fireSeed;
        /// <summary>
        /// A value of -1 means no stock has been read yet, so the first reading never counts as a
        /// shot.
        /// </summary>
        int lastStock = -1;
        VertexHelper vh;

        protected override void OnEnable()
        {
            raycastTarget = false; maskable = false;
            base.OnEnable();
            hud = GetComponentInParent<HUD>();
            enterTime = Time.unscaledTime;
            lastStock = -1;
        }
        void LateUpdate()
        {
            float ready = 1f;
            if (!hud) hud = GetComponentInParent<HUD>();
            if (hud && hud.targetBodyObject)
            {
                var body = hud.targetBodyObject.GetComponent<CharacterBody>();
                var primary = body && body.skillLocator ? body.skillLocator.primary : null;
                if (primary)
                {
                    ready = primary.CanExecute() ? 1f : 0.4f;
                    int stock = primary.stock;
                    // Only a drop in primary stock counts as a shot; reload increases are ignored.
                    if (lastStock >= 0 && stock < lastStock) { fireTime = Time.unscaledTime; fireSeed++; }
                    lastStock = stock;
                }
            }
            readyAlpha = ready;
            opacity = Plugin.ScopeOpacity.Value;
            // The mesh is marked dirty every frame so the time-based animations keep advancing.
            SetVerticesDirty();
        }
        static float Clamp01(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
        static float EaseOut(float x) { x = Clamp01(x); return 1f - (1f - x) * (1f - x) * (1f - x); }
        static float EaseOutQuint(float x) { x = 1f - Clamp01(x); return 1f - x * x * x * x * x; }
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            helper.Clear();
            var asset = Plugin.ScopeAsset;
            if (asset == null) return;
            var r = rectTransform.rect;
            if (r.width <= 0f || r.height <= 0f) return;
            // The helper is kept in a field for Line and Quad, then cleared once the mesh is
            // built.
            vh = helper;
            float now = Time.unscaledTime;
            bool animated = Plugin.ScopeAnimated.Value;
            // With animation off, 99 puts every time-based effect in its finished state.
            float age = animated ? now - enterTime : 99f;
            float fireAge = animated ? now - fireTime : 99f;
            // fit scales from a 1920x1080 reference while keeping the aspect ratio; at 2560x1080,
            // min(1.333, 1) gives 1.
            float fit = Mathf.Min(r.width / 1920f, r.height / 1080f);
            // Both effects decay exponentially after a shot; at fireAge 0.1, fireT is exp(-1.4) ≈
            // 0.25.
            float fireT = fireAge < 0.35f ? Mathf.Exp(-fireAge * 14f) : 0f;
            float beatT = fireAge < 0.35f ? Mathf.Exp(-fireAge * 10f) : 0f;
            foreach (var v in asset.Vertices)
            {
                Vector2 p; float progress, reticle;
                Color col;
                if (v.Layout == 0) {
                    float dist = v.Position.magnitude;
                    // Vertices farther out start up to 0.04 s later (full delay at 560 units),
                    // then ease in over 0.14 s.
                    progress = EaseOutQuint((age - Mathf.Clamp01(dist / 560f) * 0.04f) / 0.14f);
                    // Scale grows from 0.9 to 1, and a shot pushes vertices at 300 units or more
                    // outward by up to 3.5%.
                    float scale = Mathf.Lerp(0.9f, 1f, progress) * (1f + 0.035f * fireT * Clamp01(dist / 300f));
                    p = v.Position * fit * scale;
                }
                else { progress = EaseOutQuint((age - 0.03f) / 0.14f);
                    // Other layouts stretch each axis to the rect and slide in from their own side
                    // by up to 2.5% of the width.
                    p = new Vector2(v.Position.x * r.width / 1920f, v.Position.y * r.height / 1080f);
                    p.x += Mathf.Sign(v.Position.x) * (1f - progress) * r.width * 0.025f;
                }
                // The whitening is the larger of an entry flash (up to 0.3, gone after 0.2 s) and
                // half the shot beat.
                reticle = Mathf.Max(0.3f * Clamp01(1f - age / 0.2f) * progress, beatT * 0.5f);
                // Faint vertices with alpha under 0.3 are never whitened.
                if (v.Color.a < 0.3f) reticle = 0f;
                col = v.Color * color; float baseA = col.a;
                col = Color.Lerp(col, Color.white, reticle);
                col.a = baseA * opacity * (v.Layer == 1 ? readyAlpha : 1f) * progress * (1f + reticle * 0.4f);
                helper.AddVert(new Vector3(r.center.x + p.x, r.center.y + p.y, 0f), col, Vector2.zero);
            }
            // Triangle indices refer to asset vertices in the order they were added, which works
            // because the helper was cleared first.
            for (int t = 0; t < asset.Triangles.Length; t += 3)
                helper.AddTriangle(asset.Triangles[t], asset.Triangles[t + 1], asset.Triangles[t + 2]);
            // Intro and ray quads are appended after the asset mesh, and their indices come from
            // currentVertCount.
            if (age < 0.20f) Intro(r, age, fit);
            if (fireAge < 0.30f) Rays(r, fireAge);
            vh = null;
        }
        void Intro(Rect r, float t, float fit) {
            float u = Clamp01(t / 0.18f);
            // The triangle shrinks from 150 to 34 reference units over 0.18 s; its alpha reaches 0
            // at 0.18 s, so nothing is drawn in the last 0.02 s.
            float size = Mathf.Lerp(150f, 34f, EaseOut(u)) * fit;
            float a = 0.6f * (1f - u) * opacity;
            // A wide faint glow is drawn first, then a thin bright line at least 1.5 units wide.
            TriangleOutline(r.center, size, 6f * fit, Orange, a * 0.2f);
            TriangleOutline(r.center, size, 2f * Mathf.Max(0.75f, fit), Hot, a);
        }
        void TriangleOutline(Vector2 c, float size, float width, Color tint, float alpha) {
            // These are the corners of an equilateral triangle at radius size around c; 0.866 is
            // cos 30°.
            Vector2 a = c + new Vector2(-size * 0.866f, size * 0.5f);
            Vector2 b = c + new Vector2(size * 0.866f, size * 0.5f);
            Vector2 d = c + new Vector2(0f, -size);
            Line(a,b,width,tint,alpha); Line(b,d,width,tint,alpha); Line(d,a,width,tint,alpha);
        }
        void Rays(Rect r, float f) {
            Vector2 c = r.center; float height = r.height;
            float fadeOut = 1f - f / 0.30f;
            // The same seed on every frame of one burst keeps its 12 rays steady while they fly
            // outward at 1.4 screen heights per second.
            var rng = new System.Random(fireSeed * 7919);
            for (int i = 0; i < 12; i++) {
                float ang = (float)(rng.NextDouble() * Mathf.PI * 2);
                float dist = height * (0.18f + (float)rng.NextDouble() * 0.10f) + f * height * 1.4f;
                float len = height * (0.06f + (float)rng.NextDouble() * 0.10f);
                Vector2 d = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Line(c + d * dist, c + d * (dist + len), 2f, Hot, fadeOut * 0.9f * opacity);
            }
        }
        void Line(Vector2 a, Vector2 b, float width, Color tint, float alpha) {
            // Segments shorter than 0.1 units, or fully transparent ones, add nothing.
            Vector2 d = b - a; if (d.sqrMagnitude < 0.01f || alpha <= 0f) return;
            // n is the perpendicular at half the width, so the quad straddles the segment.
            Vector2 n = new Vector2(-d.y, d.x).normalized * (width * 0.5f);
            Quad(a + n, b + n, b - n, a - n, tint, alpha);
        }
        void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint, float alpha) {
            if (alpha <= 0f) return;
            // The tint is multiplied by the graphic color, and the alpha is replaced by the
            // clamped value times the color's alpha.
            Color vertexColor = tint * color; vertexColor.a = Clamp01(alpha) * color.a;
            int i = vh.currentVertCount;
            vh.AddVert(a, vertexColor, Vector2.zero); vh.AddVert(b, vertexColor, Vector2.zero);
            vh.AddVert(c, vertexColor, Vector2.zero); vh.AddVert(d, vertexColor, Vector2.zero);
            // Two triangles sharing the a–c diagonal form the quad.
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
