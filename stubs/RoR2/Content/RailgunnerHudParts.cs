// Stand-in for Risk of Rain 2's character HUD parts and Railgunner's skill icon art (plain, built in code; not the game's assets).
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    static class RailgunnerHudParts
    {
        const string Skill = "RoR2/DLC1/Railgunner/RailgunnerBodyFirePistol.asset";
        static readonly Color32 Grey = new Color32(128, 128, 128, 255), Red = new Color32(200, 48, 40, 255), Blue = new Color32(60, 110, 210, 255);

        // The primary's SkillDef; its icon is cut from a 32x16 atlas whose columns run grey, red, blue, grey (8 pixels each).
        internal static Object PrimarySkill()
        {
            var atlas = new Texture2D(32, 16, TextureFormat.RGBA32, false) { name = "texRailgunnerSkillIcons" };
            var pixels = new Color32[32 * 16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (i % 32 / 8) switch { 1 => Red, 2 => Blue, _ => Grey };
            atlas.SetPixels32(pixels);
            atlas.Apply(false, true);
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = "RailgunnerBodyFirePistol";
            skill.icon = Cut(atlas, "texRailgunnerPrimaryIcon", new Rect(8f, 0f, 16f, 16f));
            return skill;
        }

        internal static Object ScoreboardStrip()
        {
            GameObject root = Node("ScoreboardStrip", null);
            root.AddComponent<ScoreboardStrip>().classIcon = Node("ClassIcon", root).AddComponent<RawImage>();
            return root;
        }

        internal static Object AllyCard()
        {
            GameObject root = Node("AllyCard", null);
            root.AddComponent<AllyCardController>().portraitIconImage = Node("Portrait", root).AddComponent<RawImage>();
            return root;
        }

        internal static Object SkillIcon()
        {
            GameObject root = Node("SkillIcon", null);
            root.AddComponent<SkillIcon>().iconImage = Node("IconImage", root).AddComponent<Image>();
            Node("CooldownPanel", root).AddComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f, 0.5f);
            return root;
        }

        // The active reload bar: a grey backdrop, a red time cursor and the window drawn through a cloud remap ramp.
        internal static Object ReloadBar()
        {
            GameObject root = Node("ActiveReloadBar", null);
            var bar = root.AddComponent<ActiveReloadBarController>();
            Image back = Node("Background", root).AddComponent<Image>();
            back.material = new Material(Shader.Find("UI/Default")) { name = "matReloadBarBackground" };
            back.material.SetColor("_Color", new Color(0.3f, 0.3f, 0.32f, 1f));
            Image time = Node("TimeIndicator", root).AddComponent<Image>();
            time.color = new Color(0.9f, 0.3f, 0.2f, 1f);
            bar.timeIndicatorTransform = time.rectTransform;
            Image window = Node("WindowIndicator", root).AddComponent<Image>();
            bar.windowIndicatorTransform = window.rectTransform;
            var ramp = new Texture2D(4, 1, TextureFormat.RGBA32, false) { name = "texRampReloadWindow", wrapMode = TextureWrapMode.Clamp };
            ramp.SetPixels32(new[] { Grey, Red, new Color32(230, 120, 60, 255), Blue });
            ramp.Apply(false, true);
            window.material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matReloadBarWindow" };
            window.material.SetTexture("_RemapTex", ramp);
            return root;
        }

        // The scope's charge indicator: two ring images sharing one sprite (grey, red, blue columns) and one reddish material.
        internal static Object ScopeCharge()
        {
            GameObject root = Node("ScopeChargeIndicator", null);
            var ring = Cut(((SkillDef)StandInContent.Load(Skill)).icon.texture, "texSniperChargeRing", new Rect(0f, 0f, 24f, 16f));
            var material = new Material(Shader.Find("UI/Default")) { name = "matSniperChargeRing" };
            material.SetColor("_Color", new Color(0.9f, 0.25f, 0.2f, 1f));
            var images = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                images[i] = Node("Ring" + i, root).AddComponent<Image>();
                images[i].sprite = ring;
                images[i].material = material;
            }
            root.AddComponent<SniperScopeChargeIndicatorController>().images = images;
            return root;
        }

        static Sprite Cut(Texture2D atlas, string name, Rect rect)
        {
            Sprite sprite = Sprite.Create(atlas, rect, new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }

        static GameObject Node(string name, GameObject parent)
        {
            var node = new GameObject(name, typeof(RectTransform));
            if (parent) node.transform.SetParent(parent.transform, false);
            return node;
        }
    }
}
