// Stand-in for Risk of Rain 2's HUD prefab: a screen-space Canvas with the HUD component (plain; not the game's asset).
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    static class HudContent
    {
        internal static Object Build()
        {
            var root = new GameObject("HUDSimple", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(HUD));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            return root;
        }
    }
}
