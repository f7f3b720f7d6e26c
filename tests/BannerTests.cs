/*
 * Drives the kill banner through the Game harness. Each test spawns a body registered as the local
 * user, deals damage of a chosen colour to a fresh enemy, steps frames, then inspects the banner's
 * view through Harmony's Traverse. Visibility is read from the view's Canvas. What is drawn is
 * read from vertex colours in the shapes and text meshes, four vertices to a quad. Timing is
 * measured against Time.unscaledTime, moved by frames of 0.02 s: the wipe, the fade, the kill
 * count and the death window. Dispose clears the local users after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TriggerRailgunner.Tests
{
    // Job 17: the TARGET ELIMINATED banner on the local Trigger player's Sniper-coloured (weak point) kills.
    public class BannerTests : IDisposable
    {
        /// <summary>
        /// Vertex colours that tell the banner's three text parts apart in Quads; a vertex counts
        /// only when all four channels, alpha included, match exactly.
        /// </summary>
        static readonly Color32 Title = new Color32(255, 241, 187, 255), Subtitle = new Color32(244, 161, 107, 242), Multiplier = new Color32(140, 217, 255, 255);

        /// <summary>
        /// xUnit disposes each test's instance when that test ends, so the local user added by
        /// Local never carries over into the next test.
        /// </summary>
        public void Dispose() => LocalUserManager.ClearUsers();

        // The local player's body, as the game's local user holds it.
        static GameObject Local(Game game, string skin = "skinTriggerRailgunner")
        {
            // Registers the spawned body as a new local user's cached body, so kills made by this
            // body are the local player's. Pass another skin name to get a local player who is not
            // Trigger.
            GameObject body = game.Spawn(skin);
            LocalUserManager.AddUser(new LocalUser { cachedBody = body.GetComponent<CharacterBody>() });
            return body;
        }

        /// <summary>
        /// A new enemy on every call; tests that count kills make one per kill.
        /// </summary>
        static HealthComponent Enemy() => new GameObject("Lemurian").AddComponent<HealthComponent>();

        /// <summary>
        /// Damage defaults to the Sniper colour that the banner reacts to. Tests pass another
        /// colour, or a null attacker, to show what does not count.
        /// </summary>
        static void Hit(HealthComponent victim, GameObject attacker, float damage, DamageColorIndex colour = DamageColorIndex.Sniper) =>
            victim.TakeDamage(new DamageInfo { attacker = attacker, damage = damage, damageColorIndex = colour });

        /// <summary>
        /// The view sits in a static field named view and is read with Traverse. Shown tests it for
        /// Unity-null before reading its Canvas, so a missing or destroyed view reads as hidden.
        /// </summary>
        static TriggerKillBannerView View() => Traverse.Create(typeof(TriggerKillBanner)).Field("view").GetValue<TriggerKillBannerView>();
        static bool Shown() { TriggerKillBannerView view = View(); return view && view.GetComponent<Canvas>().enabled; }
        static List<UIVertex> Shapes() => Game.Mesh(View().GetComponentInChildren<TriggerBannerShapes>());
        static List<UIVertex> Text() => Game.Mesh(View().GetComponentInChildren<TriggerBannerText>());
        /// <summary>
        /// Every glyph or shape is a quad of four vertices, so the count of matching vertices
        /// divided by four gives quads: 64 title-coloured vertices are 16 glyphs.
        /// </summary>
        static int Quads(List<UIVertex> mesh, Color32 colour) => mesh.Count(v => v.color.Equals(colour)) / 4;

        /// <summary>
        /// Steps round(seconds / 0.02) frames of 0.02 each: 0.3 s is 15 frames and 0.06 s is 3, so
        /// the checkpoints below add up exactly.
        /// </summary>
        static void Seconds(float seconds) => Game.Frames((int)Math.Round(seconds / 0.02f), 0.02f);

        [Fact]
        public void AWeakPointKillShowsTheBannerWipingInThenFadingOut()
        {
            using var game = new Game();
            GameObject body = Local(game);
            Hit(Enemy(), body, 150f);
            // Taken right after the hit, before any frame runs, so the wipe below is timed from
            // the kill.
            float kill = Time.unscaledTime;
            Assert.True(Shown());
            Assert.All(View().GetComponentsInChildren<Graphic>(), g => Assert.Equal(new Vector3(0.35f, 0.35f, 1f), g.transform.localScale));
            for (int frame = 0; frame < 10; frame++) // the top sweep line's end follows the wipe's ease over 160 ms
            {
                Game.Frames(1, 0.02f);
                // x is the elapsed share of 160 ms and wipe its cubic ease-out. After 4 frames
                // (0.08 s), x is 0.5, wipe is 0.875, and the line's right end should be at -297.58
                // + 525 = 227.42. Vertices above y = 35 belong to the top line.
                float x = Mathf.Clamp01((Time.unscaledTime - kill) / 0.16f), wipe = 1f - (1f - x) * (1f - x) * (1f - x);
                Assert.Equal(-297.58f + 600f * wipe, Shapes().Where(v => v.position.y > 35f).Max(v => v.position.x), 2);
            }
            // The ten frames above plus 0.3 s put this check at 0.5 s, after the wipe has ended.
            Seconds(0.3f);
            List<UIVertex> text = Text();
            Assert.Equal(16, Quads(text, Title));     // "TARGET ELIMINATED", glyph by glyph
            Assert.Equal(19, Quads(text, Subtitle));  // "WEAK POINT // CRITICAL"
            Assert.Equal(35 * 4, text.Count);         // and no multiplier
            Assert.Equal(-298f, Shapes().Min(v => v.position.x), 2);

            Seconds(0.9f); // 1.4 s: fading and sliding out
            // An alpha of 162 to 164 out of 255, and a left edge 14.4 to the right of its rest
            // position, show the fade and the slide under way.
            Assert.InRange(Text().Max(v => v.color.a), 162, 164);
            Assert.Equal(-298f + 14.4f, Shapes().Min(v => v.position.x), 1);
            // Still up at 1.46 s and gone by 1.54 s, which brackets the moment the banner hides.
            Seconds(0.06f);
            Assert.True(Shown());
            Seconds(0.08f);
            Assert.False(Shown());
        }

        [Fact]
        public void FurtherKillsWithinThreeSecondsAreCountedOnceEach()
        {
            using var game = new Game();
            GameObject body = Local(game);
            Hit(Enemy(), body, 150f);
            Seconds(0.5f);
            Assert.Equal(0, Quads(Text(), Multiplier)); // the killing blow's damage and death are one kill
            // Each kill hits a new enemy 0.5 s after the previous one, so the count climbs.
            Hit(Enemy(), body, 150f);
            Seconds(0.5f);
            Assert.Equal(2, Quads(Text(), Multiplier)); // "X2"
            Hit(Enemy(), body, 150f);
            Seconds(0.5f);
            // marks are the multiplier-coloured vertices in mesh order. Quad 0 is the X, and
            // marks[4], the first vertex of quad 1, is the digit, whose left UV must be glyph 3's.
            List<UIVertex> marks = Text().Where(v => v.color.Equals(Multiplier)).ToList();
            Assert.True(Plugin.FontAsset.TryGet('3', out TriggerFont.Glyph three));
            Assert.Equal(three.Uv.xMin, marks[4].uv0.x); // "X3"
            // 3.1 s after the third kill the banner is gone, and the next kill starts the count
            // again with no multiplier.
            Seconds(3.1f);
            Assert.False(Shown());
            Hit(Enemy(), body, 150f);
            Seconds(0.5f);
            Assert.Equal(0, Quads(Text(), Multiplier));
        }

        [Theory]
        [InlineData(1.0f, true)]
        [InlineData(1.4f, false)]
        public void SniperDamageCountsIfTheVictimDiesWithinTheWindow(float diesAfter, bool shown)
        {
            using var game = new Game();
            GameObject body = Local(game);
            HealthComponent victim = Enemy();
            // The 60-damage Sniper hit leaves the victim alive, as the next assert shows. Only the
            // later bleed, with no attacker, kills it. The banner shows only if that death falls
            // inside the window after the Sniper hit: at 1.0 s it does, at 1.4 s it does not.
            Hit(victim, body, 60f);
            Seconds(diesAfter);
            Assert.False(Shown());
            Hit(victim, null, 60f, DamageColorIndex.Bleed); // the bleed finishes it
            Game.Frames(2);
            Assert.Equal(shown, Shown());
        }

        [Theory]
        [InlineData("another colour")]
        [InlineData("another player")]
        [InlineData("another skin")]
        [InlineData("TargetEliminated off")]
        public void OtherKillsShowNothing(string kind)
        {
            using var game = new Game();
            // Each case changes one thing from a counted kill: the local body's skin, the attacker
            // (a second body that is not the local user), the colour (WeakPoint instead of
            // Sniper), or the KillBanner option.
            GameObject local = Local(game, kind == "another skin" ? "skinRailGunnerDefault" : "skinTriggerRailgunner");
            GameObject attacker = kind == "another player" ? game.Spawn() : local;
            if (kind == "TargetEliminated off") Plugin.KillBanner.Value = false;
            Hit(Enemy(), attacker, 150f, kind == "another colour" ? DamageColorIndex.WeakPoint : DamageColorIndex.Sniper);
            Assert.False(Shown());
            // Checked again after 0.3 s, so a banner that would only appear on a later frame still
            // fails.
            Seconds(0.3f);
            Assert.False(Shown());
        }

        [Fact]
        public void WithoutTheFontTheShapesStillShow()
        {
            // The callback gets the assets folder path and deletes font.trgfont from it before the
            // Game is built. The shapes must still show while the text mesh stays empty.
            using var game = new Game(Game.AssetsCopy(assets => File.Delete(Path.Combine(assets, "font.trgfont"))));
            Hit(Enemy(), Local(game), 150f);
            Seconds(0.3f);
            Assert.True(Shown());
            Assert.NotEmpty(Shapes());
            Assert.Empty(Text());
        }
    }
}
