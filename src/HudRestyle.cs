using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner
{
    /// <summary>
    /// Recolors the crosshair's images while the crosshair option is on and the body is a Trigger:
    /// the Line color for "Dynamic" images, Gold for "Static" ones, Warm for anything under an
    /// "Unknown" object and Orange for the rest. Each image keeps its own alpha. Texts get a
    /// TriggerTextGraphic overlay that is active under the same condition. The original colors
    /// come back once the condition ends or the component is destroyed.
    /// </summary>
    public sealed class TriggerCrosshairStyle : MonoBehaviour
    {
        static readonly Color Line = new Color(1f, 0.94509804f, 0.73333335f);
        static readonly Color Gold = new Color(1f, 0.9019608f, 0.63529414f);
        static readonly Color Orange = new Color(0.95686275f, 0.6313726f, 0.41960785f);
        static readonly Color Warm = new Color(1f, 0.38f, 0.26f);
        static readonly Color WarmText = new Color(1f, 0.50f, 0.38f);

        /// <summary>
        /// images, originals and targets are parallel lists that share an index.
        /// </summary>
        readonly List<Image> images = new List<Image>();
        readonly List<Color> originals = new List<Color>();
        readonly List<Color> targets = new List<Color>();
        readonly List<TriggerTextGraphic> texts = new List<TriggerTextGraphic>();
        Component owner;
        bool applied;

        internal void Configure(Component crosshair)
        {
            // Repeat calls are ignored while the owner is alive, so the lists are filled once.
            if (owner) return;
            owner = crosshair;
            foreach (var image in GetComponentsInChildren<Image>(true))
            {
                images.Add(image);
                originals.Add(image.color);
                targets.Add(Target(image));
            }
            TriggerTextGraphic.Attach(transform, label =>
                Unknown(label.transform) ? WarmText : Line);
            // This also picks up overlays that already existed, since Attach skips texts that have
            // one.
            texts.AddRange(GetComponentsInChildren<TriggerTextGraphic>(true));
        }

        static bool Unknown(Transform t)
        {
            // The walk goes through every ancestor up to the scene root, not just the crosshair.
            for (; t; t = t.parent)
                if (t.name.Contains("Unknown")) return true;
            return false;
        }

        static Color Target(Image image)
        {
            string name = image.name;
            // Checked before the name tests, so an "Unknown" ancestor overrides "Dynamic" and
            // "Static".
            if (Unknown(image.transform)) return Warm;
            if (name.Contains("Dynamic")) return Line;
            if (name.Contains("Static")) return Gold;
            return Orange;
        }

        void LateUpdate()
        {
            bool on = Plugin.CrosshairEnabled.Value &&
                      TriggerFx.IsTrigger(BodyObject());
            for (int i = 0; i < images.Count; i++)
            {
                var image = images[i];
                if (!image) continue;
                var color = image.color;
                var target = on ? targets[i] : originals[i];
                // When off and not applied, colors are left to whatever else sets them. The first
                // off frame after being on writes the originals back once, and after that the
                // images are not touched.
                if (on || applied)
                    image.color = new Color(target.r, target.g, target.b, color.a);
            }
            foreach (var text in texts)
                if (text) text.Active = on;
            applied = on;
        }

        GameObject BodyObject()
        {
            var body = owner ? TriggerUI.Body(owner) : null;
            return body ? body.gameObject : null;
        }

        void OnDestroy()
        {
            if (!applied) return;
            for (int i = 0; i < images.Count; i++)
                if (images[i])
                {
                    var color = originals[i];
                    color.a = images[i].color.a;
                    images[i].color = color;
                }
        }
    }

    /// <summary>
    /// The ZZZ Font: an atlas texture and a glyph table with per-character UV rectangles,
    /// offsets, sizes and advances, plus the font's em size, ascent and descent.
    /// </summary>
    internal sealed class TriggerFont
    {
        internal readonly Texture2D Atlas;
        internal readonly float EmSize, Ascent, Descent;
        readonly Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();

        internal struct Glyph { internal Rect Uv; internal Vector2 Offset, Size; internal float Advance; internal bool Visible; }

        TriggerFont(Texture2D atlas, float em, float ascent, float descent)
        {
            Atlas = atlas; EmSize = em; Ascent = ascent; Descent = descent;
        }

        internal bool TryGet(char c, out Glyph g) => glyphs.TryGetValue(c, out g);

        /// <summary>
        /// Loads font_atlas.png and the TRGFONT1 glyph table font.trgfont from the assets folder.
        /// Throws InvalidDataException when the table's format, header or length is wrong.
        /// </summary>
        internal static TriggerFont Load(string assets)
        {
            var atlas = AssetData.LoadTexture(Path.Combine(assets, "font_atlas.png"));
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.filterMode = FilterMode.Trilinear;
            using var br = new BinaryReader(File.OpenRead(Path.Combine(assets, "font.trgfont")));
            if (Encoding.ASCII.GetString(br.ReadBytes(8)) != "TRGFONT1")
                throw new InvalidDataException("Wrong font format");
            int aw = br.ReadInt32(), ah = br.ReadInt32(), em = br.ReadInt32();
            float ascent = br.ReadSingle(), descent = br.ReadSingle();
            int count = br.ReadInt32();
            if (aw <= 0 || ah <= 0 || em <= 0 || count <= 0 || count > 4096)
                throw new InvalidDataException("Invalid font header");
            var font = new TriggerFont(atlas, em, ascent, descent);
            for (int k = 0; k < count; k++)
            {
                int code = br.ReadInt32();
                int x = br.ReadInt32(), y = br.ReadInt32(), w = br.ReadInt32(), h = br.ReadInt32();
                float ox = br.ReadSingle(), oy = br.ReadSingle(), sw = br.ReadSingle(), sh = br.ReadSingle();
                float adv = br.ReadSingle();
                // The code is cast to char, so only its low 16 bits are used, and a repeated
                // character replaces the earlier entry.
                font.glyphs[(char)code] = new Glyph
                {
                    Uv = new Rect((float)x / aw, 1f - (float)(y + h) / ah, (float)w / aw, (float)h / ah),
                    Offset = new Vector2(ox, oy),
                    Size = new Vector2(sw, sh),
                    Advance = adv,
                    Visible = w > 0 && h > 0
                };
            }
            // The header is 32 bytes and each glyph 40, so the file must be exactly 32 + 40 ×
            // count bytes; 95 glyphs make 3832. A short file already fails inside BinaryReader.
            if (br.BaseStream.Position != br.BaseStream.Length)
                throw new InvalidDataException("Unexpected font data");
            return font;
        }
    }

    /// <summary>
    /// A UI graphic that repaints the source TMP_Text's current string from the ZZZ font's atlas.
    /// While it draws, the source text is disabled; it is enabled again when the overlay stops
    /// drawing or is disabled. The overlay neither masks nor receives raycasts.
    /// </summary>
    public sealed class TriggerTextGraphic : MaskableGraphic
    {
        internal TMP_Text Source;
        internal Color Tint = Color.white;
        internal bool Active = true;
        private bool tinted, hidSource;
        private string lastText;
        private readonly System.Text.StringBuilder clean = new System.Text.StringBuilder();

        public override Texture mainTexture =>
            Plugin.FontAsset != null ? Plugin.FontAsset.Atlas : s_WhiteTexture;

        protected override void OnEnable()
        {
            raycastTarget = false;
            maskable = false;
            base.OnEnable();
            if (!Source) Source = transform.parent ? transform.parent.GetComponent<TMP_Text>() : null;
            // Overlays made by Attach arrive already tinted, so only other overlays get the
            // palette.
            if (!tinted) { Tint = Palette(transform); tinted = true; }
        }

        internal static Color Palette(Transform t)
        {
            for (; t; t = t.parent)
            {
                // At each level "Offline" is checked before "Unknown", and the nearest matching
                // ancestor wins.
                if (t.name.Contains("Offline")) return new Color(0.95686275f, 0.6313726f, 0.41960785f);
                if (t.name.Contains("Unknown")) return new Color(1f, 0.5f, 0.38f);
            }
            return new Color(1f, 0.94509804f, 0.73333335f);
        }

        protected override void OnDisable()
        {
            ShowSource();
            base.OnDisable();
        }

        private void ShowSource()
        {
            if (hidSource && Source) Source.enabled = true;
            hidSource = false;
        }

        /// <summary>
        /// The source string, lowercased and with rich-text tags stripped, or false if this overlay
        /// should not draw: it is inactive, the option is off, the font is not loaded, there is no
        /// source, or the string has a character outside the atlas.
        /// </summary>
        private bool Usable(out string text)
        {
            text = null;
            if (!Active || !Plugin.ZzzFont.Value || Plugin.FontAsset == null || !Source) return false;
            string raw = Source.text ?? "";
            clean.Length = 0;
            bool inTag = false;
            foreach (char ch0 in raw)
            {
                if (ch0 == '<') { inTag = true; continue; }
                if (inTag) { if (ch0 == '>') inTag = false; continue; }
                char ch = char.ToLowerInvariant(ch0);
                // One character missing from the atlas rejects the whole string, and the TMP text
                // shows instead. An unclosed '<' drops everything after it.
                if (!Plugin.FontAsset.TryGet(ch, out _)) return false;
                clean.Append(ch);
            }
            text = clean.ToString();
            return true;
        }

        private void LateUpdate()
        {
            if (Usable(out string text))
            {
                // hidSource is set only when this overlay disabled the text, so ShowSource never
                // re-enables a text switched off elsewhere.
                if (Source.enabled) { Source.enabled = false; hidSource = true; }
                if (text != lastText) { lastText = text; SetVerticesDirty(); }
                SetVerticesDirty();
            }
            else
            {
                ShowSource();
                // Dropping the string and dirtying the mesh empties the overlay after it stops
                // drawing.
                if (lastText != null) { lastText = null; SetVerticesDirty(); }
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var font = Plugin.FontAsset;
            if (font == null || string.IsNullOrEmpty(lastText) || !Source) return;

            var rect = rectTransform.rect;
            // A font size of 24 against an em of 48 gives a scale of 0.5.
            float scale = Source.fontSize / font.EmSize;
            float width = 0f;
            foreach (char ch in lastText) if (font.TryGet(ch, out var gw)) width += gw.Advance * scale;
            float height = (font.Ascent + font.Descent) * scale;
            float startX = Source.horizontalAlignment switch
            {
                HorizontalAlignmentOptions.Right => rect.xMax - width,
                HorizontalAlignmentOptions.Center or HorizontalAlignmentOptions.Geometry => rect.center.x - width * 0.5f,
                _ => rect.xMin,
            };
            // Glyph offsets are measured down from this y. For a rect from -20 to 20 and a line
            // height of 30, Middle puts it at 15.
            float baseline = Source.verticalAlignment switch
            {
                VerticalAlignmentOptions.Bottom => rect.yMin + height,
                VerticalAlignmentOptions.Top => rect.yMax,
                _ => rect.center.y + height * 0.5f,
            };
            var color = Tint * this.color;
            // Source.alpha is included so TMP fades still apply while the source is disabled.
            color.a = Tint.a * this.color.a * Source.alpha;
            float x = startX;
            foreach (char ch in lastText)
            {
                if (!font.TryGet(ch, out var g)) continue;
                if (g.Visible)
                {
                    float x0 = x + g.Offset.x * scale, x1 = x + (g.Offset.x + g.Size.x) * scale;
                    float y1 = baseline - g.Offset.y * scale, y0 = baseline - (g.Offset.y + g.Size.y) * scale;
                    int i = vh.currentVertCount;
                    // The corners run bottom-left, top-left, top-right, bottom-right, and the two
                    // triangles share the bottom-left corner.
                    vh.AddVert(new Vector3(x0, y0), color, new Vector2(g.Uv.xMin, g.Uv.yMin));
                    vh.AddVert(new Vector3(x0, y1), color, new Vector2(g.Uv.xMin, g.Uv.yMax));
                    vh.AddVert(new Vector3(x1, y1), color, new Vector2(g.Uv.xMax, g.Uv.yMax));
                    vh.AddVert(new Vector3(x1, y0), color, new Vector2(g.Uv.xMax, g.Uv.yMin));
                    vh.AddTriangle(i, i + 1, i + 2);
                    vh.AddTriangle(i, i + 2, i + 3);
                }
                x += g.Advance * scale;
            }
        }

        /// <summary>Adds one overlay graphic under each TMP text beneath root, stretched over it
        /// and tinted by the given function. A text that already has an overlay is skipped.</summary>
        internal static void Attach(Transform root, System.Func<TMP_Text, Color> tint)
        {
            foreach (var source in root.GetComponentsInChildren<TMP_Text>(true))
            {
                // The search includes inactive children, so calling Attach again adds no second
                // overlay.
                if (source.GetComponentInChildren<TriggerTextGraphic>(true)) continue;
                var child = new GameObject("TriggerText", typeof(RectTransform), typeof(CanvasRenderer))
                    { layer = source.gameObject.layer };
                var rt = (RectTransform)child.transform;
                rt.SetParent(source.transform, false);
                // Stretched anchors with zero offsets make the overlay cover exactly the source's
                // rect.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                var g = child.AddComponent<TriggerTextGraphic>();
                g.Source = source;
                g.Tint = tint(source);
                // AddComponent has already run OnEnable if the child is active, applying Palette.
                // Setting this flag stops a later enable from replacing the tint passed in.
                g.tinted = true;
                // White leaves Tint alone to set the hue.
                g.color = Color.white;
            }
        }
    }
}
