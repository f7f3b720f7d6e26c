/*
 * Tests the replacement Railgunner scope HUD in a headless game. Each test spawns a body with a
 * skin and enters a scope state on its Weapon machine. It then steps frames and reads back the
 * vertices that the custom graphics emit. Plugin options are changed before or between frames to
 * check the enabled, animated, opacity and weak-point settings. Whenever the replacement does not
 * apply, the tests check that the native scope prefabs, art and markers are left as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates.Railgunner.Scope;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TriggerRailgunner.Tests
{
    public class ScopeTests
    {
        /// <summary>
        /// Skin names: the first selects the replacement visuals and is Enter's default, the second
        /// keeps the native ones.
        /// </summary>
        const string Trigger = "skinTriggerRailgunner", Default = "skinRailGunnerDefault";

        // The body (skin applied), its HUD, and the scope state entered on its Weapon machine.
        static HUD Enter(Game game, BaseScopeState state, string skin = Trigger)
        {
            // The HUD is returned because the tests look for the scope's overlays among its direct
            // children.
            HUD hud = Game.Hud(game.Spawn(skin));
            Game.Machine(hud.targetBodyObject, "Weapon").SetNextState(state);
            return hud;
        }

        /// <summary>
        /// Tests set this skill's stock to zero to make the scope react as it does after a shot.
        /// </summary>
        static GenericSkill Primary(HUD hud) => hud.targetBodyObject.GetComponent<SkillLocator>().primary;

        /// <summary>
        /// Single throws if no graphic, or more than one, has the name, so each name looked up must
        /// be unique under the HUD. Inactive graphics are included through the true flag.
        /// </summary>
        static Graphic Art(HUD hud, string name) => hud.GetComponentsInChildren<Graphic>(true).Single(g => g.name == name);

        // Weak points in front of the main camera, given to the scope's target viewer.
        static HurtBox[] Targets(HUD hud, params Vector3[] points)
        {
            // A new camera sits at the origin looking down +z, so points with z = 10 lie in front
            // of it. The MainCamera tag lets lookups of the main camera find it.
            new GameObject("Camera", typeof(Camera)).tag = "MainCamera";
            HurtBox[] boxes = points.Select(p =>
            {
                var box = new GameObject("WeakPoint", typeof(HurtBox)).GetComponent<HurtBox>();
                // Only sniper-target hurt boxes are weak points, so the flag is set on every box.
                box.isSniperTarget = true;
                box.transform.position = p;
                return box;
            }).ToArray();
            // The returned array keeps the order of the points given, so index 0 is the first
            // point.
            hud.GetComponentInChildren<SniperTargetViewer>().SetTargets(boxes);
            return boxes;
        }

        [Fact]
        public void TriggerScopeOpensKicksDimsAndCloses()
        {
            using var game = new Game();
            var state = new ActiveScopeHeavy();
            // The native prefabs are captured before entering, to show that the state's fields are
            // the same objects afterwards.
            GameObject nativeOverlay = state.scopeOverlayPrefab, nativeCrosshair = state.crosshairOverridePrefab;
            HUD hud = Enter(game, state);
            Assert.Same(nativeOverlay, state.scopeOverlayPrefab);
            Assert.Same(nativeCrosshair, state.crosshairOverridePrefab);
            // The replacement adds renamed clones, and these two are the HUD's only children.
            Assert.Equal(new[] { "RailgunnerScopeHeavyOverlay_TriggerScope(Clone)", "RailgunnerCrosshairScope_TriggerScope(Clone)" },
                hud.transform.Cast<Transform>().Select(t => t.name));
            var graphic = hud.GetComponentInChildren<TriggerScopeGraphic>();
            // As the first sibling, the graphic is drawn before the other UI under the same
            // parent.
            Assert.Equal(0, graphic.transform.GetSiblingIndex());
            Assert.False(Art(hud, "LensMask").GetComponent<Mask>().showMaskGraphic);
            Assert.All(new[] { "Vignette", "Reticle", "Dot" }, name => Assert.False(Art(hud, name).enabled));
            Assert.All(new[] { "LensMask", "FieldOfViewFrame", "Fill", "Pip", "StockCounter" }, name => Assert.True(Art(hud, name).enabled));

            // After one frame the intro is mid-way: extra vertices, partial alpha (1–160), vertex
            // 0 short of its final x of -24, and vertex 27 still beyond -930 on its way in to
            // -900.
            Game.Frames(1);
            List<UIVertex> opening = Game.Mesh(graphic);
            Assert.True(opening.Count > 59, "the intro triangle is drawn over the scope");
            Assert.InRange(opening[0].color.a, 1, 160);
            Assert.InRange(opening[0].position.x, -23.5f, -20f);
            Assert.True(opening[27].position.x < -930f, "the side rails slide in");
            // By 13 frames in, the mesh has settled to its 59 open-scope vertices at full alpha.
            Game.Frames(12);
            List<UIVertex> open = Game.Mesh(graphic);
            Assert.Equal(59, open.Count);
            Assert.Equal(new Vector3(-24f, -1.5f), open[0].position);
            Assert.Equal(new Vector3(-900f, -300f), open[27].position);
            Assert.Equal(255, open[0].color.a);
            Assert.Equal(255, open[24].color.a);

            // With zero stock the next frame adds 12 × 4 = 48 vertices, pushes vertex 0 past
            // -24.05 and dims vertex 24. Twenty frames later the extra vertices are gone. Vertex
            // 24 settles near 102 rather than 255, so it stays dim while stock is empty.
            Primary(hud).stock = 0;
            Game.Frames(1);
            List<UIVertex> kick = Game.Mesh(graphic);
            Assert.Equal(59 + 12 * 4, kick.Count);
            Assert.True(kick[0].position.x < -24.05f, "the reticle kicks outward");
            Assert.InRange(kick[24].color.a, 90, 130);
            Game.Frames(20);
            Assert.Equal(59, Game.Mesh(graphic).Count);
            Assert.InRange(Game.Mesh(graphic)[24].color.a, 100, 104);

            // Opacity 0.5 scales full alpha: 255 × 0.5 = 127.5, which is read back as 127 or 128.
            Plugin.ScopeOpacity.Value = 0.5f;
            Game.Frames(1);
            Assert.InRange(Game.Mesh(graphic)[0].color.a, 127, 128);

            // Entering a null state leaves the scope. One frame later both overlays have been
            // removed from the HUD.
            Game.Machine(hud.targetBodyObject, "Weapon").SetNextState(null);
            Game.Frames(1);
            Assert.Equal(0, hud.transform.childCount);
        }

        [Theory]
        [InlineData("skin")]
        [InlineData("option")]
        [InlineData("asset")]
        public void AnotherSkinTheOptionOffOrNoScopeFileKeepTheNativeScope(string cause)
        {
            // The asset case runs on a copy of the assets folder with scope.trgscope deleted, so
            // the replacement has no scope file to load.
            using var game = new Game(cause == "asset" ? Game.AssetsCopy(a => File.Delete(Path.Combine(a, "scope.trgscope"))) : null);
            if (cause == "option") Plugin.ScopeEnabled.Value = false;
            HUD hud = Enter(game, new ActiveScopeHeavy(), cause == "skin" ? Default : Trigger);
            Game.Frames(2);
            // Native clone names carry no _TriggerScope suffix.
            Assert.Equal(new[] { "RailgunnerScopeHeavyOverlay(Clone)", "RailgunnerCrosshairScope(Clone)" }, hud.transform.Cast<Transform>().Select(t => t.name));
            Assert.Null(hud.GetComponentInChildren<TriggerScopeGraphic>(true));
            Assert.All(new[] { "Vignette", "Reticle", "Dot" }, name => Assert.True(Art(hud, name).enabled));
            Assert.True(Art(hud, "LensMask").GetComponent<Mask>().showMaskGraphic);
        }

        [Fact]
        public void WithoutAnimationTheScopeOpensAtOnceAndFiresWithoutRays()
        {
            using var game = new Game();
            // With animation off, the first frame already shows the settled mesh, and emptying
            // stock changes neither the vertex count nor vertex 0.
            Plugin.ScopeAnimated.Value = false;
            HUD hud = Enter(game, new ActiveScopeHeavy());
            Game.Frames(1);
            var graphic = hud.GetComponentInChildren<TriggerScopeGraphic>();
            Assert.Equal(59, Game.Mesh(graphic).Count);
            Assert.Equal(new Vector3(-24f, -1.5f), Game.Mesh(graphic)[0].position);
            Assert.Equal(255, Game.Mesh(graphic)[0].color.a);
            Primary(hud).stock = 0;
            Game.Frames(1);
            Assert.Equal(59, Game.Mesh(graphic).Count);
            Assert.Equal(new Vector3(-24f, -1.5f), Game.Mesh(graphic)[0].position);
        }

        /// <summary>
        /// Used as a Harmony postfix, so OnEnter throws after its original body has run.
        /// </summary>
        static void Fail() => throw new InvalidOperationException("scope failed");

        [Fact]
        public void TheStateFieldsAreNativeAgainWhenOnEnterThrows()
        {
            using var game = new Game();
            var harmony = new Harmony("scope.tests.fail");
            // Priority.First orders this postfix ahead of other postfixes on OnEnter.
            harmony.Patch(AccessTools.Method(typeof(BaseScopeState), "OnEnter"),
                postfix: new HarmonyMethod(typeof(ScopeTests), nameof(Fail)) { priority = Priority.First });
            try
            {
                var state = new ActiveScopeHeavy();
                GameObject overlay = state.scopeOverlayPrefab, crosshair = state.crosshairOverridePrefab;
                // The exception escapes through SetNextState inside Enter, so OnEnter runs during
                // that call.
                Assert.Throws<InvalidOperationException>(() => Enter(game, state));
                Assert.Same(overlay, state.scopeOverlayPrefab);
                Assert.Same(crosshair, state.crosshairOverridePrefab);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        [Fact]
        public void WeakPointMarkersLockOnAndEaseTowardTheAim()
        {
            using var game = new Game();
            HUD hud = Enter(game, new ActiveScopeHeavy());
            // The first point lies straight ahead on the camera axis and is the aimed one. The
            // second point is off to the side.
            HurtBox aimed = Targets(hud, new Vector3(0f, 0f, 10f), new Vector3(3f, 1f, 10f))[0];
            Game.Frames(1);
            TriggerWeakPointGraphic[] graphics = hud.GetComponentsInChildren<TriggerWeakPointGraphic>();
            Assert.Equal(2, graphics.Length);
            // The third-to-last vertex is tracked as the marker's core. On the first frame it is
            // rotated off-axis (x > 4) and fully transparent.
            UIVertex core = Game.Mesh(graphics[0])[^3];
            Assert.True(core.position.x > 4f, "the marker starts turned by 120 degrees");
            Assert.Equal(0, core.color.a);

            Game.Frames(12);
            Assert.Equal(graphics, hud.GetComponentsInChildren<TriggerWeakPointGraphic>());
            // Exactly one marker, the aimed one, has its Center child active.
            Assert.Single(graphics, g => g.transform.parent.parent.Find("Center").gameObject.activeSelf);
            foreach (TriggerWeakPointGraphic graphic in graphics)
            {
                Transform scaler = graphic.transform.parent, marker = scaler.parent;
                Assert.Equal("Scaler", scaler.name);
                // The native marker images stay disabled under every replacement graphic.
                Assert.All(marker.GetComponentsInChildren<Image>(true), image => Assert.False(image.enabled));
                core = Game.Mesh(graphic)[^3];
                Assert.Equal(0f, core.position.x, 2);
                // After settling, the core sits on x = 0 and lies lower for the locked marker
                // (-8.19) than for the others (-5.63).
                Assert.Equal(marker.Find("Center").gameObject.activeSelf ? -8.19f : -5.63f, core.position.y, 2);
            }

            // Moving the aimed point off-centre to (-3, 1, 10) releases the lock. Within six
            // frames every marker eases back to -5.63.
            aimed.transform.position = new Vector3(-3f, 1f, 10f);
            Game.Frames(6);
            Assert.All(hud.GetComponentsInChildren<TriggerWeakPointGraphic>(), g => Assert.Equal(-5.63f, Game.Mesh(g)[^3].position.y, 2));
        }

        [Theory]
        [InlineData(typeof(ActiveScopeHeavy), 255, 241, 187)]
        [InlineData(typeof(ActiveScopeLight), 244, 161, 107)]
        public void LightMarkersDrawTheirLinesOrange(Type scope, byte r, byte g, byte b)
        {
            using var game = new Game();
            HUD hud = Enter(game, (BaseScopeState)Activator.CreateInstance(scope));
            Targets(hud, new Vector3(3f, 1f, 10f));
            Game.Frames(30);
            // Vertex 12 is read as a line colour, which differs between the heavy and light
            // scopes.
            Color32 line = Game.Mesh(hud.GetComponentInChildren<TriggerWeakPointGraphic>())[12].color;
            Assert.Equal((r, g, b), (line.r, line.g, line.b));
        }

        [Theory]
        [InlineData(Trigger, 196)]
        [InlineData(Default, 66)]
        public void WithTriggerWeakPointsOffTheMarkersTurnGoldAndAnotherSkinKeepsThem(string skin, byte green)
        {
            using var game = new Game();
            // Weak points are turned off only for the Trigger skin. For the default skin they stay
            // on, yet neither case gets replacement markers. The native Ring shows with green 196
            // on Trigger and 66 on the default skin.
            Plugin.WeakPointsEnabled.Value = skin != Trigger;
            HUD hud = Enter(game, new ActiveScopeHeavy(), skin);
            Targets(hud, new Vector3(3f, 1f, 10f));
            Game.Frames(2);
            Assert.Null(hud.GetComponentInChildren<TriggerWeakPointGraphic>(true));
            Image ring = hud.GetComponentsInChildren<Image>().Single(i => i.name == "Ring");
            Assert.True(ring.enabled);
            Assert.Equal(green, ((Color32)ring.color).g);
        }
    }
}
