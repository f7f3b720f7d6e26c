// Stand-in for Risk of Rain 2's Railgunner backpack (special charge) states (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EntityStates.Railgunner.Backpack
{
    public abstract class BaseCharging : BaseState
    {
        public GameObject overlayPrefab;
        public float duration = 2f;
        GameObject overlay;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            overlay = AddOverlay(overlayPrefab);
        }

        /// <summary>
        /// Unlike the game, whose charging state moves on to its charged state once its duration
        /// passes, this one stays put however far fixedAge runs past duration.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            FillOverlay(overlay, fixedAge / duration);
        }
    }

    public class ChargeSuper : BaseCharging { }
    public class ChargeCryo : BaseCharging { }

    public abstract class BaseCharged : BaseState
    {
        public GameObject overlayPrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            AddOverlay(overlayPrefab);
        }
    }

    public class ChargedSuper : BaseCharged { }
    public class ChargedCryo : BaseCharged { }

    public class Offline : BaseState
    {
        public GameObject overlayPrefab;
        public float duration = 5f;
        GameObject overlay;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            overlay = AddOverlay(overlayPrefab);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            FillOverlay(overlay, fixedAge / duration);
        }
    }
}
