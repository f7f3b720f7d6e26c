/*
 * Swaps the overlay prefab of five backpack and reload entity states for a restyled copy while
 * their OnEnter runs. Install adds a prefix, a postfix and a finalizer to each OnEnter. The prefix
 * checks the config switches and whether the state's owner is a Trigger body, then points
 * overlayPrefab at a cached template. The postfix or finalizer then puts the original back from
 * the Saved record. Templates are clones kept under an inactive hidden holder and keyed by the
 * original prefab's instance ID. Each clone has its images disabled, its other graphics
 * recoloured, and a generated boost, charge or reload graphic added. Cleanup destroys the holder
 * and empties the cache.
 */
using System;
using System.Collections.Generic;
using EntityStates.Railgunner.Backpack;
using EntityStates.Railgunner.Reload;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner {
    // Per-state replacement of the native special-meter overlay, restored in a
    // postfix and a finalizer once the state has entered.
    internal static class TriggerChargeUI {
        /// <summary>
        /// Keyed by the original's GetInstanceID; an entry whose clone has been destroyed fails the
        /// truthiness check and is rebuilt.
        /// </summary>
        static readonly Dictionary<int, GameObject> templates = new Dictionary<int, GameObject>();
        static GameObject holder;
        /// <summary>
        /// Makes the failure warning log only once; later failures fall back to the native overlay
        /// without logging.
        /// </summary>
        static bool warned;
        internal static void Install(Harmony harmony) {
            // With Priority.Last, this prefix runs after other prefixes on the same method.
            foreach (var type in new[] { typeof(BaseCharging), typeof(BaseCharged), typeof(Offline), typeof(Reloading), typeof(Boosted) })
                harmony.Patch(AccessTools.Method(type, "OnEnter"), prefix: new HarmonyMethod(typeof(TriggerChargeUI), nameof(Before)) { priority = Priority.Last }, postfix: new HarmonyMethod(typeof(TriggerChargeUI), nameof(After)), finalizer: new HarmonyMethod(typeof(TriggerChargeUI), nameof(Finish)));
            Plugin.Log.LogInfo("Trigger special charge interface registered for the Trigger skin.");
        }
        /// <summary>
        /// Each state type declares its own overlayPrefab, hence the type switch; Get returns null
        /// for any other state, and Set does nothing.
        /// </summary>
        static GameObject Get(EntityStates.EntityState s) {
            if (s is BaseCharging a) return a.overlayPrefab;
            if (s is BaseCharged b) return b.overlayPrefab;
            if (s is Offline c) return c.overlayPrefab;
            if (s is Reloading d) return d.overlayPrefab;
            if (s is Boosted e) return e.overlayPrefab;
            return null;
        }
        static void Set(EntityStates.EntityState s, GameObject value) {
            if (s is BaseCharging a) { a.overlayPrefab = value; return; }
            if (s is BaseCharged b) { b.overlayPrefab = value; return; }
            if (s is Offline c) { c.overlayPrefab = value; return; }
            if (s is Reloading d) { d.overlayPrefab = value; return; }
            if (s is Boosted e) { e.overlayPrefab = value; }
        }
        internal sealed class Saved { internal EntityStates.EntityState State; internal GameObject Overlay; }

        static void Before(EntityStates.EntityState __instance, out Saved __state) {
            __state = null;
            try {
                // Reloading and Boosted follow the reload switch, and the other three states
                // follow the charge switch.
                if ((__instance is Reloading || __instance is Boosted) ? !Plugin.ReloadUiEnabled.Value : !Plugin.ChargeUiEnabled.Value) return;
                if (__instance == null || !__instance.outer || !TriggerFx.IsTrigger(__instance.outer.gameObject)) return;
                GameObject original = Get(__instance);
                if (!original) return;
                GameObject replacement = Template(original);
                // The record is created before the swap, so a throw from Set can still be undone
                // in the catch.
                __state = new Saved { State = __instance, Overlay = original };
                Set(__instance, replacement);
            } catch (Exception e) {
                if (__state != null) Set(__state.State, __state.Overlay);
                __state = null;
                if (!warned) { warned = true; Plugin.Log.LogWarning("Trigger special interface unavailable; native interface retained: " + e); }
            }
        }
        static void After(Saved __state) { if (__state != null) Set(__state.State, __state.Overlay); }
        /// <summary>
        /// Returning __exception passes any exception through unchanged; after a normal OnEnter
        /// both After and this run, and both assign the same original.
        /// </summary>
        static Exception Finish(Exception __exception, Saved __state) { if (__state != null) Set(__state.State, __state.Overlay); return __exception; }

        static GameObject Template(GameObject original) {
            // A cache hit needs both the key and a live clone.
            if (templates.TryGetValue(original.GetInstanceID(), out var cached) && cached) return cached;
            if (!holder) {
                // Because the holder is inactive, its clones stay inactive in the hierarchy even
                // after SetActive(true), and DontDestroyOnLoad keeps them across scene loads.
                holder = new GameObject("TriggerChargeTemplates") { hideFlags = HideFlags.HideAndDontSave };
                holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var clone = UnityEngine.Object.Instantiate(original, holder.transform, false);
            try {
                clone.name = original.name + "_Trigger"; clone.SetActive(true);
                // Offline overlays get orange text and the others the pale line color; the same
                // color goes to every TriggerTextGraphic added by Attach.
                bool offline = original.name.Contains("Offline");
                Color text = offline ? new Color(.95686275f, .6313726f, .41960785f) : new Color(1f, .94509804f, .73333335f);
                foreach (var g in clone.GetComponentsInChildren<Graphic>(true)) {
                    // Every Image and RawImage is disabled so only generated geometry shows; other
                    // graphics take the text color but keep their own alpha.
                    if (g is Image || g is RawImage) g.enabled = false;
                    else { Color c = text; c.a = g.color.a; g.color = c; }
                }
                TriggerTextGraphic.Attach(clone.transform, _ => text);
                bool boost = original.name.Contains("SnipeBoost");
                // Boost overlays get the boost graphic and icon instead of a charge or reload
                // graphic, and are cached and returned early.
                if (boost) { AddBoost(Find(clone.transform, "BarContainer") ?? clone.transform); templates[original.GetInstanceID()] = clone; Plugin.Log.LogInfo("Trigger boost indicator prepared from " + original.name); return clone; }
                // Reload overlays are recognised by an ActiveReloadBarController; their graphic
                // goes on the clone root, while the others go under BarContainer when it exists.
                bool reload = clone.GetComponent<ActiveReloadBarController>();
                Transform parent = reload
                    ? clone.transform : Find(clone.transform, "BarContainer") ?? clone.transform;
                var go = new GameObject(reload ? "TriggerReloadInterface" : "TriggerChargeInterface", typeof(RectTransform), typeof(CanvasRenderer), 
                    reload ? typeof(TriggerReloadGraphic) : typeof(TriggerChargeGraphic));
                go.layer = clone.layer; var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
                // Stretches to fill the parent; as first sibling it draws behind the existing
                // children, while reload graphics are then moved to last so they draw on top.
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; rt.SetAsFirstSibling();
                var graphic = go.GetComponent<MaskableGraphic>(); graphic.raycastTarget = false; graphic.maskable = false; graphic.color = Color.white;
                if (reload) rt.SetAsLastSibling();
                templates[original.GetInstanceID()] = clone; Plugin.Log.LogInfo("Trigger special interface prepared from " + original.name);
                return clone;
            } catch { UnityEngine.Object.Destroy(clone); throw; }
        }
        static void AddBoost(Transform bar) {
            var go = new GameObject("TriggerBoostInterface", typeof(RectTransform), typeof(CanvasRenderer), typeof(TriggerBoostGraphic)) { layer = bar.gameObject.layer };
            var rt = (RectTransform)go.transform; rt.SetParent(bar, false); rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; rt.SetAsLastSibling();
            var graphic = go.GetComponent<TriggerBoostGraphic>(); graphic.raycastTarget = false; graphic.maskable = false; graphic.color = Color.white;
            // The icon is added only when a boost texture is loaded; it is inset 7 units on each
            // side and linked directly to the graphic, which holds it at unit scale.
            if (Plugin.BoostIcon) {
                var icon = new GameObject("TriggerBoostIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage)) { layer = bar.gameObject.layer };
                var iconRect = (RectTransform)icon.transform; iconRect.SetParent(bar, false);
                iconRect.anchorMin = Vector2.zero; iconRect.anchorMax = Vector2.one; iconRect.offsetMin = new Vector2(7f, 7f); iconRect.offsetMax = new Vector2(-7f, -7f); iconRect.SetAsLastSibling();
                RawImage image = icon.GetComponent<RawImage>(); image.texture = Plugin.BoostIcon; image.raycastTarget = false; image.maskable = false; graphic.Icon = iconRect;
            }
        }
        /// <summary>
        /// Searches the root and all descendants, including inactive ones, and returns the first
        /// name match.
        /// </summary>
        static Transform Find(Transform root, string name) { foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t; return null; }
        /// <summary>
        /// The cache is cleared together with the holder because every cached clone is a child of
        /// it.
        /// </summary>
        internal static void Cleanup() { if (holder) UnityEngine.Object.Destroy(holder); holder = null; templates.Clear(); }
    }
}
