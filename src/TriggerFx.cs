/*
 * Builds recolored copies of the railgunner effect prefabs and swaps them in when the shooter
 * wears the Trigger skin. Prepare loads each prefab through Addressables and instantiates it under
 * a hidden inactive holder. It then tints the copy's materials, textures, particle colors, lines,
 * trails and lights, and records the original-to-copy pair in swaps; effect copies are also
 * registered with ContentAddition. Install adds Harmony patches to firing states, projectile
 * impacts and projectile start. Each patch checks IsTrigger on the owner and replaces prefab
 * fields through Swap, which returns the original whenever no copy exists. Material and texture
 * clones are cached per source instance and redOnly flag, so shared assets are tinted once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using EntityStates;
using EntityStates.Railgunner.Weapon;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TriggerRailgunner
{
    internal static class TriggerFx
    {
        private const string Root = "RoR2/DLC1/Railgunner/";
        /// <summary>
        /// Parent for every copy. Because it is inactive, copies never run or show; HideAndDontSave
        /// and DontDestroyOnLoad keep it across scene loads.
        /// </summary>
        private static GameObject holder;
        internal static GameObject PistolProjectile;
        internal static GameObject PistolGhost;
        /// <summary>
        /// True once at least one recolored copy was recorded in swaps.
        /// </summary>
        internal static bool Ready;
        /// <summary>
        /// Limits patch failures to one logged warning per session.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Copied with the full tint and registered as effects.
        /// </summary>
        private static readonly string[] Effects =
        {
            "TracerRailgun",
            "TracerRailgunLight",
            "TracerRailgunSuper",
            "ImpactRailgun",
            "ImpactRailgunLight",
            "MuzzleflashRailgun",
            "HitsparkRailgunnerPistol"
        };
        /// <summary>
        /// Copied with the red-only tint and registered as effects.
        /// </summary>
        private static readonly string[] MineEffects =
        {
            "RailgunnerMineExplosion",
            "RailgunnerMineExplosionAlt Variant"
        };
        /// <summary>
        /// Copied red-only but not registered; they reach projectiles only through
        /// GhostReplacements.
        /// </summary>
        private static readonly string[] MineGhosts =
        {
            "RailgunnerMineGhost",
            "RailgunnerAltMineGhost"
        };
        /// <summary>
        /// Copied with the full tint but not registered as effects.
        /// </summary>
        private static readonly string[] Plain =
        {
            "RailgunnerPistolProjectileGhost",
            "WindupRailgunnerSuper"
        };
        /// <summary>
        /// Keyed by the loaded original prefab; Swap looks it up.
        /// </summary>
        private static readonly Dictionary<GameObject, GameObject> swaps =
            new Dictionary<GameObject, GameObject>();
        private static readonly Dictionary<long, Material> materials =
            new Dictionary<long, Material>();
        private static readonly Dictionary<long, Texture> textures =
            new Dictionary<long, Texture>();
        /// <summary>
        /// Pairs of projectile prefab and recolored ghost copy, filled by AddGhost.
        /// </summary>
        internal static readonly List<KeyValuePair<GameObject, GameObject>> GhostReplacements =
            new List<KeyValuePair<GameObject, GameObject>>();
        /// <summary>
        /// Doubling the instance id and adding the flag keeps full and red-only clones of one asset
        /// apart. For example, id 10 gives 20 and 21, and id -5 gives -10 and -9. Using long avoids
        /// int overflow.
        /// </summary>
        private static long Key(Object o, bool redOnly) { return o.GetInstanceID() * 2L + (redOnly ? 1 : 0); }

        internal static void Prepare()
        {
            holder = new GameObject("TriggerFxPrefabs");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);
            int added = 0;
            foreach (string name in Effects)
            {
                GameObject copy = Copy(name);
                if (copy && ContentAddition.AddEffect(copy)) { added++; }
                else if (copy)
                {
                    // When registration fails, the original is loaded again to find its key and
                    // its swap entry is dropped, so Swap never hands out an unregistered effect.
                    // The copy itself stays under the holder.
                    swaps.Remove(Load(name));
                    Plugin.Log.LogWarning("Trigger shot effect not registered: " + name);
                }
            }
            foreach (string name in MineEffects)
            {
                GameObject copy = Copy(name, true);
                if (copy && ContentAddition.AddEffect(copy)) { added++; }
                else if (copy)
                {
                    swaps.Remove(Load(name));
                    Plugin.Log.LogWarning("Trigger mine effect not registered: " + name);
                }
            }
            foreach (string name in Plain) { Copy(name); }
            foreach (string name in MineGhosts) { Copy(name, true); }
            PistolProjectile = Load("RailgunnerPistolProjectile");
            GameObject vanilla = Load("RailgunnerPistolProjectileGhost");
            // TryGetValue leaves PistolGhost null if the ghost copy failed.
            if (vanilla) { swaps.TryGetValue(vanilla, out PistolGhost); }
            AddGhost("RailgunnerPistolProjectile", "RailgunnerPistolProjectileGhost");
            AddGhost("RailgunnerMine", "RailgunnerMineGhost");
            AddGhost("RailgunnerMineAlt", "RailgunnerAltMineGhost");
            Ready = swaps.Count > 0;
            Plugin.Log.LogInfo("Trigger shots prepared: " + added + " effects, " +
                swaps.Count + " recolored prefabs, " + materials.Count + " materials.");
        }

        private static void AddGhost(string projectile, string ghost)
        {
            // A pair is added only when both prefabs load and the ghost has a live copy.
            GameObject p = Load(projectile), g = Load(ghost);
            GameObject replacement;
            if (p && g && swaps.TryGetValue(g, out replacement) && replacement)
            {
                GhostReplacements.Add(new KeyValuePair<GameObject, GameObject>(p, replacement));
            }
        }

        private static GameObject Load(string name)
        {
            try
            {
                // Loads synchronously under the railgunner root. Any exception is logged and
                // turned into null, so callers only test the result.
                return Addressables.LoadAssetAsync<GameObject>(Root + name + ".prefab")
                    .WaitForCompletion();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trigger shot asset missing: " + name + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null if loading or copying fails. In that case no swap is recorded, because
        /// swaps is written only after Tint succeeds.
        /// </summary>
        private static GameObject Copy(string name, bool redOnly = false)
        {
            GameObject source = Load(name);
            if (!source) { return null; }
            try
            {
                // Instantiating under the inactive holder keeps the copy inactive. Tint gives its
                // renderers new cached materials, so the source prefab's shared materials stay as
                // they were.
                GameObject copy = Object.Instantiate(source, holder.transform);
                copy.name = source.name + "Trigger";
                Tint(copy, redOnly);
                swaps[source] = copy;
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trigger shot copy failed: " + name + " " + e);
                return null;
            }
        }

        /// <summary>
        /// Returns the original for null input, for unknown prefabs or when the copy has been
        /// destroyed.
        /// </summary>
        internal static GameObject Swap(GameObject original)
        {
            GameObject replacement;
            return original && swaps.TryGetValue(original, out replacement) && replacement
                ? replacement : original;
        }

        internal static void Install(Harmony harmony)
        {
            // Prefixes run before OnEnter, so the state's own OnEnter reads the swapped prefab
            // fields. Projectile start uses a postfix instead, so the spawned mine is tinted after
            // Start.
            harmony.Patch(AccessTools.Method(typeof(BaseFireSnipe), "OnEnter"),
                prefix: new HarmonyMethod(typeof(TriggerFx), nameof(SnipePrefix)));
            harmony.Patch(AccessTools.Method(typeof(FirePistol), "OnEnter"),
                prefix: new HarmonyMethod(typeof(TriggerFx), nameof(PistolPrefix)));
            harmony.Patch(AccessTools.Method(typeof(BaseWindupSnipe), "OnEnter"),
                prefix: new HarmonyMethod(typeof(TriggerFx), nameof(WindupPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ProjectileSingleTargetImpact), "OnProjectileImpact"),
                prefix: new HarmonyMethod(typeof(TriggerFx), nameof(ImpactPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ProjectileController), "Start"),
                postfix: new HarmonyMethod(typeof(TriggerFx), nameof(ProjectileStart)));
        }

        private static void SnipePrefix(BaseFireSnipe __instance)
        {
            try
            {
                // Cryo snipes are left alone. Each prefix catches its own exceptions, logs once,
                // and lets the original OnEnter still run.
                if (__instance is FireSnipeCryo || !IsTriggerState(__instance)) { return; }
                __instance.muzzleFlashPrefab = Swap(__instance.muzzleFlashPrefab);
                __instance.tracerEffectPrefab = Swap(__instance.tracerEffectPrefab);
                __instance.hitEffectPrefab = Swap(__instance.hitEffectPrefab);
            }
            catch (Exception e) { Warn(e); }
        }

        private static void PistolPrefix(FirePistol __instance)
        {
            try
            {
                // Only the muzzle flash is swapped here; the pistol's impact effect is handled in
                // ImpactPrefix through the projectile's owner.
                if (IsTriggerState(__instance)) { __instance.muzzleFlashPrefab = Swap(__instance.muzzleFlashPrefab); }
            }
            catch (Exception e) { Warn(e); }
        }

        private static void WindupPrefix(BaseWindupSnipe __instance)
        {
            try
            {
                if (!(__instance is WindupSnipeCryo) && IsTriggerState(__instance))
                {
                    __instance.windupEffectPrefab = Swap(__instance.windupEffectPrefab);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        private static void ImpactPrefix(ProjectileSingleTargetImpact __instance)
        {
            try
            {
                // Ownership comes from the projectile's ProjectileController, since the impact
                // component carries no shooter of its own.
                ProjectileController c = __instance.GetComponent<ProjectileController>();
                if (c && c.owner && IsTrigger(c.owner))
                {
                    __instance.impactEffect = Swap(__instance.impactEffect);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        private static void ProjectileStart(ProjectileController __instance)
        {
            try
            {
                // Spawned instances carry the prefab name as a prefix, so this matches both mine
                // prefabs. The config check is repeated here because this path does not go through
                // IsTriggerState.
                if (!Plugin.ShotEffects.Value || !__instance ||
                    !__instance.name.StartsWith("RailgunnerMine", StringComparison.Ordinal))
                { return; }
                if (!__instance.owner || !IsTrigger(__instance.owner)) { return; }
                // Live mines are tinted in place with the red-only tint; materials come from the
                // cache, so later mines reuse the same clones.
                Tint(__instance.gameObject, true);
                ProjectileExplosion explosion = __instance.GetComponent<ProjectileExplosion>();
                if (explosion) { explosion.explosionEffect = Swap(explosion.explosionEffect); }
            }
            catch (Exception e) { Warn(e); }
        }

        private static bool IsTriggerState(EntityState state)
        {
            // Requires the config option, a state, and a state machine that has a body object.
            return Plugin.ShotEffects.Value && state != null && state.outer &&
                IsTrigger(state.outer.gameObject);
        }

        internal static bool IsTrigger(GameObject bodyObject)
        {
            // Two routes identify the skin. The first is an applied TriggerVisual on the model.
            // The second is the body's skinIndex read through TriggerUI.Read, converted with
            // Convert.ToInt64 and bounds-checked against the model's skin list by skin name.
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) { return false; }
            Transform model = body.modelLocator.modelTransform;
            TriggerVisual tag = model.GetComponent<TriggerVisual>();
            if (tag && tag.IsApplied) { return true; }
            ModelSkinController skins = model.GetComponent<ModelSkinController>();
            object raw = TriggerUI.Read(body, "skinIndex");
            if (!skins || skins.skins == null || raw == null) { return false; }
            long index = Convert.ToInt64(raw);
            return index >= 0 && index < skins.skins.Length && skins.skins[index] &&
                skins.skins[index].name == "skinTriggerRailgunner";
        }

        private static void Warn(Exception e)
        {
            if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning("Trigger shot swap unavailable; native shot kept: " + e);
            }
        }

        private static void Tint(GameObject root, bool redOnly = false)
        {
            // Passing true includes inactive children. sharedMaterials is written back only when
            // some slot changed, and particle trail materials are handled separately.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] source = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < source.Length; i++)
                {
                    Material replacement = TintMaterial(source[i], redOnly);
                    if (replacement != source[i]) { source[i] = replacement; changed = true; }
                }
                if (changed) { renderer.sharedMaterials = source; }
                ParticleSystemRenderer pr = renderer as ParticleSystemRenderer;
                if (pr && pr.trailMaterial) { pr.trailMaterial = TintMaterial(pr.trailMaterial, redOnly); }
            }
            foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are struct handles bound to the system, so assigning through
                // these locals updates the particle system itself.
                var main = p.main; main.startColor = FxPalette.Tint(main.startColor, redOnly);
                var over = p.colorOverLifetime;
                if (over.enabled) { over.color = FxPalette.Tint(over.color, redOnly); }
                var speed = p.colorBySpeed;
                if (speed.enabled) { speed.color = FxPalette.Tint(speed.color, redOnly); }
                var trails = p.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = FxPalette.Tint(trails.colorOverLifetime, redOnly);
                    trails.colorOverTrail = FxPalette.Tint(trails.colorOverTrail, redOnly);
                }
            }
            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                line.colorGradient = FxPalette.Tint(line.colorGradient, redOnly);
            }
            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.colorGradient = FxPalette.Tint(trail.colorGradient, redOnly);
            }
            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                // A light is made 1.2 times brighter only when its color actually changed, such as
                // a red light under redOnly.
                Color tinted = FxPalette.Tint(light.color, 0f, redOnly);
                if (tinted != light.color)
                {
                    light.color = tinted;
                    light.intensity *= 1.2f;
                }
            }
        }

        private static Material TintMaterial(Material source, bool redOnly)
        {
            if (!source) { return source; }
            Material cached;
            // A cache hit returns the same clone, so every renderer using one source material
            // shares one tinted material.
            if (materials.TryGetValue(Key(source, redOnly), out cached)) { return cached; }
            Material copy = new Material(source) { name = source.name + "_Trigger" };
            Shader shader = source.shader;
            // A missing shader yields zero properties, so the clone is cached untinted.
            int properties = shader ? shader.GetPropertyCount() : 0;
            for (int i = 0; i < properties; i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                if (type == ShaderPropertyType.Color)
                {
                    copy.SetColor(name, FxPalette.Tint(copy.GetColor(name), 0f, redOnly));
                }
                else if (type == ShaderPropertyType.Texture)
                {
                    // Ramp or remap textures are always tinted. _MainTex and names starting with
                    // _Em are tinted only when enough pixels are colored, because !gradient is
                    // passed as onlyIfColored. For example, _RemapTex is tinted unconditionally,
                    // while _EmTex is checked first.
                    bool gradient = name.IndexOf("Remap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Ramp", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool emission = name == "_MainTex" || name.StartsWith("_Em", StringComparison.Ordinal);
                    if (gradient || emission)
                    {
                        copy.SetTexture(name, TintTexture(copy.GetTexture(name), !gradient, redOnly));
                    }
                }
            }
            materials[Key(source, redOnly)] = copy;
            return copy;
        }

        private static Texture TintTexture(Texture source, bool onlyIfColored, bool redOnly)
        {
            // Only 2D textures are processed; null, cube and array textures come back unchanged.
            if (!source || source.dimension != UnityEngine.Rendering.TextureDimension.Tex2D)
            {
                return source;
            }
            Texture cached;
            if (textures.TryGetValue(Key(source, redOnly), out cached)) { return cached; }
            Texture result = source;
            try
            {
                int width, height;
                // Pixels are read over the full unit rect, passing 512 for emission textures and
                // 256 for ramps; width and height come back from the call.
                Color32[] pixels = TriggerUiAssets.Read(source, new Rect(0, 0, 1, 1),
                    onlyIfColored ? 512 : 256, out width, out height);
                int colored = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 c = pixels[i];
                    int mx = Math.Max(c.r, Math.Max(c.g, c.b)), mn = Math.Min(c.r, Math.Min(c.g, c.b));
                    // A pixel counts as colored when its brightest channel is over 24 and the
                    // channel spread exceeds a quarter of that peak. For example, (200,100,100)
                    // has a spread of 100, over 50, so it counts, while (200,180,180) has a spread
                    // of 20 and does not.
                    if (mx > 24 && mx - mn > mx / 4) { colored++; }
                }
                // Emission textures need more than 2 percent colored pixels; a 256 by 256 read,
                // for example, needs over 1310.
                if (!onlyIfColored || colored > pixels.Length / 50)
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = FxPalette.Tint(pixels[i], redOnly);
                    }
                    Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
                    { name = source.name + "_Trigger" };
                    copy.wrapMode = source.wrapMode;
                    copy.filterMode = source.filterMode;
                    copy.SetPixels32(pixels);
                    // Apply with makeNoLongerReadable true frees the CPU-side pixel copy after
                    // upload.
                    copy.Apply(false, true);
                    result = copy;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trigger shot texture kept: " + source.name + " " + e.Message);
            }
            // Failures and unchanged textures are cached too, so the same source is never read
            // again.
            textures[Key(source, redOnly)] = result;
            return result;
        }
    }
}
