// Stand-in for Risk of Rain 2's CrosshairController (plain, written from the plugin's calls; not the game's code).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class CrosshairController : MonoBehaviour
    {
        [Serializable]
        public struct SkillStockSpriteDisplay
        {
            public GameObject target;
            public int minimumStockCountToBeValid;
            public int maximumStockCountToBeValid;
        }

        public SkillStockSpriteDisplay[] skillStockSpriteDisplays = new SkillStockSpriteDisplay[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            HudElement element = GetComponent<HudElement>();
            CharacterBody body = element ? element.targetCharacterBody : null;
            GenericSkill primary = body && body.skillLocator ? body.skillLocator.primary : null;
            // Only the primary skill is read here; the game's stock displays also name a skill
            // slot that chooses whose stock counts.
            if (!primary) return;
            foreach (SkillStockSpriteDisplay display in skillStockSpriteDisplays)
                if (display.target)
                    display.target.SetActive(primary.stock >= display.minimumStockCountToBeValid && primary.stock <= display.maximumStockCountToBeValid);
        }
    }
}
