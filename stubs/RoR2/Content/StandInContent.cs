// Stand-in for Risk of Rain 2's asset bundles: the game content the plugin loads, built in code (plain; not the game's assets).
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class StandInContent
    {
        internal static readonly string[] BodyKeys = { "RoR2/DLC1/Railgunner/RailgunnerBody.prefab" };

        static readonly Dictionary<string, Func<Object>> builders = new Dictionary<string, Func<Object>>
        {
            ["RoR2/DLC1/Railgunner/RailgunnerBody.prefab"] = RailgunnerBody.Build,
            ["RoR2/DLC1/Railgunner/TracerRailgun.prefab"] = RailgunnerEffects.Effect("TracerRailgun"),
            ["RoR2/DLC1/Railgunner/TracerRailgunLight.prefab"] = RailgunnerEffects.Effect("TracerRailgunLight"),
            ["RoR2/DLC1/Railgunner/TracerRailgunSuper.prefab"] = RailgunnerEffects.Effect("TracerRailgunSuper"),
            ["RoR2/DLC1/Railgunner/ImpactRailgun.prefab"] = RailgunnerEffects.Effect("ImpactRailgun"),
            ["RoR2/DLC1/Railgunner/ImpactRailgunLight.prefab"] = RailgunnerEffects.Effect("ImpactRailgunLight"),
            ["RoR2/DLC1/Railgunner/MuzzleflashRailgun.prefab"] = RailgunnerEffects.Effect("MuzzleflashRailgun"),
            ["RoR2/DLC1/Railgunner/HitsparkRailgunnerPistol.prefab"] = RailgunnerEffects.Effect("HitsparkRailgunnerPistol"),
            ["RoR2/DLC1/Railgunner/RailgunnerMineExplosion.prefab"] = RailgunnerEffects.Effect("RailgunnerMineExplosion"),
            ["RoR2/DLC1/Railgunner/RailgunnerMineExplosionAlt Variant.prefab"] = RailgunnerEffects.Effect("RailgunnerMineExplosionAlt Variant"),
            ["RoR2/DLC1/Railgunner/RailgunnerMineGhost.prefab"] = RailgunnerEffects.Effect("RailgunnerMineGhost"),
            ["RoR2/DLC1/Railgunner/RailgunnerAltMineGhost.prefab"] = RailgunnerEffects.Effect("RailgunnerAltMineGhost"),
            ["RoR2/DLC1/Railgunner/RailgunnerPistolProjectileGhost.prefab"] = RailgunnerEffects.Effect("RailgunnerPistolProjectileGhost"),
            ["RoR2/DLC1/Railgunner/WindupRailgunnerSuper.prefab"] = RailgunnerEffects.Effect("WindupRailgunnerSuper"),
            ["RoR2/DLC1/Railgunner/RailgunnerPistolProjectile.prefab"] = RailgunnerEffects.Projectile("RailgunnerPistolProjectile"),
            ["RoR2/DLC1/Railgunner/RailgunnerMine.prefab"] = RailgunnerEffects.Projectile("RailgunnerMine"),
            ["RoR2/DLC1/Railgunner/RailgunnerMineAlt.prefab"] = RailgunnerEffects.Projectile("RailgunnerMineAlt"),
            ["RoR2/DLC1/Railgunner/matRailgunnerBackpackSparks.mat"] = RailgunnerEffects.Sparks,
            ["RoR2/Base/UI/HUDSimple.prefab"] = HudContent.Build,
            ["RoR2/DLC1/Railgunner/RailgunnerBodyFirePistol.asset"] = RailgunnerHudParts.PrimarySkill,
            ["RoR2/Base/UI/ScoreboardStrip.prefab"] = RailgunnerHudParts.ScoreboardStrip,
            ["RoR2/Base/UI/AllyCard.prefab"] = RailgunnerHudParts.AllyCard,
            ["RoR2/Base/UI/SkillIcon.prefab"] = RailgunnerHudParts.SkillIcon,
            ["RoR2/DLC1/Railgunner/ActiveReloadBar.prefab"] = RailgunnerHudParts.ReloadBar,
            ["RoR2/DLC1/Railgunner/ScopeChargeIndicator.prefab"] = RailgunnerHudParts.ScopeCharge,
            [RailgunnerScope.HeavyOverlay] = RailgunnerScope.BuildHeavy,
            [RailgunnerScope.LightOverlay] = RailgunnerScope.BuildLight,
            [RailgunnerScope.Crosshair] = RailgunnerScope.BuildCrosshair,
            ["RoR2/DLC1/Railgunner/RailgunnerCrosshair.prefab"] = RailgunnerCrosshair.Build,
            [RailgunnerOverlays.ChargingKey] = RailgunnerOverlays.Charging,
            [RailgunnerOverlays.ReadyKey] = RailgunnerOverlays.Ready,
            [RailgunnerOverlays.OfflineKey] = RailgunnerOverlays.Offline,
            [RailgunnerOverlays.SnipeBoostKey] = RailgunnerOverlays.SnipeBoost,
            [RailgunnerOverlays.ActiveReloadKey] = RailgunnerOverlays.ActiveReload,
        };

        // Field values given to new states of a type, as the game's entity state configurations do.
        internal static readonly Dictionary<Type, Action<EntityState>> StateConfigurations = new Dictionary<Type, Action<EntityState>>
        {
            [typeof(EntityStates.Railgunner.Weapon.BaseFireSnipe)] = RailgunnerEffects.Configure,
            [typeof(EntityStates.Railgunner.Weapon.FirePistol)] = RailgunnerEffects.Configure,
            [typeof(EntityStates.Railgunner.Weapon.BaseWindupSnipe)] = RailgunnerEffects.Configure,
            [typeof(EntityStates.Railgunner.Weapon.BaseFireMine)] = RailgunnerEffects.Configure,
            [typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy)] = RailgunnerScope.ConfigureHeavy,
            [typeof(EntityStates.Railgunner.Scope.ActiveScopeLight)] = RailgunnerScope.ConfigureLight,
            [typeof(EntityStates.Railgunner.Backpack.BaseCharging)] = RailgunnerOverlays.ConfigureCharging,
            [typeof(EntityStates.Railgunner.Backpack.BaseCharged)] = RailgunnerOverlays.ConfigureCharged,
            [typeof(EntityStates.Railgunner.Backpack.Offline)] = RailgunnerOverlays.ConfigureOffline,
            [typeof(EntityStates.Railgunner.Reload.Boosted)] = RailgunnerOverlays.ConfigureBoosted,
            [typeof(EntityStates.Railgunner.Reload.Reloading)] = RailgunnerOverlays.ConfigureReloading,
        };

        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        // The asset under the key (built on first use, then the same object each time); null for an unknown key.
        public static Object Load(string key)
        {
            if (key == null) return null;
            if (loaded.TryGetValue(key, out Object asset) && asset) return asset;
            // An unknown key gives null here at once, unlike Addressables, whose load of an
            // unknown key ends as a failed operation with an InvalidKeyException.
            if (!builders.TryGetValue(key, out Func<Object> build)) return null;
            bool building = Host.BuildingAssets;
            Host.BuildingAssets = true;
            // The asset is built and returned synchronously on this call, whereas Addressables
            // loads through an operation handle that completes later unless it is waited on.
            try { asset = build(); }
            finally { Host.BuildingAssets = building; }
            return loaded[key] = asset;
        }

        // An element of the game's interface: laid out in its parent, with the given components.
        internal static GameObject UiNode(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, params Type[] components)
        {
            var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            var rect = (RectTransform)go.transform;
            if (parent) rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return go;
        }

        // Forgets the built assets, so that the next load builds them afresh (as a new game start would load them).
        public static void Reset() => loaded.Clear();
    }
}
