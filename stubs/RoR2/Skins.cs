// Stand-in for Risk of Rain 2's CharacterModel, ModelSkinController and SkinDef (plain, written from the plugin's calls; not the game's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        // Applies skins[skinIndex] to this model a step at a time and records the choice on the model and its body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ApplySkinAsync(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) yield break;
            currentSkinIndex = skinIndex;
            CharacterModel model = GetComponent<CharacterModel>();
            if (model && model.body) model.body.skinIndex = (uint)skinIndex;
            IEnumerator steps = skins[skinIndex].ApplyAsync(gameObject);
            while (steps.MoveNext()) yield return steps.Current;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySkin(int skinIndex)
        {
            IEnumerator steps = ApplySkinAsync(skinIndex);
            while (steps.MoveNext()) { }
        }
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
            public GameObject projectilePrefab;
            public GameObject projectileGhostReplacementPrefab;
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
            public GameObject minionBodyPrefab;
            public SkinDef minionSkin;
        }

        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        // Base skins first, then this skin's renderers, activations and meshes. The skin's references point into
        // rootObject (the prefab's model); each is found on modelObject by its path under the model root.
        public IEnumerator ApplyAsync(GameObject modelObject)
        {
            foreach (SkinDef baseSkin in baseSkins ?? new SkinDef[0])
            {
                if (!baseSkin) continue;
                IEnumerator steps = baseSkin.ApplyAsync(modelObject);
                while (steps.MoveNext()) yield return steps.Current;
            }
            CharacterModel model = modelObject.GetComponent<CharacterModel>();
            if (model && rendererInfos != null && rendererInfos.Length > 0)
            {
                var infos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
                for (int i = 0; i < infos.Length; i++)
                {
                    infos[i].renderer = Resolve(modelObject, infos[i].renderer);
                    if (infos[i].renderer && infos[i].defaultMaterial) infos[i].renderer.sharedMaterial = infos[i].defaultMaterial;
                }
                model.baseRendererInfos = infos;
            }
            yield return null;
            foreach (GameObjectActivation activation in gameObjectActivations ?? new GameObjectActivation[0])
            {
                Transform target = Resolve(modelObject, activation.gameObject ? activation.gameObject.transform : null);
                if (target) target.gameObject.SetActive(activation.shouldActivate);
            }
            yield return null;
            foreach (MeshReplacement replacement in meshReplacements ?? new MeshReplacement[0])
                if (Resolve(modelObject, replacement.renderer) is SkinnedMeshRenderer skinned && skinned) skinned.sharedMesh = replacement.mesh;
            yield return null;
        }

        // The ghost this skin (or a base skin) puts on projectiles fired from the given prefab, if any.
        internal GameObject FindProjectileGhostReplacement(GameObject projectilePrefab)
        {
            foreach (ProjectileGhostReplacement replacement in projectileGhostReplacements ?? new ProjectileGhostReplacement[0])
                if (replacement.projectilePrefab && replacement.projectilePrefab == projectilePrefab) return replacement.projectileGhostReplacementPrefab;
            foreach (SkinDef baseSkin in baseSkins ?? new SkinDef[0])
            {
                GameObject ghost = baseSkin ? baseSkin.FindProjectileGhostReplacement(projectilePrefab) : null;
                if (ghost) return ghost;
            }
            return null;
        }

        Renderer Resolve(GameObject modelObject, Renderer renderer)
        {
            Transform target = Resolve(modelObject, renderer ? renderer.transform : null);
            return target ? (Renderer)target.GetComponent(renderer.GetType()) : null;
        }

        Transform Resolve(GameObject modelObject, Transform target)
        {
            if (!target) return null;
            if (target.IsChildOf(modelObject.transform)) return target;
            if (!rootObject) return null;
            var path = new List<string>();
            for (Transform t = target; t != rootObject.transform; t = t.parent)
            {
                if (!t) return null;
                path.Insert(0, t.name);
            }
            return path.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", path));
        }
    }
}
