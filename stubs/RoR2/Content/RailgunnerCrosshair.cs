// Stand-in for Risk of Rain 2's RailgunnerCrosshair prefab: brackets, a dot and labels, built in code (plain; not the game's asset).
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    static class RailgunnerCrosshair
    {
        static readonly Color Native = new Color(1f, 0.42f, 0.30f, 0.85f);

        internal static Object Build()
        {
            var root = Node("RailgunnerCrosshair", null, new Vector2(160f, 160f), Vector2.zero, typeof(HudElement), typeof(CrosshairController));
            Transform ready = Node("Flavor, Ready", root.transform, new Vector2(160f, 160f), Vector2.zero).transform;
            Picture("Dynamic, Left Bracket", ready, new Vector2(8f, 40f), new Vector2(-40f, 0f), Native);
            Picture("Dynamic, Right Bracket", ready, new Vector2(8f, 40f), new Vector2(40f, 0f), Native);
            Picture("Static, Dot", ready, new Vector2(4f, 4f), Vector2.zero, new Color(1f, 1f, 1f, 0.9f));
            Label("Ready Label", ready, "<b>READY</b>", 18f, HorizontalAlignmentOptions.Center, VerticalAlignmentOptions.Middle, new Vector2(0f, -50f));
            Transform unknown = Node("Unknown", root.transform, new Vector2(60f, 60f), new Vector2(0f, 70f)).transform;
            Picture("Marker", unknown, new Vector2(20f, 20f), Vector2.zero, new Color(0.8f, 0.8f, 0.8f, 0.6f));
            Label("Marker Label", unknown, "??", 14f, HorizontalAlignmentOptions.Left, VerticalAlignmentOptions.Top, Vector2.zero);
            Picture("Stock Pip", root.transform, new Vector2(6f, 6f), new Vector2(0f, -30f), new Color(1f, 1f, 1f, 0.5f));
            return root;
        }

        static GameObject Node(string name, Transform parent, Vector2 size, Vector2 position, params System.Type[] components) =>
            StandInContent.UiNode(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, size, components);

        /// <summary>
        /// Each Image gets only a color and no sprite, so it draws as a flat rectangle; the game's
        /// crosshair uses sprite art.
        /// </summary>
        static void Picture(string name, Transform parent, Vector2 size, Vector2 position, Color color) =>
            Node(name, parent, size, position, typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>().color = color;

        static void Label(string name, Transform parent, string text, float size, HorizontalAlignmentOptions h, VerticalAlignmentOptions v, Vector2 position)
        {
            var label = Node(name, parent, new Vector2(120f, 30f), position, typeof(CanvasRenderer), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.horizontalAlignment = h;
            label.verticalAlignment = v;
            label.color = Native;
        }
    }
}
