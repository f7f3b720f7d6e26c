// Stand-in for Risk of Rain 2's SniperTargetViewer and SniperScopeChargeIndicatorController (plain, written from the plugin's calls; not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class SniperScopeChargeIndicatorController : MonoBehaviour
    {
        public Image[] images = new Image[0];
        public float charge;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void FixedUpdate()
        {
            foreach (Image image in images)
                if (image) image.fillAmount = Mathf.Clamp01(charge);
        }
    }

    public class SniperTargetViewer : MonoBehaviour
    {
        public GameObject visualizerPrefab;
        public float aimRadius = 0.05f;
        readonly Dictionary<HurtBox, GameObject> hurtBoxToVisualizer = new Dictionary<HurtBox, GameObject>();
        readonly List<HurtBox> targets = new List<HurtBox>();

        public void SetTargets(IList<HurtBox> inView)
        {
            targets.Clear();
            foreach (HurtBox box in inView)
                if (box && box.isSniperTarget && !targets.Contains(box)) targets.Add(box);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            foreach (HurtBox box in new List<HurtBox>(hurtBoxToVisualizer.Keys))
                if (!box || !targets.Contains(box))
                {
                    Destroy(hurtBoxToVisualizer[box]);
                    hurtBoxToVisualizer.Remove(box);
                }
            Camera camera = Camera.main;
            foreach (HurtBox box in targets)
            {
                if (!box) continue;
                if (!hurtBoxToVisualizer.TryGetValue(box, out GameObject marker) || !marker)
                    hurtBoxToVisualizer[box] = marker = Instantiate(visualizerPrefab, transform, false);
                if (!camera || !(marker.transform is RectTransform rect)) continue;
                Vector3 point = camera.WorldToViewportPoint(box.transform.position);
                rect.anchorMin = rect.anchorMax = point;
                Transform center = marker.transform.Find("Center");
                if (center) center.gameObject.SetActive(point.z > 0f && ((Vector2)point - new Vector2(0.5f, 0.5f)).sqrMagnitude < aimRadius * aimRadius);
            }
        }
    }
}
