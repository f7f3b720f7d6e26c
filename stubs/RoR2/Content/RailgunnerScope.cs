// Stand-in for Risk of Rain 2's Railgunner scope assets: overlays, weak point markers, scoped crosshair and their state configurations (plain; not the game's assets).
using EntityStates;
using EntityStates.Railgunner.Scope;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    internal static class RailgunnerScope
    {
        internal const string HeavyOverlay = "RoR2/DLC1/Railgunner/RailgunnerScopeHeavyOverlay.prefab";
        internal const string LightOverlay = "RoR2/DLC1/Railgunner/RailgunnerScopeLightOverlay.prefab";
        internal const string Crosshair = "RoR2/DLC1/Railgunner/RailgunnerCrosshairScope.prefab";
        static readonly Color Red = new Color(0.95f, 0.26f, 0.2f), Pale = new Color(0.85f, 0.88f, 0.9f, 0.8f);

        // The entity state configurations of the two scope states.
        internal static void ConfigureHeavy(EntityState state) => Configure((BaseScopeState)state, HeavyOverlay);
        internal static void ConfigureLight(EntityState state) => Configure((BaseScopeState)state, LightOverlay);

        static void Configure(BaseScopeState scope, string overlay)
        {
            scope.scopeOverlayPrefab = (GameObject)StandInContent.Load(overlay);
            scope.crosshairOverridePrefab = (GameObject)StandInContent.Load(Crosshair);
        }

        internal static Object BuildHeavy() => Overlay("RailgunnerScopeHeavyOverlay", Marker("RailgunnerSniperTargetVisualizerHeavy"));
        internal static Object BuildLight() => Overlay("RailgunnerScopeLightOverlay", Marker("RailgunnerSniperTargetVisualizerLight"));

        // Native art (a vignette, a lens Mask with the reticle under it), the target viewer and charge indicator with
        // their own images, and the ammo pips.
        static GameObject Overlay(string name, GameObject marker)
        {
            RectTransform root = Rect(name, null, Vector2.zero, Vector2.one, Vector2.zero);
            Art("Vignette", root, Vector2.zero, Vector2.one, Vector2.zero, new Color(0f, 0f, 0f, 0.6f));
            Image lens = Art("LensMask", root, Half, Half, new Vector2(900f, 900f), Color.white);
            lens.gameObject.AddComponent<Mask>();
            Art("Reticle", lens.transform, Vector2.zero, Vector2.one, Vector2.zero, Pale);
            RectTransform viewer = Rect("SniperTargetViewer", root, Vector2.zero, Vector2.one, Vector2.zero);
            viewer.gameObject.AddComponent<SniperTargetViewer>().visualizerPrefab = marker;
            Art("FieldOfViewFrame", viewer, Half, Half, new Vector2(1000f, 1000f), Pale);
            RectTransform charge = Rect("SniperScopeChargeIndicator", root, Half, Half, new Vector2(200f, 12f));
            charge.anchoredPosition = new Vector2(0f, -140f);
            charge.gameObject.AddComponent<SniperScopeChargeIndicatorController>().images =
                new[] { Art("Fill", charge, Vector2.zero, Vector2.one, Vector2.zero, Red) };
            RectTransform ammo = Rect("AmmoDisplay", root, Half, Half, new Vector2(60f, 20f));
            ammo.anchoredPosition = new Vector2(140f, -140f);
            Art("Pip", ammo, Vector2.zero, Vector2.one, Vector2.zero, Pale);
            return root.gameObject;
        }

        // A weak point marker: its images under Scaler, and Center (shown while aimed at) beside it.
        static GameObject Marker(string name)
        {
            RectTransform root = Rect(name, null, Half, Half, new Vector2(64f, 64f));
            RectTransform scaler = Rect("Scaler", root, Vector2.zero, Vector2.one, Vector2.zero);
            Art("Ring", scaler, Vector2.zero, Vector2.one, Vector2.zero, Red);
            Art("Ticks", scaler, Vector2.zero, Vector2.one, new Vector2(-16f, -16f), Red);
            RectTransform center = Rect("Center", root, Half, Half, new Vector2(16f, 16f));
            Art("Dot", center, Vector2.zero, Vector2.one, Vector2.zero, Red);
            center.gameObject.SetActive(false);
            return root.gameObject;
        }

        internal static Object BuildCrosshair()
        {
            RectTransform root = Rect("RailgunnerCrosshairScope", null, Vector2.zero, Vector2.one, Vector2.zero);
            Art("Dot", root, Half, Half, new Vector2(6f, 6f), Pale);
            Art("StockCounter", root, Half, Half, new Vector2(40f, 8f), Pale).rectTransform.anchoredPosition = new Vector2(0f, -30f);
            return root.gameObject;
        }

        static Vector2 Half => new Vector2(0.5f, 0.5f);

        static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta) =>
            (RectTransform)StandInContent.UiNode(name, parent, anchorMin, anchorMax, Vector2.zero, sizeDelta).transform;

        static Image Art(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta, Color color)
        {
            Image image = StandInContent.UiNode(name, parent, anchorMin, anchorMax, Vector2.zero, sizeDelta, typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
            image.color = color;
            return image;
        }
    }
}
