// Stand-in for Risk of Rain 2's Railgunner weapon states (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EntityStates.Railgunner.Weapon
{
    public abstract class BaseFireSnipe : BaseState
    {
        const float HitDistance = 20f;
        public GameObject muzzleFlashPrefab;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;

        /// <summary>
        /// This only spawns the three effects, with the hit effect at a fixed distance; the game's
        /// snipe fires a bullet attack and puts hit effects where it strikes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            Vector3 origin = Muzzle().position, aim = transform.forward;
            SpawnEffect(muzzleFlashPrefab, origin, aim);
            SpawnEffect(tracerEffectPrefab, origin, aim);
            SpawnEffect(hitEffectPrefab, origin + aim * HitDistance, -aim);
        }
    }

    public class FireSnipeHeavy : BaseFireSnipe { }
    public class FireSnipeSuper : BaseFireSnipe { }
    public class FireSnipeCryo : BaseFireSnipe { }

    public class FirePistol : BaseState
    {
        public GameObject muzzleFlashPrefab;
        public GameObject projectilePrefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            SpawnEffect(muzzleFlashPrefab, Muzzle().position, transform.forward);
            FireProjectile(projectilePrefab);
        }
    }

    public abstract class BaseWindupSnipe : BaseState
    {
        public GameObject windupEffectPrefab;
        GameObject windupEffect;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            if (windupEffectPrefab) windupEffect = Object.Instantiate(windupEffectPrefab, Muzzle(), false);
        }

        public override void OnExit()
        {
            if (windupEffect) Object.Destroy(windupEffect);
            base.OnExit();
        }
    }

    public class WindupSnipeSuper : BaseWindupSnipe { }
    public class WindupSnipeCryo : BaseWindupSnipe { }

    public abstract class BaseFireMine : BaseState
    {
        public GameObject projectilePrefab;

        public override void OnEnter()
        {
            base.OnEnter();
            FireProjectile(projectilePrefab);
        }
    }

    public class FireMineBlinding : BaseFireMine { }
    public class FireMineConcussive : BaseFireMine { }

    public class ActiveReload : BaseState { }
}
