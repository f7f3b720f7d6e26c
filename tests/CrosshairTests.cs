/*
 * Checks the crosshair palette and text overlay. Each test instantiates Railgunner's crosshair
 * prefab under a spawned body's HUD, runs a few frames, then reads back Image colours and overlay
 * meshes. Colours recorded before the first frame are the prefab's own. Later checks compare
 * against them, or against a palette colour with a separately given alpha. Labels are checked
 * through their TriggerTextGraphic child. While the overlay draws one quad per visible glyph from
 * the plugin font's atlas, the native TMP label must be disabled. Where the overlay cannot draw,
 * the label must be enabled and the overlay mesh empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates.Railgunner.Backpack;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TriggerRailgunner.Tests
{
    // Jobs 14 and 15: the crosshair colours and the ZZZ font labels on Railgunner's crosshair under the HUD.
    public class CrosshairTests
    {
        /// <summary>
        /// Palette colours, compared by RGB only; each check states the alpha it expects
        /// separately.
        /// </summary>
        static readonly Color Line = new Color(1f, 0.94509804f, 0.73333335f), Gold = new Color(1f, 0.9019608f, 0.63529414f),
            Orange = new Color(0.95686275f, 0.6313726f, 0.41960785f), Warm = new Color(1f, 0.38f, 0.26f);

        // The crosshair under the body's HUD, as the game's crosshair manager puts it there.
        internal static GameObject Crosshair(GameObject body) => Object.Instantiate(Addressables.LoadAssetAsync<GameObject>(
            "RoR2/DLC1/Railgunner/RailgunnerCrosshair.prefab").WaitForCompletion(), Game.Hud(body).transform);

        /// <summary>
        /// Single throws unless exactly one component of type T, active or not, has this name.
        /// </summary>
        static T Part<T>(GameObject root, string name) where T : Component =>
            root.GetComponentsInChildren<T>(true).Single(c => c.name == name);

        /// <summary>
        /// Maps each Image name to its colour at the time of the call. ToDictionary throws on a
        /// repeated name, so this relies on the prefab's Image names being unique.
        /// </summary>
        static Dictionary<string, Color> Colours(GameObject root) =>
            root.GetComponentsInChildren<Image>(true).ToDictionary(i => i.name, i => i.color);

        /// <summary>
        /// Compares RGB with want and alpha with the alpha argument, each within 1e-4; want's own
        /// alpha is ignored. This lets a check expect a palette colour together with the alpha the
        /// game last set.
        /// </summary>
        static void Same(Color want, float alpha, Color got)
        {
            Assert.True(Mathf.Abs(want.r - got.r) < 1e-4f && Mathf.Abs(want.g - got.g) < 1e-4f && Mathf.Abs(want.b - got.b) < 1e-4f
                && Mathf.Abs(alpha - got.a) < 1e-4f, $"want {want.r} {want.g} {want.b} {alpha}, got {got.r} {got.g} {got.b} {got.a}");
        }

        /// <summary>
        /// Searches the label's children, inactive ones included; gives null where no overlay was
        /// added.
        /// </summary>
        static TriggerTextGraphic Overlay(TMP_Text label) => label.GetComponentInChildren<TriggerTextGraphic>(true);

        [Fact]
        public void TriggerCrosshairTakesThePaletteAndGivesTheNativeColoursBackForAnotherSkin()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            GameObject crosshair = Crosshair(body);
            // Recorded before any frame runs, so these are the prefab's colours before the plugin
            // acts.
            var native = Colours(crosshair);
            Game.Frames(3);
            Same(Line, 0.85f, Part<Image>(crosshair, "Dynamic, Left Bracket").color);
            Same(Gold, 0.9f, Part<Image>(crosshair, "Static, Dot").color);
            Same(Warm, 0.6f, Part<Image>(crosshair, "Marker").color);
            Same(Orange, 0.5f, Part<Image>(crosshair, "Stock Pip").color);

            Image bracket = Part<Image>(crosshair, "Dynamic, Right Bracket");
            bracket.color = new Color(1f, 0f, 0f, 0.3f); // the game fades it
            Game.Frames(1);
            // One frame later the bracket's RGB is Line again, but its alpha stays at the 0.3 the
            // game set.
            Same(Line, 0.3f, bracket.color);

            // On the default skin every image returns to its native colour and alpha, except the
            // bracket, which keeps the 0.3 alpha the game last set.
            Game.Apply(body, "skinRailGunnerDefault");
            Game.Frames(2);
            foreach (Image image in crosshair.GetComponentsInChildren<Image>(true))
                Same(native[image.name], image == bracket ? 0.3f : native[image.name].a, image.color);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheOptionOffOrANativeBodyLeavesTheNativeColours(bool optionOffLater)
        {
            using var game = new Game();
            // true: a Trigger body whose colours change (checked first), then return once the
            // option goes off. false: a default-skin body that is never changed. Either way every
            // image ends native and every TMP label is enabled.
            GameObject crosshair = Crosshair(game.Spawn(optionOffLater ? "skinTriggerRailgunner" : "skinRailGunnerDefault"));
            var native = Colours(crosshair);
            Game.Frames(3);
            if (optionOffLater)
            {
                Assert.NotEqual(native["Static, Dot"], Part<Image>(crosshair, "Static, Dot").color);
                Plugin.CrosshairEnabled.Value = false;
                Game.Frames(2);
            }
            foreach (Image image in crosshair.GetComponentsInChildren<Image>(true)) Same(native[image.name], native[image.name].a, image.color);
            Assert.All(crosshair.GetComponentsInChildren<TMP_Text>(true), label => Assert.True(label.enabled));
        }

        [Fact]
        public void ACrosshairWithoutTheReadyFlavorIsTurnedGoldInstead()
        {
            using var game = new Game();
            GameObject crosshair = Crosshair(game.Spawn());
            // Renaming the child named Flavor, Ready leaves the crosshair without it. The asserts
            // expect no TriggerCrosshairStyle, no overlay, and a gold fallback that changes some
            // colours and keeps others.
            crosshair.transform.Find("Flavor, Ready").name = "Flavor, Charging";
            var native = Colours(crosshair);
            Game.Frames(3);
            Assert.False(crosshair.GetComponent<TriggerCrosshairStyle>());
            Same(new Color(1f, 0.81f, 0.14f), 0.85f, Part<Image>(crosshair, "Dynamic, Left Bracket").color); // reddish: gold
            Same(native["Static, Dot"], 0.9f, Part<Image>(crosshair, "Static, Dot").color);                    // white: kept
            Assert.Null(crosshair.GetComponentInChildren<TriggerTextGraphic>(true));
        }

        [Fact]
        public void CrosshairLabelsAreDrawnFromTheZzzFontWhileTheNativeLabelIsHidden()
        {
            using var game = new Game();
            GameObject crosshair = Crosshair(game.Spawn());
            Game.Frames(3);
            TMP_Text ready = Part<TMP_Text>(crosshair, "Ready Label"), marker = Part<TMP_Text>(crosshair, "Marker Label");
            // Hidden because the overlay draws this label instead.
            Assert.False(ready.enabled);
            List<UIVertex> mesh = Game.Mesh(Overlay(ready));
            Assert.Equal(20, mesh.Count); // "<b>READY</b>": one quad a glyph of "ready"
            // 30 indices for 5 quads: two triangles, six indices, per glyph.
            Assert.Equal(30, Overlay(ready).Populated.currentIndexCount);
            // For each letter of ready, vertex 0 takes the minimum corner of its atlas rect and
            // vertex 2 the maximum, matching vertex 0 at bottom-left and vertex 2 at top-right.
            for (int k = 0; k < 5; k++)
            {
                Assert.True(Plugin.FontAsset.TryGet("ready"[k], out TriggerFont.Glyph glyph));
                Assert.Equal(new Vector4(glyph.Uv.xMin, glyph.Uv.yMin, 0f, 0f), mesh[4 * k].uv0);
                Assert.Equal(new Vector4(glyph.Uv.xMax, glyph.Uv.yMax, 0f, 0f), mesh[4 * k + 2].uv0);
            }
            Assert.Equal(new Color32(255, 241, 187, 217), mesh[0].color);                     // line colour, the label's alpha
            Assert.Equal(new Color32(255, 128, 97, 217), Game.Mesh(Overlay(marker))[0].color);    // under Unknown: warm red
            // The overlay's texture is the font's atlas object itself.
            Assert.Same(Plugin.FontAsset.Atlas, Overlay(ready).mainTexture);
        }

        [Theory]
        [InlineData(HorizontalAlignmentOptions.Left, VerticalAlignmentOptions.Top, -59f, 13f)]
        [InlineData(HorizontalAlignmentOptions.Center, VerticalAlignmentOptions.Middle, -38f, 14f)]
        [InlineData(HorizontalAlignmentOptions.Right, VerticalAlignmentOptions.Bottom, -17f, 15f)]
        public void EachGlyphIsPlacedByTheLabelsSizeAndAlignments(HorizontalAlignmentOptions h, VerticalAlignmentOptions v, float x0, float top)
        {
            using var game = new Game();
            GameObject crosshair = Crosshair(game.Spawn());
            TMP_Text label = Part<TMP_Text>(crosshair, "Ready Label"); // 120 x 30
            label.text = "Go 2";
            label.fontSize = 32f; // half the font's em: glyphs 20 x 28 from (1, 2), advance 22 (space 12)
            label.horizontalAlignment = h;
            label.verticalAlignment = v;
            Game.Frames(3);
            List<UIVertex> mesh = Game.Mesh(Overlay(label));
            Assert.Equal(12, mesh.Count); // the space draws nothing
            // A glyph is 20 wide and 28 tall. mesh[8] starts the third quad, the 2, which sits 56
            // to the right: G and o advance 22 each and the space 12. The line is 22 + 22 + 12 +
            // 22 = 78 wide in a 120 label, leaving 42. Taking the label's left edge at -60, left
            // alignment gives -60 + 1 = -59, centre adds 21 (-38) and right adds 42 (-17).
            Assert.Equal(new Vector3(x0, top - 28f), mesh[0].position);
            Assert.Equal(new Vector3(x0 + 20f, top), mesh[2].position);
            Assert.Equal(new Vector3(x0 + 56f, top - 28f), mesh[8].position);
        }

        [Fact]
        public void GaugeTemplateLabelsAreDrawnFromTheZzzFontToo()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            HUD hud = Game.Hud(body);
            // Setting the Backpack machine to Offline must leave exactly one TMP label under the
            // HUD, as Single requires.
            Game.Machine(body, "Backpack").SetNextState(new Offline());
            Game.Frames(3);
            TMP_Text label = hud.GetComponentsInChildren<TMP_Text>(true).Single();
            Assert.False(label.enabled);
            List<UIVertex> mesh = Game.Mesh(Overlay(label));
            // Four vertices per character of its text, so every character is drawn.
            Assert.Equal(4 * label.text.Length, mesh.Count);
            Assert.All(mesh, v => Assert.Equal(new Color32(244, 161, 107, 255), v.color)); // the offline gauge's orange
        }

        [Theory]
        [InlineData("missing character")]
        [InlineData("ZZZFont off")]
        [InlineData("TriggerCrosshair off")]
        [InlineData("no font")]
        public void TheNativeLabelComesBackWhereTheOverlayCannotDraw(string condition)
        {
            // Only the no-font case builds the Game from an assets copy without font.trgfont; the
            // others pass null.
            using var game = new Game(condition == "no font" ? Game.AssetsCopy(a => File.Delete(Path.Combine(a, "font.trgfont"))) : null);
            GameObject crosshair = Crosshair(game.Spawn());
            TMP_Text label = Part<TMP_Text>(crosshair, "Ready Label");
            Game.Frames(3);
            // Without the font, the log must say that native labels are kept. In the other cases
            // the label starts hidden, and each change below must bring it back.
            if (condition == "no font") Assert.Contains("Trigger font unavailable; native labels retained", game.Log);
            else Assert.False(label.enabled);
            // The text gains @, the case's missing character; the whole label is then expected to
            // fall back, not just that glyph.
            if (condition == "missing character") label.text = "Ready @";
            if (condition == "ZZZFont off") Plugin.ZzzFont.Value = false;
            if (condition == "TriggerCrosshair off") Plugin.CrosshairEnabled.Value = false;
            Game.Frames(2);
            // Two frames later the native label shows and the overlay mesh is empty, so the text
            // is not drawn twice.
            Assert.True(label.enabled);
            Assert.Empty(Game.Mesh(Overlay(label)));
        }
    }
}
