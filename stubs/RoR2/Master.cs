// Stand-in for Risk of Rain 2's CharacterMaster, Loadout, BodyIndex, BodyCatalog and SkinCatalog (plain, written from the plugin's calls; not the game's code).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        GameObject bodyInstanceObject;

        public Loadout loadout { get; } = new Loadout();
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Spawns the body from bodyPrefab, links it to this master and dresses it in the skin the loadout records.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            // The body is only instantiated locally; the game's SpawnBody also spawns it on the
            // network server.
            bodyInstanceObject = Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = bodyInstanceObject.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(bodyPrefab));
            Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
            ModelSkinController skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)body.skinIndex);
            return body;
        }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();

            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint skin) ? skin : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
        }
    }

    public static class BodyCatalog
    {
        static int bodyCount => StandInContent.BodyKeys.Length;

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int i = (int)bodyIndex;
            return i >= 0 && i < bodyCount ? StandInContent.Load(StandInContent.BodyKeys[i]) as GameObject : null;
        }

        // A body prefab, or an instance of one, by its name.
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            string name = bodyObject.name.Replace("(Clone)", "");
            for (int i = 0; i < bodyCount; i++)
            {
                GameObject prefab = GetBodyPrefab((BodyIndex)i);
                if (prefab && prefab.name == name) return (BodyIndex)i;
            }
            return BodyIndex.None;
        }
    }

    public static class SkinCatalog
    {
        public static SkinDef[] GetBodySkinDefs(BodyIndex bodyIndex)
        {
            GameObject prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            ModelLocator locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
            ModelSkinController skins = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
            return skins && skins.skins != null ? skins.skins : new SkinDef[0];
        }
    }
}
