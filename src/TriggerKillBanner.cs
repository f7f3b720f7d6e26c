/*
 * Shows a "target eliminated" banner when the local player on the Trigger skin kills with damage
 * carrying the Sniper color index. There are two paths. A global death event calls Kill at once. A
 * client damage notification queues the victim for a short window, and Poll removes each entry and
 * calls Kill once that victim is gone or dead. The counted set stores victim instance ids so both
 * paths show one banner per kill. The view is created lazily, and Cleanup unsubscribes and clears
 * all state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using UnityEngine;

namespace TriggerRailgunner
{
    internal static class TriggerKillBanner
    {
        private const float DeathWindow = 1.2f;
        private static TriggerKillBannerView view;
        private static bool warned;
        private static int logged;
        internal static readonly List<TriggerKillBanner.Pending> pending =
            new List<TriggerKillBanner.Pending>();
        private static readonly HashSet<int> counted = new HashSet<int>();

        internal struct Pending
        {
            internal HealthComponent Victim;
            /// <summary>
            /// Measured in unscaled time, so pauses or time scaling do not change the 1.2 second
            /// window.
            /// </summary>
            internal float Until;
        }

        internal static void Install(Harmony harmony)
        {
            GlobalEventManager.onClientDamageNotified += OnDamage;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            Plugin.Log.LogInfo("Trigger 'target eliminated' banner registered for weak point kills.");
        }

        private static bool IsLocalTrigger(GameObject body)
        {
            if (!body) { return false; }
            // The attacker must be the cached body of a local user, so kills by other players
            // never trigger the banner.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user != null && user.cachedBody && user.cachedBody.gameObject == body)
                {
                    return TriggerFx.IsTrigger(body);
                }
            }
            return false;
        }

        private static void OnDamage(DamageDealtMessage msg)
        {
            try
            {
                if (!Plugin.KillBanner.Value || msg == null || !msg.victim) { return; }
                if (msg.damageColorIndex != DamageColorIndex.Sniper ||
                    !IsLocalTrigger(msg.attacker))
                { return; }
                HealthComponent health = msg.victim.GetComponent<HealthComponent>();
                if (!health) { return; }
                Ensure();
                // Repeated hits can queue the same victim more than once; the counted set stops a
                // second banner.
                pending.Add(new Pending
                {
                    Victim = health,
                    Until = Time.unscaledTime + DeathWindow
                });
            }
            catch (Exception e) { Warn(e); }
        }

        private static void OnDeath(DamageReport report)
        {
            try
            {
                if (!Plugin.KillBanner.Value || report == null || report.damageInfo == null ||
                    !report.victim)
                { return; }
                if (report.damageInfo.damageColorIndex != DamageColorIndex.Sniper ||
                    !IsLocalTrigger(report.damageInfo.attacker))
                { return; }
                Ensure();
                Kill(report.victim);
            }
            catch (Exception e) { Warn(e); }
        }

        private static void Kill(HealthComponent victim)
        {
            // A destroyed victim cannot be deduplicated and always shows the banner. The info log
            // stops after ten kills.
            if (victim && !counted.Add(victim.GetInstanceID())) { return; }
            if (view) { view.Show(); }
            if (logged < 10)
            {
                logged++;
                Plugin.Log.LogInfo("Trigger target eliminated: weak point kill" +
                    (victim ? " on " + victim.name : "") + ".");
            }
        }

        private static void Ensure()
        {
            if (view) { return; }
            view = TriggerKillBannerView.Create();
        }

        internal static void Poll(TriggerKillBannerView banner)
        {
            // Walking backward lets RemoveAt run without skipping entries. A missing or dead
            // victim counts as a kill, while a live one past its window is dropped.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                TriggerKillBanner.Pending entry = pending[i];
                if (!entry.Victim || !entry.Victim.alive)
                {
                    pending.RemoveAt(i);
                    Kill(entry.Victim);
                }
                else if (Time.unscaledTime > entry.Until)
                {
                    pending.RemoveAt(i);
                }
            }
            // Clearing above 256 ids bounds the set's size.
            if (counted.Count > 256) { counted.Clear(); }
        }

        private static void Warn(Exception e)
        {
            if (warned) { return; }
            warned = true;
            Plugin.Log.LogWarning("Trigger 'target eliminated' banner error: " + e);
        }

        internal static void Cleanup()
        {
            GlobalEventManager.onClientDamageNotified -= OnDamage;
            GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
            // The handlers are removed first, so no event can recreate the view after it is
            // destroyed.
            if (view) { UnityEngine.Object.Destroy(view.gameObject); }
            view = null;
            pending.Clear();
            counted.Clear();
        }
    }
}
