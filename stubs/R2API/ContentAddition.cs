// Stand-in for R2API's ContentAddition (plain, written from the plugin's calls; not R2API's code): effects are kept in a list the stand-in game reads.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        private static readonly List<GameObject> effects = new List<GameObject>();

        public static IReadOnlyList<GameObject> Effects => effects;

        public static bool AddEffect(GameObject effect)
        {
            if (!effect || !effect.GetComponent<EffectComponent>()) return false;
            effects.Add(effect);
            return true;
        }
    }
}
