// Stand-in for R2API's Skins and SkinDefInfo (plain, written from the plugin's calls; not R2API's code).
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    /// <summary>
    /// This struct has no UnlockableDef field, which R2API's SkinDefInfo carries, so a skin built
    /// here is never tied to an unlockable.
    /// </summary>
    public struct SkinDefInfo
    {
        public string Name;
        public string NameToken;
        public GameObject RootObject;
        public Sprite Icon;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDef.MeshReplacement[] MeshReplacements;
        public SkinDef.GameObjectActivation[] GameObjectActivations;
        public SkinDef.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDef.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefInfo skin)
        {
            var def = ScriptableObject.CreateInstance<SkinDef>();
            def.name = skin.Name;
            def.nameToken = skin.NameToken;
            def.rootObject = skin.RootObject;
            def.icon = skin.Icon;
            def.baseSkins = skin.BaseSkins ?? Array.Empty<SkinDef>();
            def.rendererInfos = skin.RendererInfos ?? Array.Empty<CharacterModel.RendererInfo>();
            def.meshReplacements = skin.MeshReplacements ?? Array.Empty<SkinDef.MeshReplacement>();
            def.gameObjectActivations = skin.GameObjectActivations ?? Array.Empty<SkinDef.GameObjectActivation>();
            def.projectileGhostReplacements = skin.ProjectileGhostReplacements ?? Array.Empty<SkinDef.ProjectileGhostReplacement>();
            def.minionSkinReplacements = skin.MinionSkinReplacements ?? Array.Empty<SkinDef.MinionSkinReplacement>();
            return def;
        }

        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            if (!bodyPrefab || !skin) return false;
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            if (!locator || !locator.modelTransform) return false;
            var controller = locator.modelTransform.GetComponent<ModelSkinController>();
            if (!controller) return false;
            controller.skins = (controller.skins ?? Array.Empty<SkinDef>()).Append(skin).ToArray();
            return true;
        }
    }
}
