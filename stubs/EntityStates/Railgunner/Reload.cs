// Stand-in for Risk of Rain 2's Railgunner reload states (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;

namespace EntityStates.Railgunner.Reload
{
    public class Reloading : BaseState
    {
        public GameObject overlayPrefab;
        public float duration = 1f;
        public float boostWindowStart = 0.4f;
        public float boostWindowEnd = 0.6f;
        bool hasAttempted;
        GameObject overlay;
        ActiveReloadBarController bar;

        // The bar shows the window and, each tick, the time; its Animator gets the window's state and the attempt's outcome.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            overlay = AddOverlay(overlayPrefab);
            bar = overlay ? overlay.GetComponentInChildren<ActiveReloadBarController>() : null;
            if (!bar) return;
            bar.SetWindowRange(boostWindowStart, boostWindowEnd);
            bar.SetIsWindowActive(true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (bar) bar.SetTValue(fixedAge / duration);
        }


        // One try per reload: inside the window (fractions of the duration) it confirms the boost.
        public bool AttemptBoost()
        {
            if (hasAttempted) return false;
            hasAttempted = true;
            float t = fixedAge / duration;
            bool hit = t >= boostWindowStart && t <= boostWindowEnd;
            if (bar)
            {
                bar.SetIsWindowActive(false);
                if (hit) bar.SetWasWindowHit(true); else bar.SetWasFailure(true);
            }
            if (hit) outer.SetNextState(new BoostConfirm());
            return hit;
        }
    }

    public class BoostConfirm : BaseState { }

    public class Boosted : BaseState
    {
        public GameObject overlayPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            AddOverlay(overlayPrefab);
        }
    }
}
