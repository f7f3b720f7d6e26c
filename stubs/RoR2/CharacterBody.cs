// Stand-in for Risk of Rain 2's CharacterBody, ModelLocator, SkillLocator, GenericSkill and HealthComponent (plain, written from the plugin's calls; not the game's code).
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public GameObject masterObject;
        public uint skinIndex;
        public Texture portraitIcon;
        ModelLocator cachedModelLocator;
        SkillLocator cachedSkillLocator;
        HealthComponent cachedHealthComponent;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public ModelLocator modelLocator => cachedModelLocator ? cachedModelLocator : (cachedModelLocator = GetComponent<ModelLocator>());
        public SkillLocator skillLocator => cachedSkillLocator ? cachedSkillLocator : (cachedSkillLocator = GetComponent<SkillLocator>());
        public HealthComponent healthComponent => cachedHealthComponent ? cachedHealthComponent : (cachedHealthComponent = GetComponent<HealthComponent>());
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public int maxStock = 1;
        public int stock = 1;

        public Sprite icon => skillDef ? skillDef.icon : null;
        public bool CanExecute() => stock > 0;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public bool alive => health > 0f;

        // Takes the damage and tells the game: the damage notification, then the death if this blow killed.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive) return;
            // The raw damage is subtracted here; the game's TakeDamage also weighs armor, shield
            // and barrier and runs only on the server.
            health = Mathf.Max(0f, health - damageInfo.damage);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage { victim = gameObject, attacker = damageInfo.attacker,
                damage = damageInfo.damage, damageColorIndex = damageInfo.damageColorIndex });
            if (!alive) GlobalEventManager.OnCharacterDeath(new DamageReport(damageInfo, this, damageInfo.damage));
        }
    }
}
