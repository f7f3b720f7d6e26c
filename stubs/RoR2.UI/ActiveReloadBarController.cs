// Stand-in for Risk of Rain 2's ActiveReloadBarController (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class ActiveReloadBarController : MonoBehaviour
    {
        public RectTransform timeIndicatorTransform;
        public RectTransform windowIndicatorTransform;
        public Animator animator;
        int isWindowActiveParamHash, wasWindowHitParamHash, wasFailureParamHash;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnEnable()
        {
            isWindowActiveParamHash = Animator.StringToHash("isWindowActive");
            wasWindowHitParamHash = Animator.StringToHash("wasWindowHit");
            wasFailureParamHash = Animator.StringToHash("wasFailure");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTValue(float t) => Span(timeIndicatorTransform, t, t);

        public void SetWindowRange(float start, float end) => Span(windowIndicatorTransform, start, end);
        public void SetIsWindowActive(bool value) => Flag(isWindowActiveParamHash, value);
        public void SetWasWindowHit(bool value) => Flag(wasWindowHitParamHash, value);
        public void SetWasFailure(bool value) => Flag(wasFailureParamHash, value);

        void Flag(int hash, bool value)
        {
            if (animator) animator.SetBool(hash, value);
        }

        static void Span(RectTransform rect, float min, float max)
        {
            if (!rect) return;
            rect.anchorMin = new Vector2(min, rect.anchorMin.y);
            rect.anchorMax = new Vector2(max, rect.anchorMax.y);
        }
    }
}
