/*
 * Registers a "Trigger" skin for Railgunner and swaps in a custom visual whenever a model applies
 * that skin. Awake binds the config entries and loads the body and weapon asset files from the
 * plugin's assets folder. It then reads the Railgunner body prefab, records its rest pose, builds
 * and registers the SkinDef, and patches ModelSkinController's skin application with Harmony. Each
 * application first removes any existing TriggerVisual. When it finishes, a new TriggerVisual is
 * attached only if the chosen index points at the Trigger skin. A per-controller revision counter
 * keeps an older asynchronous application from attaching after a newer one has started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TriggerRailgunner
{
    [BepInPlugin(Guid, "Trigger Railgunner", "0.19.0")]
    [BepInDependency("com.bepis.r2api.skins", "1.4.7")]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this ID.
        /// </summary>
        public const string Guid = "local.trigger.railgunner";
        internal static ManualLogSource Log;
        /// <summary>
        /// Set once in Awake and read statically by the other feature classes. The optional assets
        /// stay null when their file fails to load, so readers must check for null.
        /// </summary>
        internal static AssetData BodyAsset, WeaponAsset;
        internal static ReferencePose Reference;
        internal static NativeModelEffects NativeEffects;
        internal static MenuPoseData MenuPoseAsset;
        internal static ScopeMeshData ScopeAsset;
        internal static SkinDef TriggerSkin;
        /// <summary>
        /// Other code reads these through Value. Entries whose description says "Restart required"
        /// are read during setup: ShotEffects, for example, is checked only once, in Awake, to
        /// decide whether TriggerFx.Prepare runs.
        /// </summary>
        internal static ConfigEntry<bool> HairMotion, CapeMotion, MenuPoseEnabled, MenuGunCheck,
                                          HideItemDisplays, ShotEffects, ChargeUiEnabled, ReloadUiEnabled,
                                          WeakPointsEnabled, ScopeEnabled, UiEnabled, ScopeAnimated, ZzzFont,
                                          CrosshairEnabled, Overheat, OverheatParticles, KillBanner,
                                          ReloadGestureEnabled;
        internal static ConfigEntry<float> MenuCloserBy, MenuLeftShift, MenuIdleAmplitude,
                                           OverheatBrightness, KillBannerScale;
        internal static ConfigEntry<bool> MenuIdleMotion;
        internal static TriggerFont FontAsset;
        internal static string AssetsDir;
        internal static Texture2D BoostIcon;
        internal static ConfigEntry<float> ScopeOpacity, WeaponScale, GlowStrength;
        internal static ConfigEntry<Vector3> WeaponOffset, WeaponRotation;
        /// <summary>
        /// Maps a controller's instance ID to the number of asynchronous skin applications started
        /// on it. An application attaches the visual only if its number is still the latest when it
        /// finishes.
        /// </summary>
        static readonly Dictionary<int, int> Revisions = new Dictionary<int, int>();
        /// <summary>
        /// Stays null if Awake throws before patching, which is why OnDestroy checks it.
        /// </summary>
        Harmony harmony;

        void Awake()
        {
            Log = Logger;
            HairMotion = Config.Bind("Appearance", "HairMotion", true,
                "Hair physics (ponytail and locks): inertia, gravity, collisions with the body and the cape. Off = hair follows the animation rigidly.");
            CapeMotion = Config.Bind("Appearance", "CapeMotion", true,
                "Cape cloth physics: a 7-column sheet with inertia, gravity and collisions with the body. Off = cape follows the animation rigidly.");
            MenuPoseEnabled = Config.Bind("Menu", "TriggerPose", true,
                "Use the artwork-inspired Trigger pose on the survivor selection mannequin.");
            MenuCloserBy = Config.Bind("Menu", "CloserBy", 0.18f,
                new ConfigDescription(
                    "Bring the selection preview toward its camera by this fraction of the distance, keeping its feet on the floor. 0 restores the previous placement. Menu only.",
                    new AcceptableValueRange<float>(0f, 0.35f)));
            MenuLeftShift = Config.Bind("Menu", "LeftShift", 0.12f,
                new ConfigDescription(
                    "Move the selection preview to screen-left, as a fraction of the mannequin height. Keeps the accepted camera distance and pose. Menu only.",
                    new AcceptableValueRange<float>(0f, 0.30f)));
            MenuIdleMotion = Config.Bind("Menu", "IdleMotion", true,
                "Natural idle on the Trigger menu pose: breathing, slow weight shift, the head looking around. Feet, rifle and hands stay in place. Menu only.");
            MenuGunCheck = Config.Bind("Menu", "GunCheck", true,
                "Every 9-14 s Trigger lifts her rifle and inspects it, like her idle in Zenless Zone Zero. Requires IdleMotion. Menu only.");
            MenuIdleAmplitude = Config.Bind("Menu", "IdleAmplitude", 1f,
                new ConfigDescription("Strength of the menu idle motion. 0 freezes the pose, 1 is the default, 2 is twice as strong.",
                    new AcceptableValueRange<float>(0f, 2f)));
            GlowStrength = Config.Bind("Appearance", "GlowStrength", 0.65f,
                new ConfigDescription("Brightness of the model's original emissive details. 0 turns them off. Restart required.", new AcceptableValueRange<float>(0f, 3f)));
            HideItemDisplays = Config.Bind("Appearance", "HideItems", true,
                "Hide item and equipment displays on Trigger. They are placed for Railgunner's skeleton and float around Trigger's proportions.");
            ShotEffects = Config.Bind("Effects", "TriggerShots", true,
                "Sky-blue shots and mines for players using the Trigger skin: pistol, scoped shots, supercharge and the mines' red glow. Cryo keeps its ice color. Restart required.");
            Overheat = Config.Bind("Effects", "Overheat", true,
                "The rifle overheats while the special (R, Supercharge) charges: the barrel, rail and vents glow red, orange then white-hot, flash sky-blue on the shot and cool down. Works with Supercharge and Cryocharge.");
            OverheatParticles = Config.Bind("Effects", "OverheatParticles", true,
                "Sparks from the hot rifle and steam while it cools down. Requires Overheat.");
            OverheatBrightness = Config.Bind("Effects", "OverheatBrightness", 1f,
                new ConfigDescription("Brightness of the overheating glow.", new AcceptableValueRange<float>(0.25f, 2f)));
            KillBanner = Config.Bind("Interface", "TargetEliminated", true,
                "Show a Zenless Zone Zero style TARGET ELIMINATED banner when you kill an enemy with a scoped or special (R) shot that hit its weak point.");
            KillBannerScale = Config.Bind("Interface", "TargetEliminatedScale", 0.35f,
                new ConfigDescription("Size of the TARGET ELIMINATED banner (top-left of the screen). 1 is the original large size. Restart required.", new AcceptableValueRange<float>(0.2f, 1f)));
            ReloadGestureEnabled = Config.Bind("Weapon", "ReloadGesture", true,
                "During the active reload the left hand goes under the rifle's cell housing and slaps it in when you click in the window (the rifle kicks), slips off on a miss, or pushes it in slowly when the bar ends.");
            ChargeUiEnabled = Config.Bind("Interface", "TriggerSpecialUI", true,
                "Trigger-style special (R) charging, charged and rebooting gauges, same size and place as the native ones.");
            ReloadUiEnabled = Config.Bind("Interface", "TriggerReloadUI", true,
                "Trigger-style active reload bar after a scoped shot: metal end caps, sky-blue progress, orange perfect window. Same size and place as the native bar.");
            CrosshairEnabled = Config.Bind("Interface", "TriggerCrosshair", true,
                "Railgunner's normal crosshair in the Trigger scope colors (pale gold and orange).");
            ZzzFont = Config.Bind("Interface", "ZZZFont", true,
                "Draw the Trigger interface labels (crosshair, gauges) with Tektur, a free font close to Zenless Zone Zero's lettering.");
            WeakPointsEnabled = Config.Bind("Scope", "TriggerWeakPoints", true,
                "Weak points in the scope shown as Trigger triangles that lock on with a short animation.");
            UiEnabled = Config.Bind("Interface", "TriggerUI", true,
                "Trigger portraits and gold character UI, only for players using the Trigger skin.");
            ScopeEnabled = Config.Bind("Scope", "TriggerScope", true,
                "Use the gold Trigger scope interface for this skin. Restart required.");
            ScopeAnimated = Config.Bind("Scope", "Animated", true,
                "Short, smooth scope opening (about 0.15 s) and a kick with rays on each shot.");
            ScopeOpacity = Config.Bind("Scope", "Opacity", 1f,
                new ConfigDescription("Opacity of the Trigger scope graphics.", new AcceptableValueRange<float>(0.25f, 1f)));
            WeaponScale = Config.Bind("Weapon", "Scale", 1f,
                new ConfigDescription("Multiplier after matching the original grip-to-muzzle distance. Restart required.", new AcceptableValueRange<float>(0.6f, 1.5f)));
            WeaponOffset = Config.Bind("Weapon", "Offset", Vector3.zero,
                "Fine adjustment in model space at the reference pose. Restart required.");
            WeaponRotation = Config.Bind("Weapon", "RotationOffset", Vector3.zero,
                "Optional local Euler angle correction in degrees after automatic upright rifle alignment. Default 0,0,0. Restart required.");
            // Failures in the required steps reach the outer catch: body or weapon assets, the
            // prefab, skin registration and the ApplySkin patch. The outer catch logs the error
            // and disables the plugin. Each optional asset or hook has its own try that logs a
            // warning and keeps going.
            try
            {
                string dir = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
                AssetsDir = dir;
                BodyAsset = AssetData.Load(dir, "body");
                WeaponAsset = AssetData.Load(dir, "weapon");
                // Loaded after BodyAsset because the menu pose is built against the body data.
                try { MenuPoseAsset = MenuPoseData.Load(Path.Combine(dir, "menu_pose.trgpose"), BodyAsset); }
                catch (Exception ex) { MenuPoseAsset = null; Logger.LogWarning("Trigger menu pose unavailable; base visual behavior retained: " + ex); }
                try { FontAsset = TriggerFont.Load(dir); }
                catch (Exception ex) { FontAsset = null; Logger.LogWarning("Trigger font unavailable; native labels retained: " + ex); }
                try { BoostIcon = AssetData.LoadTexture(Path.Combine(dir, "boost_icon.png")); BoostIcon.wrapMode = TextureWrapMode.Clamp; }
                catch (Exception ex) { BoostIcon = null; Logger.LogWarning("Trigger boost icon unavailable: " + ex); }
                try { ScopeAsset = ScopeMeshData.Load(Path.Combine(dir, "scope.trgscope")); }
                catch (Exception ex) { ScopeAsset = null; Logger.LogWarning("Trigger scope graphics unavailable; native scope retained: " + ex); }
                // WaitForCompletion blocks until the prefab is loaded, so the rest of Awake can
                // use it synchronously.
                var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/RailgunnerBody.prefab");
                GameObject body = handle.WaitForCompletion();
                if (!body) throw new InvalidOperationException("RailgunnerBody prefab was not found");
                ModelLocator locator = body.GetComponent<ModelLocator>();
                if (!locator || !locator.modelTransform) throw new InvalidOperationException("Railgunner ModelLocator missing");
                CharacterModel characterModel = locator.modelTransform.GetComponent<CharacterModel>();
                ModelSkinController controller = locator.modelTransform.GetComponent<ModelSkinController>();
                if (!characterModel || !controller || controller.skins == null || controller.skins.Length == 0) throw new InvalidOperationException("Railgunner base skin missing");
                // Captured from the prefab's model before any skin is applied, so every later
                // lookup sees Railgunner's own skeleton at rest.
                Reference = new ReferencePose(locator.modelTransform);
                                NativeEffects = new NativeModelEffects(locator.modelTransform);
                // Uses icon.png if it exists; otherwise the body's diffuse texture is used as the
                // skin icon.
                Texture2D icon = File.Exists(Path.Combine(dir, "icon.png"))
                    ? AssetData.LoadTexture(Path.Combine(dir, "icon.png")) : BodyAsset.Diffuse;
                if (ShotEffects.Value)
                    try { TriggerFx.Prepare(); }
                    catch (Exception ex) { Logger.LogWarning("Trigger shots unavailable; native shots retained: " + ex); }
                // Each entry pairs a projectile prefab (key) with the ghost prefab that replaces
                // its visuals (value) while the skin is worn.
                var ghosts = TriggerFx.GhostReplacements.Select(g => new SkinDef.ProjectileGhostReplacement
                { projectilePrefab = g.Key, projectileGhostReplacementPrefab = g.Value }).ToArray();
                // The sprite covers the whole texture, with its pivot at the centre.
                Sprite sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));

                // Inherits everything from the default skin (index 0). The renderer, mesh and
                // activation lists are empty, so the SkinDef itself changes no model parts; the
                // model changes come from the TriggerVisual that Attach adds.
                TriggerSkin = Skins.CreateNewSkinDef(new SkinDefInfo
                {
                    Name = "skinTriggerRailgunner",
                    // The caption shown under the skin name on the survivor menu and
                    // the skin page: "Trigger (ZZZ)" instead of the vanilla name.
                    NameToken = "Trigger (ZZZ)", RootObject = characterModel.gameObject, Icon = sprite,
                    BaseSkins = new[] { controller.skins[0] },
                    RendererInfos = new CharacterModel.RendererInfo[0],
                    MeshReplacements = new SkinDef.MeshReplacement[0],
                    GameObjectActivations = new SkinDef.GameObjectActivation[0],
                    ProjectileGhostReplacements = ghosts, MinionSkinReplacements = new SkinDef.MinionSkinReplacement[0]
                });
                // Registration failure is fatal and goes to the outer catch, which disables the
                // plugin.
                if (!Skins.AddSkinToCharacter(body, TriggerSkin)) throw new InvalidOperationException("Skin registration failed");
                harmony = new Harmony(Guid);
                // The coroutine form ApplySkinAsync is preferred: its postfix wraps the returned
                // enumerator. If that method is missing or returns no IEnumerator, the code
                // patches ApplySkin(int) instead with a prefix and postfix. Priority.Last runs
                // these postfixes after other mods' postfixes.
                var async = AccessTools.Method(typeof(ModelSkinController), "ApplySkinAsync");
                if (async != null && typeof(IEnumerator).IsAssignableFrom(async.ReturnType))
                    harmony.Patch(async, postfix: new HarmonyMethod(typeof(Plugin), nameof(AsyncPostfix)) { priority = Priority.Last });
                else
                {
                    var sync = AccessTools.Method(typeof(ModelSkinController), "ApplySkin", new[] { typeof(int) });
                    if (sync == null) throw new MissingMethodException("Supported ModelSkinController.ApplySkin method missing");
                    harmony.Patch(sync, prefix: new HarmonyMethod(typeof(Plugin), nameof(SyncPrefix)),
                        postfix: new HarmonyMethod(typeof(Plugin), nameof(SyncPostfix)) { priority = Priority.Last });
                }
                // Installed only if the scope mesh loaded. On failure ScopeAsset is reset to null,
                // so code that checks it falls back to the native scope.
                if (ScopeAsset != null)
                    try { TriggerScope.Install(harmony); }
                    catch (Exception ex) { ScopeAsset = null; Logger.LogWarning("Trigger scope hook unavailable; native scope retained: " + ex); }
                if (TriggerFx.Ready)
                    try { TriggerFx.Install(harmony); }
                    catch (Exception ex) { Logger.LogWarning("Trigger shot hooks unavailable; native shots retained: " + ex); }
                // A failed install calls that feature's Cleanup before the warning, and the other
                // features still install.
                try { TriggerKillBanner.Install(harmony); }
                catch (Exception ex) { TriggerKillBanner.Cleanup(); Logger.LogWarning("Trigger target eliminated banner unavailable: " + ex); }
                try { TriggerChargeUI.Install(harmony); }
                catch (Exception ex) { TriggerChargeUI.Cleanup(); Logger.LogWarning("Trigger special interface hooks unavailable; native interface retained: " + ex); }
                try { TriggerUI.Install(harmony, icon); }
                catch (Exception ex) { TriggerUI.Cleanup(); Logger.LogWarning("Trigger character UI unavailable; skin and scope retained: " + ex); }
                Logger.LogInfo("Trigger 0.19.0 registered: Trigger portraits and gold character UI only for the selected skin; two-hand rifle, menu pose with idle motion, Trigger shots and mines, special charge and reload interfaces, hidden item displays, scope and animation guard retained. " + BodyAsset.Positions.Length + " body vertices, " + WeaponAsset.Positions.Length + " rifle vertices. Runtime visual validation required.");
            }
            catch (Exception ex) { Logger.LogError("Trigger could not initialize: " + ex); enabled = false; }
        }

        /// <summary>
        /// Matches the skin by name anywhere in the list, so the result does not depend on the
        /// index Skins assigned it.
        /// </summary>
        static bool Relevant(ModelSkinController c)
        {
            return c && c.skins != null && c.skins.Any(s => s && s.name == "skinTriggerRailgunner");
        }
        /// <summary>
        /// True only for an index inside the array that holds the Trigger skin. For example, with
        /// three skins and Trigger at 2, index 2 gives true, while index 0, -1 or 3 gives false
        /// without throwing.
        /// </summary>
        static bool Selected(ModelSkinController c, int index)
        { return Relevant(c) && index >= 0 && index < c.skins.Length && c.skins[index] && c.skins[index].name == "skinTriggerRailgunner"; }
        /// <summary>
        /// __0 is the skin index argument. The returned enumerator is replaced with a wrapper, and
        /// only for controllers that carry the Trigger skin.
        /// </summary>
        static void AsyncPostfix(ModelSkinController __instance, int __0, ref IEnumerator __result)
        { if (Relevant(__instance)) __result = ApplyAfter(__instance, __0, __result); }
        /// <summary>
        /// As an iterator, this body does not run when the postfix returns. It starts on the
        /// caller's first MoveNext, so the removal and revision bump happen when the game begins
        /// running the coroutine.
        /// </summary>
        static IEnumerator ApplyAfter(ModelSkinController controller, int index, IEnumerator original)
        {
            // Example: two applications start back to back and get revisions 1 and 2. When the
            // first finishes, the stored value is 2, which does not equal 1, so only the second
            // attaches.
            int id = controller.GetInstanceID(); Revisions.TryGetValue(id, out int revision); Revisions[id] = ++revision;
            // Called before the visual is removed and again from Attach once the base skin is
            // applied.
            TriggerUI.SkinApplying(controller, index);
            // Removed before the vanilla coroutine runs, so the base skin is applied to the
            // unmodified model.
            Remove(controller);
            while (original != null && original.MoveNext()) yield return original.Current;
            // The controller may be destroyed while the coroutine yields, so it is checked again
            // before attaching.
            if (controller && Revisions.TryGetValue(id, out int current) && current == revision) Attach(controller, index);
        }
        /// <summary>
        /// The synchronous path needs no revision counter, because removal, application and
        /// attachment all finish in one call.
        /// </summary>
        static void SyncPrefix(ModelSkinController __instance, int __0)
        { if (Relevant(__instance)) { TriggerUI.SkinApplying(__instance, __0); Remove(__instance); } }
        /// <summary>
        /// Runs for every controller. Attach itself calls TriggerUI.SkinApplying and returns early
        /// unless the Trigger skin is selected.
        /// </summary>
        static void SyncPostfix(ModelSkinController __instance, int __0)
        { Attach(__instance, __0); }
        /// <summary>
        /// Cleanup runs right away, while Destroy only takes effect later in the frame. Without the
        /// Cleanup call, the old visual's changes would still be there while the new skin is
        /// applied.
        /// </summary>
        static void Remove(ModelSkinController controller)
        { var visual = controller.GetComponent<TriggerVisual>(); if (visual) { visual.Cleanup(); Destroy(visual); } }
        /// <summary>
        /// Called after the base skin has been applied, on both the coroutine path and the
        /// synchronous path.
        /// </summary>
        static void Attach(ModelSkinController controller, int index)
        {
            TriggerUI.SkinApplying(controller, index);
            if (!Selected(controller, index)) return;
            TriggerVisual visual = null;
            // Configure can throw after AddComponent has succeeded, so the component is cleaned up
            // and destroyed in the catch.
            try { visual = controller.gameObject.AddComponent<TriggerVisual>(); visual.Configure(); }
            catch (Exception ex)
            {
                // Never leave a partially modified character behind. Remove the
                // visual and let the original character and weapon remain.
                Log.LogError("Trigger adaptation failed; original model retained. Send this log for correction: " + ex);
                if (visual) { visual.Cleanup(); Destroy(visual); }
            }
        }
        /// <summary>
        /// Removes the Harmony patches first, then asks each feature to clean up.
        /// </summary>
        void OnDestroy()
        { if (harmony != null) harmony.UnpatchSelf(); TriggerScope.Cleanup(); TriggerChargeUI.Cleanup(); TriggerUI.Cleanup(); TriggerKillBanner.Cleanup(); }
    }

    /// <summary>
    /// Records, for each named transform under the model, its matrix relative to the model root.
    /// Bone names are looked up case-insensitively, with alternative rig names also tried.
    /// </summary>
    internal sealed class ReferencePose
    {
        /// <summary>
        /// Keys ignore case, so "Hips" and "hips" refer to the same entry.
        /// </summary>
        internal readonly Dictionary<string, Matrix4x4> Rest = new Dictionary<string, Matrix4x4>(StringComparer.OrdinalIgnoreCase);
        internal ReferencePose(Transform model)
        {
            // Inactive children are included. When two transforms share a name, the first one
            // found is kept. The product turns each transform's world matrix into model space,
            // including scale; the model itself gets the identity matrix.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                if (!Rest.ContainsKey(t.name)) Rest[t.name] = model.worldToLocalMatrix * t.localToWorldMatrix;
        }
        /// <summary>
        /// Returns the key as stored rather than as asked. For example, Resolve("pelvis") on a rig
        /// with "Hips" returns "Hips". Returns null when no alias matches.
        /// </summary>
        internal string Resolve(string semantic)
        {
            foreach (string candidate in Aliases(semantic))
                if (Rest.ContainsKey(candidate)) return Rest.Keys.First(k => string.Equals(k, candidate, StringComparison.OrdinalIgnoreCase));
            return null;
        }
        /// <summary>
        /// The name itself is always yielded first, so an exact match wins over any alias.
        /// </summary>
        internal static IEnumerable<string> Aliases(string s)
        {
            yield return s;
            if (s == "pelvis") yield return "hips"; if (s == "stomach") yield return "spine";
            if (s == "chest") yield return "spine.002"; if (s == "neck") yield return "neck.001";
            // Example: "toe.l" also tries "toes.l".
            if (s.StartsWith("toe.")) yield return s.Replace("toe.", "toes.");
            if (s.StartsWith("thumb") || s.StartsWith("index") || s.StartsWith("middle") || s.StartsWith("ring") || s.StartsWith("pinky"))
            {
                // Finger names are expected as a word, one joint digit, a dot and a side. With no
                // dot, or a dot at the start, only the earlier candidates are tried.
                int dot = s.IndexOf('.'); if (dot < 1) yield break;
                // Example: "index2.l" gives kind "index", joint 2 and side "l".
                string side = s.Substring(dot + 1), kind = s.Substring(0, dot - 1); int joint = s[dot - 1] - '0';
                if (kind == "thumb")
                {
                    // A thumb with joint 0 has no aliases.
                    if (joint == 0) yield break;
                    // Example: "thumb1.r" tries "thumb.1.r", "thumb1.r" and "thumb.01.r".
                    yield return "thumb." + joint + "." + side; yield return "thumb" + joint + "." + side; yield return "thumb.0" + joint + "." + side;
                }
                else
                {
                    // Index, middle and ring map to 1, 2 and 3; everything else, which here means
                    // pinky, maps to 4.
                    int digit = kind == "index" ? 1 : kind == "middle" ? 2 : kind == "ring" ? 3 : 4;
                    // Example: "index2.l" tries "finger1.2.l", then "index.2.l", then
                    // "finger.1.2.l".
                    yield return "finger" + digit + "." + joint + "." + side;
                    yield return kind + "." + joint + "." + side; yield return "finger." + digit + "." + joint + "." + side;
                }
            }
        }
        /// <summary>
        /// The translation column of the stored matrix. The key must be present, because the
        /// Dictionary indexer throws for a missing one.
        /// </summary>
        internal Vector3 Position(string key) { return Rest[key].GetColumn(3); }
        /// <summary>
        /// Builds a rotation whose up axis is direction and whose forward is the given forward
        /// projected onto the plane at right angles to it. A near-zero direction falls back to
        /// world up. If forward is parallel to direction, world right is projected instead.
        /// Example: direction (0,1,0) with forward (0,1,0) gives f = (1,0,0), a 90° turn about up.
        /// </summary>
        internal static Quaternion Frame(Vector3 direction, Vector3 forward)
        {
            Vector3 v = direction.sqrMagnitude > 1e-8f ? direction.normalized : Vector3.up;
            Vector3 f = Vector3.ProjectOnPlane(forward, v);
            if (f.sqrMagnitude < 1e-8f) f = Vector3.ProjectOnPlane(Vector3.right, v);
            return Quaternion.LookRotation(f.normalized, v);
        }
        /// <summary>
        /// Splits a model-space matrix into local position, rotation and scale. Each scale axis is
        /// the length of its basis column, so a column of length 2 gives a scale of 2 on that axis.
        /// </summary>
        internal static void Assign(Transform t, Matrix4x4 m)
        {
            t.localPosition = m.GetColumn(3); t.localRotation = m.rotation;
            t.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
        }
    }
}
