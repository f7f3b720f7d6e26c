// Stand-in for Risk of Rain 2's Railgunner HUD overlays (special gauges, boost indicator, active reload bar), built in code (plain; not the game's assets).
using System;
using EntityStates;
using EntityStates.Railgunner.Backpack;
using EntityStates.Railgunner.Reload;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RoR2
{
    static class RailgunnerOverlays
    {
        static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);

        internal const string ChargingKey = "RoR2/DLC1/Railgunner/RailgunnerChargingUI.prefab", ReadyKey = "RoR2/DLC1/Railgunner/RailgunnerReadyUI.prefab",
            OfflineKey = "RoR2/DLC1/Railgunner/RailgunnerOfflineUI.prefab", SnipeBoostKey = "RoR2/DLC1/Railgunner/RailgunnerSnipeBoostUI.prefab",
            ActiveReloadKey = "RoR2/DLC1/Railgunner/RailgunnerActiveReloadUI.prefab";

        // The overlayPrefab each state type is configured with.
        internal static void ConfigureCharging(EntityState s) => ((BaseCharging)s).overlayPrefab = Prefab(ChargingKey);
        internal static void ConfigureCharged(EntityState s) => ((BaseCharged)s).overlayPrefab = Prefab(ReadyKey);
        internal static void ConfigureOffline(EntityState s) => ((Offline)s).overlayPrefab = Prefab(OfflineKey);
        internal static void ConfigureBoosted(EntityState s) => ((Boosted)s).overlayPrefab = Prefab(SnipeBoostKey);
        internal static void ConfigureReloading(EntityState s) => ((Reloading)s).overlayPrefab = Prefab(ActiveReloadKey);
        static GameObject Prefab(string key) => (GameObject)StandInContent.Load(key);

        // The backpack's gauges beside the crosshair; the charging and rebooting fills start empty, the others full.
        internal static Object Charging() => Gauge("RailgunnerChargingUI", new Vector2(56f, 160f), 0.8f, 0f, "Charging");
        internal static Object Ready() => Gauge("RailgunnerReadyUI", new Vector2(56f, 160f), 1f, 1f, "Ready");
        internal static Object Offline() => Gauge("RailgunnerOfflineUI", new Vector2(120f, 120f), 0.8f, 0f, "Rebooting");
        internal static Object SnipeBoost() => Gauge("RailgunnerSnipeBoostUI", new Vector2(64f, 64f), 1f, 1f, "Boosted");

        // A frame image, a BarContainer holding the fill image its ImageFillController drives, and a label below.
        static GameObject Gauge(string name, Vector2 size, float fillScalar, float fillAmount, string label)
        {
            GameObject root = Node(name, null, Centre, Centre, new Vector2(160f, 0f), size);
            Node("Frame", root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(Image));
            GameObject bar = Node("BarContainer", root, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-16f, -16f));
            Image fill = Node("Fill", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(Image)).GetComponent<Image>();
            fill.fillAmount = fillAmount;
            var controller = root.AddComponent<ImageFillController>();
            controller.images = new[] { fill };
            controller.fillScalar = fillScalar;
            Label(root, label);
            return root;
        }

        // The active reload bar below the crosshair: a track, the window and time indicators, the Animator of its responses.
        internal static Object ActiveReload()
        {
            GameObject root = Node("RailgunnerActiveReloadUI", null, Centre, Centre, new Vector2(0f, -140f), new Vector2(320f, 32f));
            Node("Track", root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, typeof(Image));
            var bar = root.AddComponent<ActiveReloadBarController>();
            bar.windowIndicatorTransform = (RectTransform)Node("WindowIndicator", root, new Vector2(0.4f, 0f), new Vector2(0.6f, 1f), Vector2.zero, Vector2.zero, typeof(Image)).transform;
            bar.timeIndicatorTransform = (RectTransform)Node("TimeIndicator", root, Vector2.zero, Vector2.up, Vector2.zero, new Vector2(4f, 8f), typeof(Image)).transform;
            bar.animator = root.AddComponent<Animator>();
            bar.animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "animActiveReloadBar" };
            Label(root, "Reload");
            return root;
        }

        static void Label(GameObject root, string text)
        {
            var label = Node("Label", root, Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, -14f), new Vector2(0f, 20f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 16f;
            label.horizontalAlignment = HorizontalAlignmentOptions.Center;
            label.verticalAlignment = VerticalAlignmentOptions.Middle;
        }

        static GameObject Node(string name, GameObject parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, Type graphic = null) =>
            StandInContent.UiNode(name, parent ? parent.transform : null, anchorMin, anchorMax, position, size,
                graphic == null ? Type.EmptyTypes : new[] { typeof(CanvasRenderer), graphic });
    }
}
