// Stand-in for Risk of Rain 2's EntityState and BaseState (plain, written from the plugin's calls; not the game's code).
using RoR2;
using RoR2.Projectile;
using RoR2.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public EntityState() => EntityStateCatalog.InitializeStateFields(this);

        public float fixedAge { get; protected internal set; }
        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
    }

    public class BaseState : EntityState
    {
        readonly System.Collections.Generic.List<GameObject> overlays = new System.Collections.Generic.List<GameObject>();

        /// <summary>
        /// This searches every descendant by name; the game's FindModelChild asks the model's
        /// ChildLocator, so there only children registered with it are found.
        /// </summary>
        protected Transform FindModelChild(string childName)
        {
            CharacterBody body = characterBody;
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (model)
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == childName) return t;
            return null;
        }

        // The rifle's muzzle, else the body itself.
        protected Transform Muzzle()
        {
            Transform muzzle = FindModelChild("MuzzleRailgun");
            return muzzle ? muzzle : transform;
        }

        protected static GameObject SpawnEffect(GameObject prefab, Vector3 position, Vector3 direction) =>
            prefab ? Object.Instantiate(prefab, position, direction == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(direction, Vector3.up)) : null;

        // Fires the projectile from the muzzle along the body's facing, owned by this body, with the ghost its skin puts on it.
        protected GameObject FireProjectile(GameObject prefab)
        {
            if (!prefab) return null;
            GameObject projectile = Object.Instantiate(prefab, Muzzle().position, Quaternion.LookRotation(transform.forward, Vector3.up));
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = gameObject;
                GameObject ghost = SkinGhost(prefab);
                if (ghost) controller.ghostPrefab = ghost;
            }
            return projectile;
        }

        GameObject SkinGhost(GameObject projectilePrefab)
        {
            CharacterBody body = characterBody;
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            ModelSkinController skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (!skins || skins.skins == null || body.skinIndex >= skins.skins.Length || !skins.skins[body.skinIndex]) return null;
            return skins.skins[body.skinIndex].FindProjectileGhostReplacement(projectilePrefab);
        }

        // The overlay goes under the HUD that follows this body (without such a HUD there is none) until the state exits.
        protected GameObject AddOverlay(GameObject prefab)
        {
            if (!prefab || !gameObject) return null;
            foreach (HUD hud in HUD.readOnlyInstanceList)
                if (hud && hud.targetBodyObject == gameObject)
                {
                    GameObject overlay = Object.Instantiate(prefab, hud.transform, false);
                    overlays.Add(overlay);
                    return overlay;
                }
            return null;
        }

        public override void OnExit()
        {
            foreach (GameObject overlay in overlays) if (overlay) Object.Destroy(overlay);
            overlays.Clear();
            base.OnExit();
        }

        // The overlay's fill images show the state's progress t (0..1).
        protected static void FillOverlay(GameObject overlay, float t)
        {
            ImageFillController fill = overlay ? overlay.GetComponentInChildren<ImageFillController>() : null;
            if (fill) fill.SetTValue(t);
        }
    }
}
