// Stand-in for Risk of Rain 2's survivor-select mannequin slot (plain, written from the plugin's calls; not the game's code).
using UnityEngine;

namespace RoR2.SurvivorMannequins
{
    // A mannequin of the lobby's character select: shows a survivor's display model under itself with the chosen skin.
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public Transform mannequinInstanceTransform;

        // Replaces the shown model by a copy of the body prefab's model (a display model: no body) and applies the skin.
        public void ShowSurvivor(GameObject bodyPrefab, int skinIndex)
        {
            if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
            GameObject display = Instantiate(bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject, transform);
            display.GetComponent<CharacterModel>().body = null;
            mannequinInstanceTransform = display.transform;
            display.GetComponent<ModelSkinController>().ApplySkin(skinIndex);
        }
    }
}
