// Stand-in for Risk of Rain 2's Railgunner scope state (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Railgunner.Scope
{
    public class BaseScopeState : BaseState
    {
        public GameObject scopeOverlayPrefab;
        public GameObject crosshairOverridePrefab;

        // The scope overlay and the scoped crosshair both go under the body's HUD while the scope is up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            AddOverlay(scopeOverlayPrefab);
            AddOverlay(crosshairOverridePrefab);
        }
    }

    public class ActiveScopeHeavy : BaseScopeState { }
    public class ActiveScopeLight : BaseScopeState { }
}
