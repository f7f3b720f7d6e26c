// Stand-in for Risk of Rain 2's HUD and HudElement (plain, written from the plugin's calls; not the game's code).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();
        public GameObject targetBodyObject;

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void Update()
        {
            foreach (HudElement element in GetComponentsInChildren<HudElement>(true))
            {
                element.hud = this;
                element.targetBodyObject = targetBodyObject;
            }
        }
    }

    public class HudElement : MonoBehaviour
    {
        GameObject bodyObject;
        public HUD hud { get; set; }
        public CharacterBody targetCharacterBody { get; private set; }

        public GameObject targetBodyObject
        {
            get => bodyObject;
            set
            {
                bodyObject = value;
                targetCharacterBody = value ? value.GetComponent<CharacterBody>() : null;
            }
        }
    }
}
