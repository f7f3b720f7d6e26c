// Stand-in for Risk of Rain 2's SkillDef (plain, written from the plugin's calls; not the game's code).
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public Sprite icon;
    }
}
