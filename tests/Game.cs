/*
 * Runs one test's host session and gives static helpers for driving it. The constructor resets
 * StandInContent, sends Console output into a buffer and loads the plugin through the BepInEx
 * Chainloader. Dispose resets Host and StandInContent and then restores the console, so tests hold
 * a Game in a using block. The helpers load and skin the Railgunner body, build a HUD that follows
 * it, find state machines, read a graphic's vertices and step frames. AssetsCopy builds a plugin
 * folder with edited assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TriggerRailgunner.Tests
{
    // The host as the tests drive it: BepInEx starts the plugin, the game spawns Railgunner and runs frames.
    sealed class Game : IDisposable
    {
        internal const string Body = "RoR2/DLC1/Railgunner/RailgunnerBody.prefab";
        /// <summary>
        /// Gathers everything the plugin writes to Console while this Game lives; tests search it
        /// through Log.
        /// </summary>
        readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The writer in place before redirection, kept so Dispose can put it back.
        /// </summary>
        readonly TextWriter console = Console.Out;
        internal readonly BaseUnityPlugin Plugin;

        internal Game(string location = null)
        {
            StandInContent.Reset();
            // Redirected before LoadPlugin so that messages written while the plugin starts also
            // reach Log.
            Console.SetOut(log);
            Plugin = Chainloader.LoadPlugin(typeof(TriggerRailgunner.Plugin), location);
        }

        internal string Log => log.ToString();
        /// <summary>
        /// WaitForCompletion blocks until the asset is loaded, and every read of Prefab starts a
        /// new load call.
        /// </summary>
        internal static GameObject Prefab => Addressables.LoadAssetAsync<GameObject>(Body).WaitForCompletion();
        internal static Transform Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform;
        internal static ModelSkinController Skins(GameObject body) => Model(body).GetComponent<ModelSkinController>();

        internal GameObject Spawn(string skin = "skinTriggerRailgunner")
        {
            GameObject body = Object.Instantiate(Prefab);
            // A null skin skips ApplySkin and leaves the prefab's own skin in place, so tests can
            // record the native model first.
            if (skin != null) Apply(body, skin);
            return body;
        }

        // The local player's HUD following the body, as the game's camera rig makes it.
        internal static HUD Hud(GameObject body)
        {
            HUD hud = Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/HUDSimple.prefab").WaitForCompletion()).GetComponent<HUD>();
            hud.targetBodyObject = body;
            return hud;
        }

        internal static void Apply(GameObject body, string skin)
        {
            ModelSkinController skins = Skins(body);
            // Picks the skin by its asset name, looking it up in the controller's skins array.
            skins.ApplySkin(Array.FindIndex(skins.skins, s => s.name == skin));
        }

        internal static EntityStateMachine Machine(GameObject body, string name) =>
            body.GetComponents<EntityStateMachine>().Single(m => m.customName == name);

        // The vertices the graphic's last rebuild drew.
        internal static List<UIVertex> Mesh(Graphic g)
        {
            var list = new List<UIVertex>();
            // When Populated is null the loop never runs and an empty list comes back.
            for (int i = 0; g.Populated != null && i < g.Populated.currentVertCount; i++)
            {
                var v = new UIVertex();
                g.Populated.PopulateUIVertex(ref v, i);
                list.Add(v);
            }
            return list;
        }

        internal static void Frames(int count, float seconds = 1f / 60f)
        {
            // Each frame advances the host by the given seconds, one sixtieth by default.
            for (int i = 0; i < count; i++) Host.RunFrame(seconds);
        }

        // A copy of the shipped assets in a folder of the test's own, as BepInEx would find a plugin there.
        internal static string AssetsCopy(Action<string> change)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "trigger-" + Guid.NewGuid().ToString("N"));
            string assets = Path.Combine(folder, "assets");
            Directory.CreateDirectory(assets);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "assets")))
                File.Copy(file, Path.Combine(assets, Path.GetFileName(file)));
            // The callback edits the copied files in place before the path is handed to Game. Only
            // the assets are copied; the returned dll path just marks where the plugin would sit
            // beside them.
            change(assets);
            return Path.Combine(folder, "TriggerRailgunner.dll");
        }

        public void Dispose()
        {
            // Host is reset first, and the console is restored last.
            Host.Reset();
            StandInContent.Reset();
            Console.SetOut(console);
        }
    }
}
