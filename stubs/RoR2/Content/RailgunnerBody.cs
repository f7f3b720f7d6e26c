// Stand-in for Risk of Rain 2's RailgunnerBody prefab, built in code with the native model's skeleton (plain; not the game's asset).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    internal static class RailgunnerBody
    {
        // Transform, parent, model-space position.
        static readonly (string name, string parent, Vector3 position)[] Skeleton =
        {
            ("RailGunnerArmature", "mdlRailGunner", new Vector3(0f, 0f, 0f)),
            ("ROOT", "RailGunnerArmature", new Vector3(0f, 0f, 0f)),
            ("pelvis", "ROOT", new Vector3(0f, 0.95f, 0f)),
            ("stomach", "pelvis", new Vector3(0f, 1.10f, 0f)),
            ("chest", "stomach", new Vector3(0f, 1.28f, 0f)),
            ("neck", "chest", new Vector3(0f, 1.46f, 0f)),
            ("head", "neck", new Vector3(0f, 1.56f, 0f)),
            ("clavicle.l", "chest", new Vector3(-0.05f, 1.42f, 0f)),
            ("upper_arm.l", "clavicle.l", new Vector3(-0.18f, 1.40f, 0f)),
            ("lower_arm.l", "upper_arm.l", new Vector3(-0.20f, 1.13f, 0.02f)),
            ("hand.l", "lower_arm.l", new Vector3(-0.21f, 0.88f, 0.05f)),
            ("clavicle.r", "chest", new Vector3(0.05f, 1.42f, 0f)),
            ("upper_arm.r", "clavicle.r", new Vector3(0.18f, 1.40f, 0f)),
            ("lower_arm.r", "upper_arm.r", new Vector3(0.20f, 1.13f, 0.02f)),
            ("hand.r", "lower_arm.r", new Vector3(0.21f, 0.88f, 0.05f)),
            ("MuzzleRailgun", "hand.r", new Vector3(0.21f, 0.98f, 0.95f)),
            ("thigh.l", "pelvis", new Vector3(-0.10f, 0.92f, 0f)),
            ("calf.l", "thigh.l", new Vector3(-0.10f, 0.50f, 0.01f)),
            ("foot.l", "calf.l", new Vector3(-0.10f, 0.08f, 0f)),
            ("toe.l", "foot.l", new Vector3(-0.10f, 0.02f, 0.12f)),
            ("thigh.r", "pelvis", new Vector3(0.10f, 0.92f, 0f)),
            ("calf.r", "thigh.r", new Vector3(0.10f, 0.50f, 0.01f)),
            ("foot.r", "calf.r", new Vector3(0.10f, 0.08f, 0f)),
            ("toe.r", "foot.r", new Vector3(0.10f, 0.02f, 0.12f)),
        };

        internal static GameObject Build()
        {
            // Unlike the game's prefab, the body here has no CharacterMotor, CharacterDirection or
            // input bank; it holds only the components added below.
            var bodyObject = new GameObject("RailgunnerBody");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            // The portrait is the 16 by 16 framed square made by Portrait, not the game's
            // Railgunner icon art.
            body.portraitIcon = Portrait();
            bodyObject.AddComponent<HealthComponent>();
            ModelLocator locator = bodyObject.AddComponent<ModelLocator>();
            // Only the primary slot gets a GenericSkill; the game's body also has secondary,
            // utility and special skills.
            bodyObject.AddComponent<SkillLocator>().primary = bodyObject.AddComponent<GenericSkill>();
            foreach (string machine in new[] { "Body", "Weapon", "Backpack" })
                bodyObject.AddComponent<EntityStateMachine>().customName = machine;

            Transform modelBase = Child("ModelBase", bodyObject.transform, Vector3.zero);
            Transform model = Child("mdlRailGunner", modelBase, Vector3.zero);
            locator.modelTransform = model;
            var transforms = new Dictionary<string, Transform> { ["mdlRailGunner"] = model };
            var modelSpace = new Dictionary<string, Vector3> { ["mdlRailGunner"] = Vector3.zero };
            foreach (var (name, parent, position) in Skeleton)
            {
                transforms[name] = Child(name, transforms[parent], position - modelSpace[parent]);
                modelSpace[name] = position;
            }

            Shader shader = Shader.Find("Hopoo Games/Deferred/Standard");
            var bodyMaterial = new Material(shader) { name = "matRailGunner" };
            var gunMaterial = new Material(shader) { name = "matRailGunnerGun" };

            SkinnedMeshRenderer mesh = Child("RailGunnerMesh", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            var bones = new Transform[Skeleton.Length - 1];
            for (int i = 0; i < bones.Length; i++) bones[i] = transforms[Skeleton[i + 1].name];
            // Unlike the game's prefab, the body is skinned with this bone-strip mesh, not a
            // modelled character mesh.
            mesh.sharedMesh = StickMesh(bones, model);
            mesh.sharedMaterial = bodyMaterial;
            mesh.bones = bones;
            mesh.rootBone = transforms["ROOT"];

            Transform gunObject = Child("RailGunnerGunMesh", model, Vector3.zero);
            // This renderer gets no MeshFilter or mesh, so the gun draws nothing, where the game's
            // prefab has a modelled gun.
            MeshRenderer gun = gunObject.gameObject.AddComponent<MeshRenderer>();
            gun.sharedMaterial = gunMaterial;
            GameObject glow = Child("RailGunnerGunGlow", gunObject, new Vector3(0.21f, 0.95f, 0.70f)).gameObject;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.45f, 0.75f, 1f);
            light.range = 1.5f;
            glow.AddComponent<LensFlare>();

            CharacterModel characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.mainSkinnedMeshRenderer = mesh;
            characterModel.baseRendererInfos = new[] { Info(mesh, bodyMaterial), Info(gun, gunMaterial) };

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinRailGunnerDefault";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model.gameObject;
            skin.rendererInfos = (CharacterModel.RendererInfo[])characterModel.baseRendererInfos.Clone();
            // The controller lists only this default skin; the game's Railgunner model also
            // carries its other skins.
            model.gameObject.AddComponent<ModelSkinController>().skins = new[] { skin };

            // The Animator has no controller assigned, so no animation drives the skeleton, unlike
            // the game's model.
            model.gameObject.AddComponent<Animator>().cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            return bodyObject;
        }

        // A small portrait: a grey frame around a warm face.
        static Texture2D Portrait()
        {
            var pixels = new Color32[16 * 16];
            for (int i = 0; i < pixels.Length; i++)
            {
                int x = i % 16, y = i / 16;
                bool frame = x < 2 || y < 2 || x > 13 || y > 13;
                pixels[i] = frame ? new Color32(90, 92, 100, 255) : new Color32(196, 120, 96, 255);
            }
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "texRailgunnerIcon" };
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }

        static CharacterModel.RendererInfo Info(Renderer renderer, Material material) => new CharacterModel.RendererInfo
            { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = ShadowCastingMode.On };

        // A thin strip along each bone to its parent: two vertices a bone, each weighted fully to it.
        static Mesh StickMesh(Transform[] bones, Transform model)
        {
            var index = new Dictionary<Transform, int>();
            for (int i = 0; i < bones.Length; i++) index[bones[i]] = i;
            var vertices = new Vector3[bones.Length * 2];
            var weights = new BoneWeight[vertices.Length];
            var bindposes = new Matrix4x4[bones.Length];
            var triangles = new List<int>();
            Vector3 side = new Vector3(0.03f, 0f, 0.03f);
            for (int i = 0; i < bones.Length; i++)
            {
                Vector3 p = model.InverseTransformPoint(bones[i].position);
                vertices[2 * i] = p - side;
                vertices[2 * i + 1] = p + side;
                weights[2 * i] = weights[2 * i + 1] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
                bindposes[i] = bones[i].worldToLocalMatrix * model.localToWorldMatrix;
                if (bones[i].parent && index.TryGetValue(bones[i].parent, out int p0))
                    triangles.AddRange(new[] { 2 * p0, 2 * i, 2 * p0 + 1, 2 * p0 + 1, 2 * i, 2 * i + 1 });
            }
            var mesh = new Mesh { name = "RailGunnerMesh", vertices = vertices, triangles = triangles.ToArray(), boneWeights = weights, bindposes = bindposes };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
