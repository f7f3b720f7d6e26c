// Stand-in for Risk of Rain 2's SkillIcon (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public Image iconImage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (targetSkill && iconImage) iconImage.sprite = targetSkill.icon;
        }
    }
}
