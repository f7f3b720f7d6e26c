using UnityEngine;
using UnityEngine.UI;

namespace TriggerRailgunner
{
    using Object = UnityEngine.Object;
    internal sealed class TriggerKillBannerView : MonoBehaviour
    {
        internal const float Duration = 1.5f;
        internal int Count;    // killing blows inside the refresh window; 1 hides the multiplier

        private Canvas canvas;
        internal float Shown = -10f;   // most recent refresh
        internal float Pop = -10f;     // last time Count incremented past 1; drives the doubling pop
        private float lastKill = -10f; // last Show; gates the count
        private TriggerBannerShapes shapes;
        private TriggerBannerText text;

        internal static TriggerKillBannerView Create()
        {
            GameObject root = new GameObject("TriggerKillBanner", typeof(RectTransform));
            Object.DontDestroyOnLoad(root);

            Canvas c = root.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 5;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A value of 1 scales by screen height only.
            scaler.matchWidthOrHeight = 1f;

            TriggerKillBannerView view = root.AddComponent<TriggerKillBannerView>();
            view.canvas = c;

            // Two children: the slants are fills, which aren't in any font.
            view.shapes = Child<TriggerBannerShapes>(root.transform, "Shapes");
            view.text = Child<TriggerBannerText>(root.transform, "Text");
            view.shapes.View = view;
            view.text.View = view;

            // The canvas stays hidden until the first Show.
            c.enabled = false;
            return view;
        }

        private static T Child<T>(Transform parent, string name) where T : MaskableGraphic
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            float s = Plugin.KillBannerScale.Value;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(900f, 200f);
            rt.localScale = new Vector3(s, s, 1f);
            // The x offset grows with scale so the banner shifts right as it enlarges. At s = 1
            // the offset is 652.
            rt.anchoredPosition = new Vector2(352f + 300f * s, -266f);
            T g = go.AddComponent<T>();
            g.raycastTarget = false;
            g.color = Color.white;
            return g;
        }

        // Instant: the shapes' wipe plays over the first 160ms.
        internal void Show()
        {
            float now = Time.unscaledTime;
            bool held = now - Shown < Duration - 0.2f; // a live banner lingers instead of dropping
            // The count resets after a 3s gap, which is longer than the 1.5s Duration, so a banner
            // that has already faded can still resume a streak.
            Count = now - lastKill < 3f ? Count + 1 : 1;
            lastKill = now;
            // A live banner restarts at t = 0.2 rather than 0, so the wipe (0.16s) stays complete
            // instead of replaying, and the full 1.5s lifetime restarts minus 0.2s.
            Shown = held ? now - 0.2f : now;
            if (Count > 1) { Pop = now; }
            canvas.enabled = true;
        }

        // Regenerates geometry every frame while the banner is alive.
        private void Update()
        {
            TriggerKillBanner.Poll(this);
            bool live = Time.unscaledTime - Shown < Duration && Plugin.KillBanner.Value;
            if (canvas.enabled != live)
            {
                canvas.enabled = live;
            }
            if (live)
            {
                shapes.SetVerticesDirty();
                text.SetVerticesDirty();
            }
        }

        // wipe eases out over the first 160ms; alpha and slide are quadratic over
        // the last 250ms.
        internal static float EaseOut(float x)
        {
            x = Mathf.Clamp01(x);
            // Cubic ease-out. At x = 0.5 it gives 0.875.
            return 1f - (1f - x) * (1f - x) * (1f - x);
        }

        internal void Timeline(out float t, out float wipe, out float alpha, out float slide)
        {
            t = Time.unscaledTime - Shown;
            wipe = EaseOut(t / 0.16f);
            // The fade starts at 1.25s, which is Duration minus 0.25. At t = 1.375, u = 0.5, alpha
            // = 0.75 and slide = 10.
            float u = Mathf.Clamp01((t - 1.25f) / 0.25f);
            alpha = 1f - u * u;
            slide = u * u * 40f;
        }
    }
}
