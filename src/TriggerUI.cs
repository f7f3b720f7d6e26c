/*
 * Swaps the game's character UI to a gold Trigger theme on a per-instance basis, while leaving the
 * shared game assets untouched. Install attaches Harmony postfixes to scoreboard strips, ally
 * cards, skill icons, crosshairs, reload and scope indicators, and sniper target markers. Each
 * postfix works out which body or master the element belongs to and checks whether that character
 * wears the skin named "skinTriggerRailgunner". Only then does it add a component that applies the
 * override, and that component keeps re-syncing afterwards. Skin choices recorded through
 * SkinApplying cover masters that have no body yet. Recolored copies are cached in
 * TriggerUiAssets, and Cleanup restores and destroys everything this code created.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace TriggerRailgunner
{
    static class TriggerUI
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Reflection lookups cached per runtime type and then per member name. Misses are stored
        /// as null so a failed search is not repeated.
        /// </summary>
        static readonly Dictionary<Type, Dictionary<string, MemberInfo>> members = new Dictionary<Type, Dictionary<string, MemberInfo>>();
        /// <summary>
        /// Skin choices keyed by master instance ID. The weak reference does not keep a master
        /// alive, and it lets a lookup confirm that the ID still belongs to the same master.
        /// </summary>
        static readonly Dictionary<int, Choice> choices = new Dictionary<int, Choice>();
        /// <summary>
        /// Live theme and portrait components, registered from their own callbacks so Cleanup can
        /// reach every one, including disabled ones.
        /// </summary>
        static readonly HashSet<TriggerUiTheme> themes = new HashSet<TriggerUiTheme>();
        static readonly HashSet<TriggerUiPortrait> portraits = new HashSet<TriggerUiPortrait>();
        /// <summary>
        /// Resolves to SkinCatalog.GetBodySkinDefs when that type exists, otherwise to
        /// BodyCatalog.GetBodySkins, and stays null if neither is found; Selected(CharacterMaster)
        /// checks for null before invoking it.
        /// </summary>
        static readonly MethodInfo getBodySkins = AccessTools.Method(typeof(BodyCatalog).Assembly.GetType("RoR2.SkinCatalog"), "GetBodySkinDefs", new[] { typeof(BodyIndex) })
            ?? AccessTools.Method(typeof(BodyCatalog), "GetBodySkins", new[] { typeof(BodyIndex) });
        internal static Texture Portrait;
        /// <summary>
        /// Cleared again when no hook patches or on Cleanup; every selection check returns false
        /// while it is off.
        /// </summary>
        internal static bool Installed;
        /// <summary>
        /// Limits logging to one warning per install, so a per-frame failure cannot flood the log.
        /// </summary>
        static bool warned;

        sealed class Choice { internal WeakReference<CharacterMaster> Master; internal bool Trigger; }
        /// <summary>
        /// Reads a field or property by name, whatever its visibility, and returns null for a null
        /// object or an unknown member. It walks base types with DeclaredOnly, so a private member
        /// declared on an ancestor is still found. A property is preferred over a field of the same
        /// name on the same class.
        /// </summary>
        internal static object Read(object obj, string name)
        {
            if (obj == null) return null;
            Type type = obj.GetType();
            Dictionary<string, MemberInfo> cache;
            if (!members.TryGetValue(type, out cache)) members[type] = cache = new Dictionary<string, MemberInfo>();
            MemberInfo member;
            if (!cache.TryGetValue(name, out member))
            {
                member = null;
                for (Type cursor = type; cursor != null && member == null; cursor = cursor.BaseType)
                {
                    const BindingFlags Own = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    member = (MemberInfo)cursor.GetProperty(name, Own) ?? cursor.GetField(name, Own);
                }
                cache[name] = member;
            }
            if (member is FieldInfo field) return field.GetValue(obj);
            return !(member is PropertyInfo property) ? null : property.GetValue(obj, null);
        }

        /// <summary>
        /// Success is counted per hook, and each hook is optional. The install fails, and throws,
        /// only when none of them could be patched.
        /// </summary>
        internal static void Install(Harmony harmony, Texture portrait)
        {
            Portrait = portrait;
            Installed = true;
            int installed = 0;
            installed += Patch(harmony, typeof(ScoreboardStrip), "SetMaster", nameof(AfterPortrait));
            installed += Patch(harmony, typeof(ScoreboardStrip), "Update", nameof(AfterPortrait));
            installed += Patch(harmony, typeof(AllyCardController), "LateUpdate", nameof(AfterPortrait));
            installed += Patch(harmony, typeof(SkillIcon), "Update", nameof(AfterSkill));
            installed += Patch(harmony, typeof(CrosshairController), "LateUpdate", nameof(AfterCrosshair));
            installed += Patch(harmony, typeof(ActiveReloadBarController), "OnEnable", nameof(AfterIndicator));
            installed += Patch(harmony, typeof(ActiveReloadBarController), "SetTValue", nameof(AfterIndicator));
            installed += Patch(harmony, typeof(SniperScopeChargeIndicatorController), "FixedUpdate", nameof(AfterIndicator));
            installed += Patch(harmony, typeof(SniperTargetViewer), "Update", nameof(AfterTargets));
            if (installed == 0) { Installed = false; throw new MissingMethodException("Supported character UI methods not found"); }
            Plugin.Log.LogInfo("Trigger UI registered: " + installed + " per-instance portrait/skill/crosshair hooks; shared game assets unchanged.");
        }
        /// <summary>
        /// Returns 1 when the postfix is attached and 0 when the target is missing or patching
        /// throws, so Install can add the results up. Priority.Last runs this postfix after other
        /// postfixes on the same method.
        /// </summary>
        static int Patch(Harmony harmony, Type type, string method, string callback)
        {
            MethodInfo original = AccessTools.Method(type, method);
            if (original == null) { Plugin.Log.LogWarning("Trigger UI optional hook missing: " + type.Name + "." + method); return 0; }
            try { harmony.Patch(original, postfix: new HarmonyMethod(typeof(TriggerUI), callback) { priority = Priority.Last }); return 1; }
            catch (Exception e) { Plugin.Log.LogWarning("Trigger UI optional hook unavailable: " + type.Name + "." + method + ": " + e.Message); return 0; }
        }

        /// <summary>
        /// Entry point called while a skin is being applied; exceptions become a one-time warning
        /// so skin application itself is not interrupted.
        /// </summary>
        internal static void SkinApplying(ModelSkinController controller, int index)
        {
            try { RecordChoice(controller, index); }
            catch (Exception e) { Warn(e); }
        }
        static void RecordChoice(ModelSkinController controller, int index)
        {
            // An invalid scene rules out controllers that are not placed in a loaded scene, such
            // as prefab assets, so nothing is stored on them.
            if (!Installed || !controller || controller.skins == null || !controller.gameObject.scene.IsValid()) return;
            bool trigger = false;
            // Controllers that do not offer the Trigger skin at all get no state component, and
            // Selected then falls back to its other checks.
            foreach (SkinDef skin in controller.skins) if (skin && skin.name == "skinTriggerRailgunner") { trigger = true; break; }
            if (!trigger) return;
            TriggerSkinUiState state = controller.GetComponent<TriggerSkinUiState>();
            if (!state) state = controller.gameObject.AddComponent<TriggerSkinUiState>();
            // Out-of-range indices, including -1, mark the model as not Trigger rather than
            // throwing.
            state.Trigger = index >= 0 && index < controller.skins.Length && controller.skins[index] && controller.skins[index].name == "skinTriggerRailgunner";
            CharacterBody body = controller.GetComponentInParent<CharacterBody>();
            CharacterMaster master = body ? Read(body, "master") as CharacterMaster : null;
            // Also recorded under the master, so Selected(CharacterMaster) can answer while that
            // master has no body.
            if (master) choices[master.GetInstanceID()] = new Choice { Master = new WeakReference<CharacterMaster>(master), Trigger = state.Trigger };
        }

        /// <summary>
        /// Checks from the most to the least direct evidence: the recorded state component on the
        /// model, then the TriggerVisual flag, then the body's skinIndex against the model's skin
        /// list. It returns false whenever the UI option is off or the model is missing.
        /// </summary>
        internal static bool Selected(CharacterBody body)
        {
            if (!Installed || !Plugin.UiEnabled.Value || !body || !body.modelLocator || !body.modelLocator.modelTransform) return false;
            Transform model = body.modelLocator.modelTransform;
            TriggerSkinUiState state = model.GetComponent<TriggerSkinUiState>();
            if (state) return state.Trigger;
            TriggerVisual visual = model.GetComponent<TriggerVisual>();
            if (visual) return visual.IsApplied;
            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            object value = Read(body, "skinIndex");
            if (!controller || controller.skins == null || value == null) return false;
            // skinIndex is read by reflection as an object of unknown integral type, so it is
            // widened to long before the range check.
            long index = Convert.ToInt64(value);
            return index >= 0 && index < controller.skins.Length && controller.skins[index] && controller.skins[index].name == "skinTriggerRailgunner";
        }

        /// <summary>
        /// A living body takes precedence. Without a body, the recorded choice is used, and only if
        /// that is missing is the skin read from the loadout. For example, a master whose loadout
        /// gives skin index 2 for its body is Trigger only when element 2 of the catalog's skin
        /// list for that body index is named "skinTriggerRailgunner".
        /// </summary>
        internal static bool Selected(CharacterMaster master)
        {
            if (!Installed || !Plugin.UiEnabled.Value || !master) return false;
            CharacterBody body = master.GetBody();
            if (body) return Selected(body);
            Choice choice;
            CharacterMaster target;
            // The target == master check rejects a stale entry whose master has been collected or
            // whose instance ID now belongs to another object.
            if (choices.TryGetValue(master.GetInstanceID(), out choice) && choice.Master.TryGetTarget(out target) && target == master) return choice.Trigger;
            GameObject prefab = Read(master, "bodyPrefab") as GameObject;
            // Read returns null for a null object, so a missing loadout falls through to the null
            // check below instead of throwing.
            object loadout = Read(Read(master, "loadout"), "bodyLoadoutManager");
            if (!prefab || loadout == null) return false;
            BodyIndex index = BodyCatalog.FindBodyIndex(prefab);
            if (index == BodyIndex.None) return false;
            MethodInfo getIndex = AccessTools.Method(loadout.GetType(), "GetSkinIndex", new[] { typeof(BodyIndex) });
            if (getIndex == null) return false;
            int skinIndex = Convert.ToInt32(getIndex.Invoke(loadout, new object[] { index }));
            SkinDef[] skins = getBodySkins != null ? getBodySkins.Invoke(null, new object[] { index }) as SkinDef[] : null;
            return skins != null && skinIndex >= 0 && skinIndex < skins.Length && skins[skinIndex] && skins[skinIndex].name == "skinTriggerRailgunner";
        }

        /// <summary>
        /// Finds the body a HUD element belongs to by trying, in order, the skill's owner, the
        /// enclosing HudElement's target body, the owner's sourceGameObject, and finally the target
        /// body of the HUD. The GetComponentInParent calls include inactive objects, so hidden
        /// elements still resolve.
        /// </summary>
        internal static CharacterBody Body(Component owner)
        {
            if (!owner) return null;
            GenericSkill skill = Read(owner, "targetSkill") as GenericSkill;
            if (skill) return skill.GetComponentInParent<CharacterBody>();
            HudElement element = owner.GetComponentInParent<HudElement>(true);
            if (element)
            {
                CharacterBody direct = Read(element, "targetCharacterBody") as CharacterBody;
                if (direct) return direct;
                GameObject bodyObject = Read(element, "targetBodyObject") as GameObject;
                if (bodyObject) return bodyObject.GetComponent<CharacterBody>();
            }
            GameObject source = Read(owner, "sourceGameObject") as GameObject;
            if (source)
            {
                CharacterBody body = source.GetComponent<CharacterBody>();
                if (body) return body;
            }
            HUD hud = Read(owner, "hud") as HUD;
            // The HUD may be held by the owner, by its HudElement, or only be found up the
            // hierarchy; each source is tried only when the previous one found nothing.
            if (!hud && element) hud = Read(element, "hud") as HUD;
            if (!hud) hud = owner.GetComponentInParent<HUD>(true);
            GameObject target = hud ? Read(hud, "targetBodyObject") as GameObject : null;
            return target ? target.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// Scoreboard strips and ally cards expose their master under one of these two names; any
        /// other owner yields null, which Selected treats as not Trigger.
        /// </summary>
        internal static CharacterMaster Master(Component owner)
        {
            return (Read(owner, "master") as CharacterMaster) ?? (Read(owner, "sourceMaster") as CharacterMaster);
        }

        /// <summary>
        /// An existing component is always re-synced so it can restore the portrait once the master
        /// stops being Trigger. A new component is added only when the master is currently
        /// selected.
        /// </summary>
        static void AfterPortrait(Component __instance)
        {
            try
            {
                TriggerUiPortrait part = __instance.GetComponent<TriggerUiPortrait>();
                if (!part && !Selected(Master(__instance))) return;
                if (!part) part = __instance.gameObject.AddComponent<TriggerUiPortrait>();
                part.Configure(__instance);
                part.Sync();
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// The true flag tells the theme it is painting a skill icon.
        /// </summary>
        static void AfterSkill(Component __instance) { Paint(__instance, __instance.transform, true); }

        static void AfterCrosshair(Component __instance)
        {
            try
            {
                // Crosshairs that have a "Flavor, Ready" child get the dedicated style component.
                // All others, and any crosshair whose styling throws, fall through to the generic
                // paint.
                if (__instance && __instance.transform.Find("Flavor, Ready"))
                {
                    TriggerCrosshairStyle style = __instance.GetComponent<TriggerCrosshairStyle>();
                    if (!style && !Selected(Body(__instance))) return;
                    if (!style) style = __instance.gameObject.AddComponent<TriggerCrosshairStyle>();
                    style.Configure(__instance);
                    return;
                }
            }
            catch (Exception e) { Warn(e); }
            Paint(__instance, __instance.transform, false);
        }

        static void AfterIndicator(Component __instance)
        {
            // Indicators that already carry a TriggerReloadGraphic anywhere below them, active or
            // not, are left alone so the generic theme does not overlap it.
            if (__instance && __instance.GetComponentInChildren<TriggerReloadGraphic>(true)) return;
            Paint(__instance, __instance.transform, false);
        }

        static void AfterTargets(Component __instance)
        {
            try
            {
                if (!Selected(Body(__instance))) return;
                // Each marker in the viewer's hurt-box map gets either the weak-point graphic or
                // the generic theme, depending on the setting; values that are not GameObjects are
                // skipped.
                System.Collections.IDictionary markers = Read(__instance, "hurtBoxToVisualizer") as System.Collections.IDictionary;
                if (markers == null) return;
                foreach (object value in markers.Values)
                {
                    GameObject marker = value as GameObject;
                    if (!marker) continue;
                    if (Plugin.WeakPointsEnabled.Value) TriggerWeakPointGraphic.Attach(marker);
                    else Paint(__instance, marker.transform, false);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Mirrors AfterPortrait: the selection check only gates adding a new TriggerUiTheme on
        /// root, while an existing one is re-synced every call so it can undo itself.
        /// </summary>
        static void Paint(Component owner, Transform root, bool skill)
        {
            try
            {
                TriggerUiTheme part = root.GetComponent<TriggerUiTheme>();
                if (!part && !Selected(Body(owner))) return;
                if (!part) part = root.gameObject.AddComponent<TriggerUiTheme>();
                part.Configure(owner, skill);
                part.Sync();
            }
            catch (Exception e) { Warn(e); }
        }
        internal static void Track(TriggerUiTheme part, bool add) { if (add) themes.Add(part); else themes.Remove(part); }
        internal static void Track(TriggerUiPortrait part, bool add) { if (add) portraits.Add(part); else portraits.Remove(part); }
        internal static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            Plugin.Log.LogWarning("Trigger UI element unavailable; native interface retained: " + e);
        }
        /// <summary>
        /// Installed is cleared first so hooks that fire during teardown add nothing.
        /// </summary>
        internal static void Cleanup()
        {
            Installed = false;
            // Loops over copies because disabling or restoring a part may run callbacks that
            // change these sets mid-loop.
            foreach (TriggerUiTheme part in new List<TriggerUiTheme>(themes)) if (part) { part.Restore(); part.enabled = false; UnityEngine.Object.Destroy(part); }
            foreach (TriggerUiPortrait part in new List<TriggerUiPortrait>(portraits)) if (part) { part.Restore(); part.enabled = false; UnityEngine.Object.Destroy(part); }
            themes.Clear(); portraits.Clear(); choices.Clear(); members.Clear(); Portrait = null; TriggerUiAssets.Cleanup(); warned = false;
        }
    }

    /// <summary>
    /// Marker on a skinned model holding the outcome of the latest skin application;
    /// Selected(CharacterBody) reads it before any other source.
    /// </summary>
    public sealed class TriggerSkinUiState : MonoBehaviour { internal bool Trigger; }

    /// <summary>
    /// Builds gold-recolored copies of sprites, textures and materials, caches them per source and
    /// tint mode, and owns every object it creates until Cleanup.
    /// </summary>
    static class TriggerUiAssets
    {
        static readonly Dictionary<Key, Sprite> sprites = new Dictionary<Key, Sprite>();
        static readonly Dictionary<Key, Texture> textures = new Dictionary<Key, Texture>();
        static readonly Dictionary<Key, Material> materials = new Dictionary<Key, Material>();
        static readonly HashSet<Material> ownedMaterials = new HashSet<Material>();
        static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Cache key pairing a source's instance ID with the tint mode, so one source can have two
        /// cached copies.
        /// </summary>
        struct Key : IEquatable<Key> { internal int Id; internal bool All;
            public bool Equals(Key other) { return Id == other.Id && All == other.All; }
            public override bool Equals(object obj) { return obj is Key && Equals((Key)obj); }
            public override int GetHashCode() { return Id * 397 ^ (All ? 1 : 0); } }
        static bool warned;

        // Sprites can be packed inside atlases, so compose only their UV rectangle on the GPU.
        internal static Sprite Gold(Sprite source, bool all)
        {
            if (!source) return source;
            Key key = new Key { Id = source.GetInstanceID(), All = all };
            Sprite cached;
            if (sprites.TryGetValue(key, out cached)) return cached;
            // The source itself is cached when recoloring changes nothing or throws, so later
            // calls return immediately.
            Sprite replacement = source;
            try
            {
                Vector2[] uvs = source.uv, geometry = source.vertices;
                float minimumX = 1f, minimumY = 1f, maximumX = 0f, maximumY = 0f;
                foreach (Vector2 uv in uvs) { minimumX = Math.Min(minimumX, uv.x); minimumY = Math.Min(minimumY, uv.y); maximumX = Math.Max(maximumX, uv.x); maximumY = Math.Max(maximumY, uv.y); }
                Rect uvBounds = new Rect(minimumX, minimumY, maximumX - minimumX, maximumY - minimumY);
                // Degenerate UV bounds return the source without caching it.
                if (uvBounds.width <= 0f || uvBounds.height <= 0f) return source;
                int width, height;
                Color32[] atlas = Read(source.texture, uvBounds, 1024, out width, out height);
                Vector2[] vertices = new Vector2[geometry.Length], coordinates = new Vector2[uvs.Length];
                Rect sourceRect = source.rect;
                // Caps the longest side of the copy at 512 pixels. A 1024 by 256 sprite gives
                // scale 0.5 and a 512 by 128 copy.
                float scale = Math.Min(1f, 512f / Math.Max(sourceRect.width, sourceRect.height));
                int targetWidth = Math.Max(1, (int)Math.Round(sourceRect.width * scale));
                int targetHeight = Math.Max(1, (int)Math.Round(sourceRect.height * scale));
                for (int i = 0; i < geometry.Length; i++)
                {
                    // Sprite vertices are in units relative to the pivot. Multiplying by
                    // pixelsPerUnit and adding the pivot gives pixels from the rect's corner, and
                    // dividing by the rect size normalizes them to 0 to 1.
                    vertices[i] = new Vector2((geometry[i].x * source.pixelsPerUnit + source.pivot.x) / sourceRect.width, (geometry[i].y * source.pixelsPerUnit + source.pivot.y) / sourceRect.height);
                    // UVs are re-expressed relative to the atlas region read above, so 0 to 1
                    // spans only this sprite's part of the atlas.
                    coordinates[i] = new Vector2((uvs[i].x - minimumX) / uvBounds.width, (uvs[i].y - minimumY) / uvBounds.height);
                }
                Color32[] pixels = UiSpriteRaster.Draw(targetWidth, targetHeight, vertices, coordinates, source.triangles, atlas, width, height);
                if (Recolor(pixels, all))
                {
                    Texture2D texture = Make(pixels, targetWidth, targetHeight, source.name + "_TriggerGold");
                    texture.filterMode = source.texture.filterMode;
                    // Scaling pixelsPerUnit and the border by the same factor keeps the on-screen
                    // size and nine-slice margins unchanged. In the example above, 1024 pixels at
                    // 100 units and 512 pixels at 50 units both come to 10.24 units.
                    replacement = Sprite.Create(texture, new Rect(0f, 0f, targetWidth, targetHeight),
                        new Vector2(source.pivot.x / sourceRect.width, source.pivot.y / sourceRect.height),
                        source.pixelsPerUnit * scale, 0u, SpriteMeshType.FullRect, source.border * scale);
                    replacement.name = source.name + "_TriggerGold";
                    owned.Add(replacement);
                }
            }
            catch (Exception e) { Warn(e); }
            sprites[key] = replacement;
            return replacement;
        }

        internal static Texture Gold(Texture source, bool all)
        {
            if (!source) return source;
            Key key = new Key { Id = source.GetInstanceID(), All = all };
            Texture cached;
            if (textures.TryGetValue(key, out cached)) return cached;
            Texture replacement = source;
            try
            {
                int width, height;
                Color32[] pixels = Read(source, new Rect(0f, 0f, 1f, 1f), 1024, out width, out height);
                if (Recolor(pixels, all))
                {
                    Texture2D texture = Make(pixels, width, height, source.name + "_TriggerGold");
                    texture.filterMode = source.filterMode;
                    texture.wrapMode = source.wrapMode;
                    replacement = texture;
                }
            }
            catch (Exception e) { Warn(e); }
            textures[key] = replacement;
            return replacement;
        }

        internal static Material Gold(Material source, bool all)
        {
            if (!source) return source;
            Key key = new Key { Id = source.GetInstanceID(), All = all };
            Material cached;
            if (materials.TryGetValue(key, out cached)) return cached;
            // Works on a copy so the shared source material is never modified. If no property
            // changes, the copy is destroyed and the source is cached instead.
            Material copy = new Material(source);
            bool changed = false;
            foreach (string name in new[] { "_Color", "_TintColor", "_EmColor" }) if (copy.HasProperty(name))
            {
                Color color = copy.GetColor(name), replacement = UiPalette.Tint(color, all); if (!color.Equals(replacement)) { copy.SetColor(name, replacement); changed = true; }
            }
            foreach (string name in new[] { "_RemapTex", "_RampTex" }) if (copy.HasProperty(name))
            {
                Texture original = copy.GetTexture(name), replacement = Gold(original, all);
                if (original != replacement) { copy.SetTexture(name, replacement); changed = true; }
            }
            if (changed) { copy.name = source.name + "_TriggerGold"; owned.Add(copy); ownedMaterials.Add(copy); cached = copy; }
            else { UnityEngine.Object.Destroy(copy); cached = source; }
            materials[key] = cached;
            return cached;
        }

        /// <summary>
        /// Re-applies the tint to color properties, but only on materials created here, so shared
        /// game materials are never touched.
        /// </summary>
        internal static void Maintain(Material material, bool all)
        {
            if (!material || !ownedMaterials.Contains(material)) return;
            foreach (string name in new[] { "_Color", "_TintColor", "_EmColor" }) if (material.HasProperty(name))
            {
                Color color = material.GetColor(name), replacement = UiPalette.Tint(color, all);
                if (!color.Equals(replacement)) material.SetColor(name, replacement);
            }
        }

        /// <summary>
        /// Copies the uv region of any texture, readable or not, by blitting it into a temporary
        /// render texture and reading it back. The longest side is capped at limit. For example, a
        /// full 2048 by 1024 texture with limit 1024 gives factor 0.5 and a 1024 by 512 result.
        /// </summary>
        internal static Color32[] Read(Texture source, Rect uv, int limit, out int width, out int height)
        {
            float sourceWidth = Math.Max(1f, source.width * uv.width), sourceHeight = Math.Max(1f, source.height * uv.height);
            float factor = Math.Min(1f, limit / Math.Max(sourceWidth, sourceHeight));
            width = Math.Max(1, (int)Math.Round(sourceWidth * factor));
            height = Math.Max(1, (int)Math.Round(sourceHeight * factor));
            RenderTexture previous = RenderTexture.active, target = null;
            Texture2D read = null;
            bool sRgbWrite = GL.sRGBWrite;
            try
            {
                target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // sRGB writes are enabled only in linear color space. The previous setting and the
                // active render target are put back in the finally block.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, target, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
                RenderTexture.active = target;
                read = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
                read.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                read.Apply(false, false);
                return read.GetPixels32();
            }
            finally { RenderTexture.active = previous; GL.sRGBWrite = sRgbWrite;
                // The temporary target and the readback texture are released even when a step
                // throws; the returned pixel array is already a separate copy.
                if (target) RenderTexture.ReleaseTemporary(target); if (read) UnityEngine.Object.Destroy(read); }
        }

        /// <summary>
        /// Rewrites the array in place and reports whether any pixel changed, which decides whether
        /// a copy is worth keeping.
        /// </summary>
        static bool Recolor(Color32[] pixels, bool all)
        {
            bool changed = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 replacement = UiPalette.Pixel(pixels[i], all);
                if (!replacement.Equals(pixels[i])) changed = true;
                pixels[i] = replacement;
            }
            return changed;
        }

        internal static Texture2D Make(Color32[] pixels, int width, int height, string name)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(pixels);
            // Uploading with makeNoLongerReadable frees the CPU-side pixel copy. Registering in
            // owned lets Cleanup destroy the texture.
            texture.Apply(false, true);
            owned.Add(texture);
            return texture;
        }

        static void Warn(Exception e)
        {
            if (warned) return;
            warned = true;
            Plugin.Log.LogWarning("Trigger UI texture copy unavailable for an element; original retained: " + e);
        }

        /// <summary>
        /// Destroys every created sprite, texture and material and empties the caches, so the next
        /// call rebuilds from the sources.
        /// </summary>
        internal static void Cleanup()
        {
            foreach (UnityEngine.Object item in owned) if (item) UnityEngine.Object.Destroy(item);
            owned.Clear(); ownedMaterials.Clear(); sprites.Clear(); textures.Clear(); materials.Clear(); warned = false;
        }
    }

    /// <summary>
    /// A very high execution order runs LateUpdate after most other scripts, so the portrait is
    /// re-applied after the game's own updates in the same frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class TriggerUiPortrait : MonoBehaviour
    {
        readonly UiOverride<Texture> texture = new UiOverride<Texture>();
        Component owner;
        UnityEngine.UI.RawImage image;

        internal void Configure(Component value) { owner = value; }

        internal void Sync()
        {
            try
            {
                // Ally cards and scoreboard strips hold their portrait under different names. When
                // the image changes, the old one is restored before the override moves to the new
                // one.
                UnityEngine.UI.RawImage current = TriggerUI.Read(owner, "classIcon") as UnityEngine.UI.RawImage ?? TriggerUI.Read(owner, "portraitIconImage") as UnityEngine.UI.RawImage;
                if (current != image) { Restore(); image = current; }
                if (!image) return;
                // Both the swap and the undo go through the override with a setter, so the image's
                // texture is written only through that object.
                if (TriggerUI.Portrait && TriggerUI.Selected(TriggerUI.Master(owner))) texture.Apply(image.texture, TriggerUI.Portrait, value => image.texture = value);
                else Restore();
            }
            catch (Exception e) { Restore(); TriggerUI.Warn(e); }
        }

        internal void Restore() { if (image) texture.Restore(image.texture, value => image.texture = value); }
        void OnEnable() { TriggerUI.Track(this, true); }
        void LateUpdate() { Sync(); }
        /// <summary>
        /// Disabling only restores the portrait and stays registered; unregistering happens on
        /// destroy, so Cleanup still reaches disabled parts.
        /// </summary>
        void OnDisable() { Restore(); }
        void OnDestroy() { Restore(); TriggerUI.Track(this, false); }
    }
}
