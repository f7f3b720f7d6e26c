// Stand-in for Risk of Rain 2's GlobalEventManager, damage records, LocalUserManager and LocalUser (plain, written from the plugin's calls; not the game's code).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Networking;
using UnityEngine;

namespace RoR2
{
    public enum DamageColorIndex : byte { Default, Bleed, Heal, Item, Fragile, DeathMark, Poison, WeakPoint, CritHeal, Void, SuperBleed, Luminous, Sniper }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly GameObject attacker;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            // Only attacker is derived here; the game's report also resolves the attacker's and
            // victim's bodies, masters and teams.
            attacker = damageInfo?.attacker;
            this.damageDealt = damageDealt;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        public static void ClientDamageNotified(DamageDealtMessage damageDealtMessage) => onClientDamageNotified?.Invoke(damageDealtMessage);
        /// <summary>
        /// Only raises the event, without the game's own death handling.
        /// </summary>
        public static void OnCharacterDeath(DamageReport damageReport) => onCharacterDeathGlobal?.Invoke(damageReport);
    }

    public class LocalUser
    {
        public CharacterBody cachedBody { get; set; }
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        public static void AddUser(LocalUser user) => localUsersList.Add(user);
        public static void ClearUsers() => localUsersList.Clear();
    }
}

namespace RoR2.Networking
{
    public class DamageDealtMessage
    {
        public GameObject victim;
        public GameObject attacker;
        public float damage;
        public DamageColorIndex damageColorIndex;
    }
}
