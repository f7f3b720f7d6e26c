/*
 * Checks the HUD overlays the plugin draws for Railgunner. Each test spawns a Trigger-skinned body
 * with a HUD, sets a backpack or weapon state and runs frames. It then reads the vertex meshes of
 * TriggerChargeGraphic, TriggerBoostGraphic or TriggerReloadGraphic, picking vertices by their
 * exact RGB colour. Of and Span turn a mesh into colour-filtered vertices and x ranges, and Lit
 * turns the count of unlit quads into a count of lit segments. The tests also require that a
 * state's overlayPrefab field holds the same object afterwards, that native Images are disabled,
 * and that the default skin or a switched-off option keeps the native overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Railgunner.Backpack;
using EntityStates.Railgunner.Reload;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TriggerRailgunner.Tests
{
    public class GaugeTests
    {
        // Colours the graphics draw in (0xRRGGBB): unlit gauge segments or ticks, the gauge line, orange; reload bar parts.
        const int Unlit = 0xFFE6A2, Line = 0xFFF1BB, Orange = 0xF4A16B, Track = 0x101216, Cap = 0x24272C, Blue = 0x00AAFF,
            Window = 0xFF8A1E, Panel = 0x13171B, Gray = 0x59606A, Red = 0x8E2323, Strobe = 0xFF3B3B;

        /// <summary>
        /// Packs the Color32 bytes into 0xRRGGBB and ignores alpha, so fading vertices still match.
        /// For example, r 0xFF, g 0xE6, b 0xA2 packs to 0xFFE6A2, which is Unlit.
        /// </summary>
        static List<UIVertex> Of(Graphic g, int rgb) => Game.Mesh(g).FindAll(v => (v.color.r << 16 | v.color.g << 8 | v.color.b) == rgb);

        /// <summary>
        /// Reads the mesh twice. Min and Max throw InvalidOperationException when no vertex has
        /// that colour.
        /// </summary>
        static (float min, float max) Span(Graphic g, int rgb) => (Of(g, rgb).Min(v => v.position.x), Of(g, rgb).Max(v => v.position.x));

        // Segments (bar) or ticks (ring) lit by the gauge: each unlit one is a single quad in the unlit colour.
        static int Lit(Graphic g, int count) => count - Of(g, Unlit).Count / 4;

        [Fact]
        public void ChargeStatesDrawTheTriggerGaugeFromTheStatesProgress()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            HUD hud = Game.Hud(body);
            EntityStateMachine backpack = Game.Machine(body, "Backpack");
            // The native overlay prefab is taken before entering the state; the check after
            // SetNextState requires the field to still hold that same object.
            var charge = new ChargeSuper();
            GameObject native = charge.overlayPrefab;
            backpack.SetNextState(charge);
            Assert.Same(native, charge.overlayPrefab);
            Game.Frames(10);
            var gauge = hud.GetComponentInChildren<TriggerChargeGraphic>();
            // The gauge sits under BarContainer, which sits under the instantiated overlay.
            Transform overlay = gauge.transform.parent.parent;
            Assert.Equal(("RailgunnerChargingUI_Trigger(Clone)", "BarContainer"), (overlay.name, gauge.transform.parent.name));
            // The true argument includes inactive children, so every native Image must be
            // disabled.
            Assert.All(overlay.GetComponentsInChildren<Image>(true), image => Assert.False(image.enabled));
            Assert.Equal(new Color(1f, .94509804f, .73333335f), overlay.GetComponentInChildren<TextMeshProUGUI>(true).color);
            Assert.Equal(2, Lit(gauge, 16));
            Game.Frames(40);
            // The lit count is the ceiling of 16 × fixedAge / duration. Seven lit segments after
            // 50 frames means that ratio lies in (6/16, 7/16].
            Assert.Equal((int)Math.Ceiling(16f * charge.fixedAge / charge.duration), Lit(gauge, 16));
            Assert.Equal(7, Lit(gauge, 16));

            backpack.SetNextState(new ChargedSuper());
            Game.Frames(1);
            var ready = hud.GetComponentInChildren<TriggerChargeGraphic>();
            Assert.Contains("ReadyUI_Trigger", ready.transform.parent.parent.name);
            Assert.Equal(16, Lit(ready, 16));
            // Of ignores alpha, so the same line vertices are found again, and only their alphas
            // can differ across the 7 frames.
            var before = Of(ready, Line).Select(v => v.color.a).ToList();
            Game.Frames(7);
            Assert.NotEqual(before, Of(ready, Line).Select(v => v.color.a).ToList());

            var offline = new Offline();
            backpack.SetNextState(offline);
            Game.Frames(60);
            var ring = hud.GetComponentInChildren<TriggerChargeGraphic>();
            // The Orange constant 0xF4A16B as 0–1 floats: 244/255 = .95686, 161/255 = .63137,
            // 107/255 = .41961.
            Assert.Equal(new Color(.95686275f, .6313726f, .41960785f), ring.transform.parent.parent.GetComponentInChildren<TextMeshProUGUI>(true).color);
            Rect r = ring.rectTransform.rect;
            // The ring's inner radius is .36 × .62 of the rect's shorter side. For a 200 × 200
            // rect, that is 200 × .2232 = 44.64.
            float inner = Mathf.Min(r.width, r.height) * .36f * .62f;
            // At least 192 line vertices must lie within one unit of that circle.
            Assert.True(Of(ring, Line).Count(v => Mathf.Abs(((Vector2)v.position - r.center).magnitude - inner) < 1f) >= 192);
            Assert.Equal(6, Lit(ring, 28));
            Game.Frames(120);
            // Same rule as the bar, over 28 ticks: ceil(28 × fixedAge / duration).
            Assert.Equal((int)Math.Ceiling(28f * offline.fixedAge / offline.duration), Lit(ring, 28));
        }

        [Fact]
        public void BoostedDrawsTheBoostFrameWithTheIcon()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            HUD hud = Game.Hud(body);
            Game.Machine(body, "Weapon").SetNextState(new Boosted());
            Game.Frames(1);
            var frame = hud.GetComponentInChildren<TriggerBoostGraphic>();
            Assert.Equal("BarContainer", frame.transform.parent.name);
            // Boosted brings the boost frame only; no charge gauge is present.
            Assert.Null(hud.GetComponentInChildren<TriggerChargeGraphic>());
            Rect r = frame.rectTransform.rect;
            // The dark panel spans the rect exactly, while the orange frame reaches 6 units past
            // the left edge and 2.25 past the right, within Tolerance's .75.
            Assert.Equal((r.xMin, r.xMax), Span(frame, Panel), new Tolerance());
            Assert.Equal((r.xMin - 6f, r.xMax + 2.25f), Span(frame, Orange), new Tolerance());
            RawImage icon = frame.transform.parent.Find("TriggerBoostIcon").GetComponent<RawImage>();
            Assert.True(icon.isActiveAndEnabled);
            Assert.Same(Plugin.BoostIcon, icon.texture);
        }

        /// <summary>
        /// Per the rows: the default skin never gets the overlay. With TriggerSpecialUI off,
        /// Charging keeps the native overlay but Reloading is still replaced. With TriggerReloadUI
        /// off, Boosted keeps the native overlay but Offline is still replaced.
        /// </summary>
        [Theory]
        [InlineData("skinRailGunnerDefault", null, "Charging", false)]
        [InlineData("skinTriggerRailgunner", "TriggerSpecialUI", "Charging", false)]
        [InlineData("skinTriggerRailgunner", "TriggerSpecialUI", "Reloading", true)]
        [InlineData("skinTriggerRailgunner", "TriggerReloadUI", "Boosted", false)]
        [InlineData("skinTriggerRailgunner", "TriggerReloadUI", "Offline", true)]
        public void OnlyATriggerBodyWithItsOptionOnGetsTheTriggerOverlay(string skin, string optionOff, string state, bool trigger)
        {
            using var game = new Game();
            GameObject body = game.Spawn(skin);
            HUD hud = Game.Hud(body);
            if (optionOff == "TriggerSpecialUI") Plugin.ChargeUiEnabled.Value = false;
            if (optionOff == "TriggerReloadUI") Plugin.ReloadUiEnabled.Value = false;
            // Any state name other than the three listed becomes Offline.
            EntityState s = state switch { "Charging" => new ChargeCryo(), "Reloading" => new Reloading(), "Boosted" => new Boosted(), _ => new Offline() };
            // Reflection reads the public overlayPrefab field, so one check covers all four state
            // types.
            GameObject native = (GameObject)s.GetType().GetField("overlayPrefab").GetValue(s);
            Game.Machine(body, "Backpack").SetNextState(s);
            Game.Frames(2);
            Assert.Same(native, s.GetType().GetField("overlayPrefab").GetValue(s));
            // Exactly one transform in the HUD may carry a name starting with the native overlay's
            // name.
            Transform overlay = hud.GetComponentsInChildren<Transform>().Single(t => t.name.StartsWith(native.name));
            // Instantiate appends "(Clone)". The Trigger overlay is made from a prefab named with
            // the native name plus "_Trigger".
            Assert.Equal(native.name + (trigger ? "_Trigger(Clone)" : "(Clone)"), overlay.name);
            // A native overlay keeps every Image enabled; a Trigger overlay must have at least one
            // Image disabled.
            Assert.Equal(!trigger, overlay.GetComponentsInChildren<Image>().All(i => i.enabled));
        }

        [Fact]
        public void TheNativeOverlayIsPutBackWhenOnEnterThrows()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            Game.Hud(body);
            var other = new Harmony("test.throwing");
            // Priority.Last places this throwing prefix after other prefixes on
            // BaseCharging.OnEnter, so the state's entry fails partway through.
            other.Patch(AccessTools.Method(typeof(BaseCharging), "OnEnter"), prefix: new HarmonyMethod(typeof(GaugeTests), nameof(Throw)) { priority = Priority.Last });
            try
            {
                var charge = new ChargeSuper();
                GameObject native = charge.overlayPrefab;
                Assert.Throws<InvalidOperationException>(() => Game.Machine(body, "Backpack").SetNextState(charge));
                // Even though the exception escapes SetNextState, overlayPrefab must hold the
                // native prefab again.
                Assert.Same(native, charge.overlayPrefab);
            }
            finally { other.UnpatchAll("test.throwing"); }
        }

        /// <summary>
        /// A Harmony prefix has to be static; this one always throws.
        /// </summary>
        static void Throw() => throw new InvalidOperationException("another mod's hook failed");

        [Fact]
        public void ReloadBarDrawsTrackCursorWindowHitAndFold()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            HUD hud = Game.Hud(body);
            var reload = new Reloading();
            Game.Machine(body, "Weapon").SetNextState(reload);
            Game.Frames(21);
            var bar = hud.GetComponentInChildren<TriggerReloadGraphic>();
            Assert.All(bar.GetComponentInParent<ActiveReloadBarController>().GetComponentsInChildren<Image>(true), i => Assert.False(i.enabled));
            // Maps a fraction of the reload to the track's x. The track runs from -134 to 134, so
            // X(.4) = -26.8, X(.5) = 0 and X(.6) = 26.8.
            float X(float f) => Mathf.Lerp(-134f, 134f, f);   // the 320 wide bar's track, inside its 26 px end caps
            Assert.Equal((-134f, 134f), Span(bar, Track), new Tolerance());
            Assert.Equal((-160f, 160f), Span(bar, Cap), new Tolerance());
            Assert.Equal((X(.4f), X(.6f)), Span(bar, Window), new Tolerance());
            // The cursor's x is the mean of the line-coloured vertices and follows fixedAge /
            // duration linearly.
            Assert.Equal(X(reload.fixedAge / reload.duration), Of(bar, Line).Average(v => v.position.x), .05f);
            // The blue fill starts 2 units inside the left end of the track.
            Assert.Equal(-132f, Span(bar, Blue).min, .05f);
            float cursor = Of(bar, Line).Average(v => v.position.x);
            Game.Frames(9);
            Assert.Equal(X(.5f), Of(bar, Line).Average(v => v.position.x), .05f);
            Assert.True(X(.5f) > cursor);

            // The cursor stands at the window's centre, so the attempt succeeds.
            Assert.True(reload.AttemptBoost());
            Game.Frames(2);
            // The success animation is a separate TriggerReloadFold object placed directly under
            // the HUD.
            var fold = hud.transform.Find("TriggerReloadFold").GetComponent<TriggerReloadGraphic>();
            Assert.True(Span(fold, Window).max - Span(fold, Window).min > 240f);
            float width = Span(fold, Cap).max;
            Game.Frames(6);
            // Within six frames the caps have drawn inward by more than 20 units.
            Assert.True(Span(fold, Cap).max < width - 20f);
            Game.Frames(7);
            Assert.Null(hud.GetComponentInChildren<TriggerReloadGraphic>());
            // Fifteen frames after the boost, no object with "Reload" in its name remains,
            // inactive ones included.
            Assert.DoesNotContain(hud.GetComponentsInChildren<Transform>(true), t => t.name.Contains("Reload"));
        }

        [Fact]
        public void AMissedAttemptTurnsTheBarToTheFailureResponse()
        {
            using var game = new Game();
            GameObject body = game.Spawn();
            HUD hud = Game.Hud(body);
            var reload = new Reloading();
            Game.Machine(body, "Weapon").SetNextState(reload);
            Game.Frames(20);
            var bar = hud.GetComponentInChildren<TriggerReloadGraphic>();
            Assert.NotEmpty(Of(bar, Blue));
            // After 20 frames the attempt returns false, and the bar switches colours.
            Assert.False(reload.AttemptBoost());
            Game.Frames(2);
            // A miss removes the blue fill and draws gray, red and strobe parts instead.
            Assert.Empty(Of(bar, Blue));
            Assert.NotEmpty(Of(bar, Gray));
            Assert.NotEmpty(Of(bar, Red));
            Assert.NotEmpty(Of(bar, Strobe));
        }

        sealed class Tolerance : IEqualityComparer<(float, float)>
        {
            /// <summary>
            /// Both ends must lie within .75 of each other.
            /// </summary>
            public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < .75f && Mathf.Abs(a.Item2 - b.Item2) < .75f;
            /// <summary>
            /// A constant hash leaves every comparison to Equals.
            /// </summary>
            public int GetHashCode((float, float) a) => 0;
        }
    }
}
