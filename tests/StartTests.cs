/*
 * Tests plugin startup through a Game harness. Each test builds a Game, sometimes over a copy of
 * the asset folder changed by a callback. It then checks the log, the plugin's enabled flag, the
 * skins on the prefab, and whether spawned bodies carry TriggerVisual. The theory skips the
 * harness, corrupts one asset file and calls that file's loader directly.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TriggerRailgunner.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersTheSkinAndItsApplicationAddsTheTriggerModel()
        {
            using var game = new Game();
            ModelSkinController skins = Game.Skins(Game.Prefab);
            SkinDef trigger = skins.skins.Single(s => s.name == "skinTriggerRailgunner");
            Assert.Equal("Trigger (ZZZ)", trigger.nameToken);
            // The new skin must name the prefab's first skin as its only base skin.
            Assert.Same(skins.skins[0], trigger.baseSkins.Single());
            Assert.Contains("Trigger 0.19.0 registered", game.Log);

            GameObject body = game.Spawn();
            Assert.True(Game.Model(body).GetComponent<TriggerVisual>().IsApplied);
        }

        [Fact]
        public void MissingBodyMeshLogsTheErrorAndDisablesThePlugin()
        {
            // Losing the body mesh is fatal: the error is logged, the plugin is disabled and no
            // skin is added.
            using var game = new Game(Game.AssetsCopy(assets => File.Delete(Path.Combine(assets, "body.trgmesh"))));
            Assert.Contains("[Error  :Trigger Railgunner] Trigger could not initialize", game.Log);
            Assert.False(game.Plugin.enabled);
            Assert.DoesNotContain(Game.Skins(Game.Prefab).skins, s => s.name == "skinTriggerRailgunner");
        }

        [Fact]
        public void MissingScopeMeshWarnsAndKeepsTheRestRegistered()
        {
            using var game = new Game(Game.AssetsCopy(assets => File.Delete(Path.Combine(assets, "scope.trgscope"))));
            Assert.Contains("Trigger scope graphics unavailable; native scope retained", game.Log);
            // Losing the scope mesh is not fatal: ScopeAsset stays null, yet registration and the
            // visual still go ahead.
            Assert.Null(Plugin.ScopeAsset);
            Assert.Contains("Trigger 0.19.0 registered", game.Log);
            Assert.True(Game.Model(game.Spawn()).GetComponent<TriggerVisual>());
        }

        [Theory]
        [InlineData("body.trgmesh", 0, "TRGSKN03")]
        [InlineData("body.trgmesh", -1, "\u0001")]
        [InlineData("menu_pose.trgpose", 8, "\u0005")]
        [InlineData("trigger_physics.trgphys", 0, "TRGPHYS2")]
        [InlineData("scope.trgscope", 8, "\u0002")]
        [InlineData("font.trgfont", 8, "\0\0\0\0")]
        public void EachLoaderRejectsMalformedData(string file, int offset, string bytes)
        {
            string location = Game.AssetsCopy(assets =>
            {
                string path = Path.Combine(assets, file);
                byte[] data = File.ReadAllBytes(path), patch = System.Text.Encoding.ASCII.GetBytes(bytes);
                // A negative offset appends the patch after the end of the file. Otherwise the
                // patch overwrites bytes in place, so offset 8 with a one-character patch replaces
                // only the ninth byte.
                if (offset < 0) data = data.Concat(patch).ToArray();
                else Array.Copy(patch, 0, data, offset, patch.Length);
                File.WriteAllBytes(path, data);
            });
            string dir = Path.Combine(Path.GetDirectoryName(location), "assets");
            // The other loaders need a parsed body, read from the untouched body file. When the
            // body file is the corrupted one, no body is read here, and its own loader is the call
            // under test.
            AssetData body = file == "body.trgmesh" ? null : AssetData.Load(dir, "body");
            Action load = file switch
            {
                "body.trgmesh" => () => AssetData.Load(dir, "body"),
                "menu_pose.trgpose" => () => MenuPoseData.Load(Path.Combine(dir, file), body),
                "trigger_physics.trgphys" => () => SecondaryPhysics.Load(Path.Combine(dir, file), body),
                "scope.trgscope" => () => ScopeMeshData.Load(Path.Combine(dir, file)),
                _ => () => TriggerFont.Load(dir),
            };
            Assert.Throws<InvalidDataException>(load);
        }

        [Fact]
        public void AfterUnloadTheSkinNoLongerAttachesTheTriggerModel()
        {
            using var game = new Game();
            GameObject body = game.Spawn(null);
            // Object.Destroy is deferred to the end of the frame, so Frames(1) lets the unload
            // take effect before the skin is applied again.
            Object.Destroy(game.Plugin.gameObject);
            Game.Frames(1);
            Game.Apply(body, "skinTriggerRailgunner");
            Assert.False(Game.Model(body).GetComponent<TriggerVisual>());
        }
    }
}
