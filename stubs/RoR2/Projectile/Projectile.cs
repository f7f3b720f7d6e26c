// Stand-in for Risk of Rain 2's ProjectileController, ProjectileSingleTargetImpact and ProjectileExplosion (plain, written from the plugin's calls; not the game's code).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo
    {
        public Vector3 estimatedPointOfImpact;
        public Vector3 estimatedImpactNormal;
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;

        public GameObject ghost { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (ghostPrefab) ghost = Instantiate(ghostPrefab, transform.position, transform.rotation);
        }

        void OnDestroy()
        {
            if (ghost) Destroy(ghost);
        }
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour
    {
        public GameObject impactEffect;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            // No damage is dealt here; the game's impact also hits the struck target before
            // destroying the projectile.
            if (impactEffect)
            {
                Vector3 normal = impactInfo.estimatedImpactNormal;
                Instantiate(impactEffect, impactInfo.estimatedPointOfImpact, normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal, Vector3.up));
            }
            Destroy(gameObject);
        }
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public GameObject explosionEffect;

        public void Detonate()
        {
            if (explosionEffect) Instantiate(explosionEffect, transform.position, transform.rotation);
            Destroy(gameObject);
        }
    }
}
