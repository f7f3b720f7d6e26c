/*
 * Checks how the Trigger skin restyles a player's HUD parts and how it gives them back. Open
 * builds a master with the chosen skin and spawns its body. It then instantiates the scoreboard
 * strip, ally card, skill icon, reload bar and scope charge indicator under that body's HUD, and
 * binds each to the master or its primary skill. Textures are compared through Pixel, which copies
 * them into a temporary render texture and reads that back. The override test changes values the
 * way the game would, then ends the override three ways. It expects the game's last values, not
 * the prefab's, to return.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TriggerRailgunner.Tests
{
    public class CharacterUiTests
    {
        /// <summary>
        /// Expected pixel colours, compared exactly with what Pixel returns, so a difference of one
        /// in any channel fails.
        /// </summary>
        static readonly Color32 Grey = new Color32(128, 128, 128, 255), Blue = new Color32(60, 110, 210, 255),
            GoldOfRed = new Color32(200, 162, 28, 255), GoldOfBlue = new Color32(210, 170, 29, 255);

        // A player's HUD as the game lays it out: the parts instantiated under the HUD following the master's body.
        sealed class Hud
        {
            internal CharacterMaster Master;
            internal GameObject Body;
            internal ScoreboardStrip Strip;
            internal AllyCardController Ally;
            internal SkillIcon Skill;
            internal ActiveReloadBarController Reload;
            internal SniperScopeChargeIndicatorController Scope;
            /// <summary>
            /// Panel, Window and Back look up their child by name on every read. They follow
            /// whichever child carries that name now, and throw a NullReferenceException if none
            /// does.
            /// </summary>
            internal Image Panel => Skill.transform.Find("CooldownPanel").GetComponent<Image>();
            internal Image Window => Reload.transform.Find("WindowIndicator").GetComponent<Image>();
            internal Image Back => Reload.transform.Find("Background").GetComponent<Image>();
        }

        /// <summary>
        /// Blocks on the Addressables handle, so each asset is loaded before the test goes on.
        /// </summary>
        static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
        /// <summary>
        /// Position of the skin named skinTriggerRailgunner in the prefab's skin list; FindIndex
        /// gives -1 if no skin has that name.
        /// </summary>
        static int Trigger => System.Array.FindIndex(Game.Skins(Game.Prefab).skins, s => s.name == "skinTriggerRailgunner");

        /// <summary>
        /// The skin is written to the master's loadout for the prefab's body index before SpawnBody
        /// runs. With spawn false, the master holds only the loadout and has no body.
        /// </summary>
        static CharacterMaster Master(int skin, bool spawn)
        {
            var master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            master.bodyPrefab = Game.Prefab;
            master.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(Game.Prefab), (uint)skin);
            if (spawn) master.SpawnBody(Vector3.zero, Quaternion.identity);
            return master;
        }

        static Hud Open(int skin)
        {
            var hud = new Hud { Master = Master(skin, true) };
            hud.Body = hud.Master.GetBody().gameObject;
            Transform root = Game.Hud(hud.Body).transform;
            // Instantiates an Addressables prefab under the HUD root and returns its component of
            // type T.
            T Part<T>(string key) => Object.Instantiate(Load<GameObject>(key), root).GetComponent<T>();
            hud.Strip = Part<ScoreboardStrip>("RoR2/Base/UI/ScoreboardStrip.prefab");
            hud.Ally = Part<AllyCardController>("RoR2/Base/UI/AllyCard.prefab");
            hud.Skill = Part<SkillIcon>("RoR2/Base/UI/SkillIcon.prefab");
            hud.Reload = Part<ActiveReloadBarController>("RoR2/DLC1/Railgunner/ActiveReloadBar.prefab");
            hud.Scope = Part<SniperScopeChargeIndicatorController>("RoR2/DLC1/Railgunner/ScopeChargeIndicator.prefab");
            GenericSkill primary = hud.Body.GetComponent<SkillLocator>().primary;
            // Gives the primary skill Railgunner's pistol skill definition. The skill icon then
            // shows that skill's native icon, which the gold icon is checked against.
            primary.skillDef = Load<SkillDef>("RoR2/DLC1/Railgunner/RailgunnerBodyFirePistol.asset");
            hud.Skill.targetSkill = primary;
            hud.Strip.SetMaster(hud.Master);
            hud.Ally.sourceMaster = hud.Master;
            hud.Reload.SetTValue(0.4f);
            Game.Frames(2);
            return hud;
        }

        // Reads a texture back from the GPU copy, as a non-readable texture must be read.
        static Color32 Pixel(Texture texture, int x, int y)
        {
            RenderTexture target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Graphics.Blit leaves target as the active render texture, and ReadPixels reads from
            // the active one, so Blit must come first. Scale one and offset zero copy the whole
            // texture.
            Graphics.Blit(texture, target, Vector2.one, Vector2.zero);
            var read = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0, false);
            // Released only after ReadPixels has copied from it.
            RenderTexture.ReleaseTemporary(target);
            // GetPixels32 lists rows from the bottom up, so y counts from the bottom edge. For
            // example, (3, 8) on a 16 x 16 icon is index 8 * 16 + 3 = 131.
            return read.GetPixels32()[y * texture.width + x];
        }

        [Fact]
        public void TriggerPlayerSeesThePortraitAndGoldSkillIconsAndIndicators()
        {
            using var game = new Game();
            Hud hud = Open(Trigger);
            // The strip and the ally card must both hold the same Portrait texture object, not a
            // copy of it.
            Assert.Same(TriggerUI.Portrait, hud.Strip.classIcon.texture);
            Assert.Same(TriggerUI.Portrait, hud.Ally.portraitIconImage.texture);

            // icon is what the skill icon now shows; native is the skill's own sprite. Native
            // still reads Grey at (3, 8), so the gold is on a separate texture and the game's icon
            // is left as it was.
            Sprite icon = hud.Skill.iconImage.sprite, native = hud.Skill.targetSkill.icon;
            Assert.Equal("texRailgunnerPrimaryIcon_TriggerGold", icon.name);
            Assert.Equal((16, 16), (icon.texture.width, icon.texture.height));
            Assert.Equal(new[] { GoldOfRed, GoldOfBlue }, new[] { Pixel(icon.texture, 3, 8), Pixel(icon.texture, 12, 8) });
            Assert.Equal(Grey, Pixel(native.texture, 3, 8));
            Assert.Equal(new Color32(204, 165, 29, 128), (Color32)hud.Panel.color);

            // Both ring images share one sprite and one material. The material is renamed with
            // _TriggerGold and tinted through _Color.
            Image[] rings = hud.Scope.images;
            Assert.Same(rings[0].sprite, rings[1].sprite);
            Assert.Same(rings[0].material, rings[1].material);
            Assert.Equal("matSniperChargeRing_TriggerGold", rings[0].material.name);
            Assert.Equal(new Color32(230, 186, 32, 255), (Color32)rings[0].material.GetColor("_Color"));
            Texture ring = rings[0].sprite.texture;
            // Along row 8 the samples at x = 3 and x = 20 keep Grey and Blue, while the one at x =
            // 11 reads GoldOfRed, so only part of the ring changes colour.
            Assert.Equal(new[] { Grey, GoldOfRed, Blue }, new[] { Pixel(ring, 3, 8), Pixel(ring, 11, 8), Pixel(ring, 20, 8) });

            // The reload window's material carries a new ramp in _RemapTex, checked over its first
            // four pixels on row 0. The background keeps the game's material.
            Texture ramp = hud.Window.material.GetTexture("_RemapTex");
            Assert.Equal("texRampReloadWindow_TriggerGold", ramp.name);
            Assert.Equal(new[] { Grey, GoldOfRed, new Color32(230, 186, 32, 255), Blue }, Enumerable.Range(0, 4).Select(x => Pixel(ramp, x, 0)));
            Assert.Equal("matReloadBarBackground", hud.Back.material.name);
        }

        [Fact]
        public void AnotherSkinLeavesEveryPartAsTheGameMadeIt()
        {
            using var game = new Game();
            Hud hud = Open(0);
            // With skin 0, the strip, ally card and skill icon hold the body's and skill's own
            // objects, checked with Assert.Same.
            Assert.Same(hud.Body.GetComponent<CharacterBody>().portraitIcon, hud.Strip.classIcon.texture);
            Assert.Same(hud.Body.GetComponent<CharacterBody>().portraitIcon, hud.Ally.portraitIconImage.texture);
            Assert.Same(hud.Skill.targetSkill.icon, hud.Skill.iconImage.sprite);
            Assert.Equal("matSniperChargeRing", hud.Scope.images[0].material.name);
            Assert.Equal("texSniperChargeRing", hud.Scope.images[0].sprite.name);
            Assert.Equal(new Color(0.8f, 0.2f, 0.2f, 0.5f), hud.Panel.color);
            // No TriggerUiTheme exists anywhere under the HUD root, inactive children included.
            Assert.Empty(hud.Strip.transform.parent.GetComponentsInChildren<TriggerUiTheme>(true));
        }

        [Theory]
        [InlineData("skin switched")]
        [InlineData("TriggerUI off")]
        [InlineData("part removed")]
        public void EndingTheOverrideGivesBackWhatTheGameLastSet(string ending)
        {
            using var game = new Game();
            Hud hud = Open(Trigger);
            Image ring = hud.Scope.images[0];
            // The game recolours the panel and swaps the ring's material (the plugin golds both again), then drops the window's.
            Sprite nativeRing = Load<GameObject>("RoR2/DLC1/Railgunner/ScopeChargeIndicator.prefab").GetComponentInChildren<Image>().sprite;
            // A material the test puts on the ring as the game would. After one frame the ring
            // shows a gold copy named matSwapped_TriggerGold, and the ending must bring back this
            // same instance.
            var swapped = new Material(Shader.Find("UI/Default")) { name = "matSwapped" };
            swapped.SetColor("_Color", new Color(0.7f, 0.1f, 0.1f, 1f));
            // Set before the frame, so this colour is the last one the game gave the panel.
            hud.Panel.color = new Color(0.6f, 0.1f, 0.1f, 1f);
            ring.material = swapped;
            Game.Frames(1);
            Assert.Equal("matSwapped_TriggerGold", ring.material.name);
            // Cleared after the gold has been applied, so the last material the game gave the
            // window is null.
            hud.Window.material = null;

            // Three ways to end the override: switch the body to skin 0, turn the TriggerUI option
            // off, or destroy every TriggerUiTheme and TriggerUiPortrait under the HUD root.
            if (ending == "skin switched") Game.Skins(hud.Body).ApplySkin(0);
            else if (ending == "TriggerUI off") Plugin.UiEnabled.Value = false;
            else foreach (MonoBehaviour part in hud.Strip.transform.parent.GetComponentsInChildren<MonoBehaviour>())
                if (part is TriggerUiTheme || part is TriggerUiPortrait) Object.Destroy(part);
            // Object.Destroy removes a component only at the end of the frame, so this frame is
            // needed before the asserts.
            Game.Frames(1);

            // The game's latest values return: the recoloured panel, the very swapped material,
            // and the ring's native sprite, loaded fresh from the prefab for comparison.
            Assert.Equal(new Color(0.6f, 0.1f, 0.1f, 1f), hud.Panel.color);
            Assert.Same(swapped, ring.material);
            Assert.Same(nativeRing, ring.sprite);
            // The second ring image, which the game never changed, gets the prefab's own material
            // back.
            Assert.Equal("matSniperChargeRing", hud.Scope.images[1].material.name);
            // An Image with a null material reports Unity's default UI material. This name
            // therefore shows the window was left with the null the game set.
            Assert.Equal("Default UI Material", hud.Window.material.name);
            Assert.Same(hud.Skill.targetSkill.icon, hud.Skill.iconImage.sprite);
            Assert.Same(hud.Body.GetComponent<CharacterBody>().portraitIcon, hud.Strip.classIcon.texture);
        }

        // recorded: the skin of the body the master spawned, since destroyed (null: none spawned); loadout: its loadout now.
        [Theory]
        [InlineData("trigger", "default", true)]
        [InlineData("default", "trigger", false)]
        [InlineData(null, "trigger", true)]
        [InlineData(null, "default", false)]
        public void MasterWithoutBodyIsJudgedByItsRecordedChoiceElseItsLoadout(string recorded, string loadout, bool portrait)
        {
            using var game = new Game();
            // Maps the case names to skin indices: trigger to the Trigger skin, default to 0.
            int Index(string skin) => skin == "trigger" ? Trigger : 0;
            // With a recorded skin, a body is spawned in it. With none, nothing spawns and the
            // master starts with the loadout's skin. For example, in (trigger, default) a Trigger
            // body is spawned and destroyed, the loadout is then set to 0, and the portrait is
            // still expected.
            CharacterMaster master = Master(Index(recorded ?? loadout), recorded != null);
            // Destroy takes effect at the end of the frame below, after which GetBody returns
            // null, as the assert checks.
            if (recorded != null) Object.Destroy(master.GetBody().gameObject);
            master.loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(Game.Prefab), (uint)Index(loadout));
            Game.Frames(1);
            // Made with no parent, outside any HUD, and pointed at the bodiless master.
            var strip = Object.Instantiate(Load<GameObject>("RoR2/Base/UI/ScoreboardStrip.prefab")).GetComponent<ScoreboardStrip>();
            strip.SetMaster(master);
            Game.Frames(1);
            Assert.Null(master.GetBody());
            // Expects Trigger's Portrait when the recorded skin, or the loadout when none was
            // recorded, is Trigger; otherwise the prefab's own portraitIcon.
            Assert.Same(portrait ? TriggerUI.Portrait : Game.Prefab.GetComponent<CharacterBody>().portraitIcon, strip.classIcon.texture);
        }
    }
}
