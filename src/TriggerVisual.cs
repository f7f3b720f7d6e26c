/*
 * Replaces a character model's visible mesh renderers with a separately rigged body and rifle,
 * poses them every frame, and reverts every change on cleanup. Configure must be called once. It
 * reads the CharacterModel's renderer list and private main renderer, builds new meshes, materials
 * and skinned renderers under a child object driven by a RigAdapter, appends them to
 * baseRendererInfos, and forces the original meshes off. LateUpdate re-poses the rig and rifle, or
 * applies a fixed menu pose on lobby mannequins, and reasserts all hiding. Cleanup, also reached
 * from OnDestroy, undoes each change in its own guarded step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TriggerRailgunner
{
    /// <summary>
    /// An execution order of 20000 makes Update and LateUpdate run after scripts with lower order
    /// values, so the pose and hide flags written here come after theirs in the same frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class TriggerVisual : MonoBehaviour
    {
        /// <summary>
        /// This is null when the field does not exist. Configure checks it, and its type, before
        /// any change is made.
        /// </summary>
        private static readonly FieldInfo MainRendererField = typeof(CharacterModel).GetField(
            "mainSkinnedMeshRenderer",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private CharacterModel character;
        private CharacterModel.RendererInfo[] originalInfos;
        private SkinnedMeshRenderer originalMain;
        /// <summary>
        /// hidden and oldForceOff are parallel lists. oldForceOff[i] holds the forceRenderingOff
        /// value hidden[i] had before Configure set it, and Cleanup restores them by index.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private readonly List<bool> oldForceOff = new List<bool>();
        /// <summary>
        /// These are meshes, materials and textures created at runtime. Unity does not destroy them
        /// along with the GameObjects that use them, so Cleanup destroys each one here.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// This is true only after Configure has finished and before Cleanup has run.
        /// </summary>
        internal bool IsApplied => active && !cleaned;
        private NativeModelEffects.Visibility nativeEffects;
        private SourceAnimationGuard sourceAnimation;
        private GameObject visuals;
        private RigAdapter rig;
        private Transform weaponBone;
        private Transform weaponDriver;
        private float weaponSize;
        /// <summary>
        /// Together with sourceMuzzle in ConfigureWeapon, this point gives the rifle model's own
        /// grip-to-muzzle length, which is used to derive weaponSize.
        /// </summary>
        private static readonly Vector3 SourceGrip = RifleGrip.RearContact;
        private RifleGrip rifleGrip;
        private EntityStateMachine[] gripStates;
        /// <summary>
        /// A value of 1 keeps the support hand on the handguard and 0 lets it go. UpdateWeapon
        /// eases it between the two.
        /// </summary>
        private float leftGripWeight = 1f;
        private readonly ReloadGesture reloadGesture = new ReloadGesture();
        private readonly ItemDisplayHider itemHider = new ItemDisplayHider();
        private bool active;
        private bool cleaned;
        /// <summary>
        /// These flags are set right after each CharacterModel write. If Configure throws before a
        /// write, Cleanup leaves that value alone.
        /// </summary>
        private bool infosChanged;
        private bool mainChanged;
        private bool menuMannequin;
        private bool menuPoseLogged;
        private Camera menuCamera;
        /// <summary>
        /// This is the unscaled time when the next item-display scan is due.
        /// </summary>
        private float nextItemScan;

        /// <summary>
        /// The throws at the top come before any change is made. A throw from ConfigureWeapon comes
        /// after visuals and materials exist but before the renderer list is touched, and Cleanup
        /// still destroys those objects.
        /// </summary>
        internal void Configure()
        {
            character = GetComponent<CharacterModel>();
            if (!character) throw new InvalidOperationException("CharacterModel missing on skin root");
            originalInfos = character.baseRendererInfos;
            if (originalInfos == null || originalInfos.Length == 0) throw new InvalidOperationException("Base skin renderers not loaded");
            if (MainRendererField == null || MainRendererField.FieldType != typeof(SkinnedMeshRenderer))
                throw new MissingFieldException("CharacterModel.mainSkinnedMeshRenderer is unavailable or has changed type");
            originalMain = (SkinnedMeshRenderer)MainRendererField.GetValue(character);
            // The animation guard captured here is refreshed in every Update and restored in
            // Cleanup.
            sourceAnimation = SourceAnimationGuard.Capture(transform);
            sourceAnimation.KeepUpdating();

            visuals = new GameObject("TriggerVisuals");
            visuals.layer = gameObject.layer;
            visuals.transform.SetParent(transform, false);
            rig = new RigAdapter(Plugin.BodyAsset, transform, visuals.transform, Plugin.Reference);
            rifleGrip = new RifleGrip(rig);
            // Missing or bad physics data is not fatal. rig.physics is left null and the rest of
            // Configure continues.
            try { rig.physics = SecondaryPhysics.Load(Path.Combine(Plugin.AssetsDir, "trigger_physics.trgphys"), Plugin.BodyAsset); }
            catch (Exception error) { rig.physics = null; Plugin.Log.LogWarning("Trigger hair/cape physics unavailable, hair follows the animation: " + error.Message); }
            gripStates = TriggerOverheat.FindMachines(transform);
            menuMannequin = IsMenuMannequin(transform);

            // Every new material is cloned from the main renderer's material or, failing that, the
            // first non-null default material. If neither exists, MaterialFor falls back to a
            // shader lookup.
            Material basis = originalMain ? originalMain.sharedMaterial : originalInfos.Select(x => x.defaultMaterial).FirstOrDefault(x => x);
            Material bodyMat = MaterialFor(basis, Plugin.BodyAsset, "TriggerBodyMaterial");
            Material weaponMat = MaterialFor(basis, Plugin.WeaponAsset, "TriggerWeaponMaterial");

            // The body is skinned to the rig's bindposes. The rifle uses one identity bindpose and
            // is rigid, so it follows weaponBone as a single piece.
            Mesh bodyMesh = Plugin.BodyAsset.CreateMesh(rig.Bindposes, rigid: false); owned.Add(bodyMesh);
            SkinnedMeshRenderer bodyRenderer = RendererFor("TriggerBody", bodyMesh, bodyMat, rig.Bones);

            // This must run before the rifle renderer is built, because it creates weaponBone.
            ConfigureWeapon();
            Mesh weaponMesh = Plugin.WeaponAsset.CreateMesh(new[] { Matrix4x4.identity }, rigid: true); owned.Add(weaponMesh);
            SkinnedMeshRenderer weaponRenderer = RendererFor("TriggerRifle", weaponMesh, weaponMat, new[] { weaponBone });

            // The original entries stay in the list so CharacterModel keeps handling them. They
            // are hidden further down through forceRenderingOff, not removed.
            List<CharacterModel.RendererInfo> infos = new List<CharacterModel.RendererInfo>(originalInfos);
            infos.Add(new CharacterModel.RendererInfo { renderer = bodyRenderer, defaultMaterial = bodyMat, defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false });
            infos.Add(new CharacterModel.RendererInfo { renderer = weaponRenderer, defaultMaterial = weaponMat, defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false });

            if (!menuMannequin)
            {
                // A failure to set up overheat is logged and skipped so the visuals still apply.
                try { visuals.AddComponent<TriggerOverheat>().Setup(weaponMat, weaponBone, weaponRenderer, transform); }
                catch (Exception error) { Plugin.Log.LogWarning("Trigger rifle overheat unavailable: " + error); }
            }
            else weaponMat.SetColor("_EmColor", Color.black);
            character.baseRendererInfos = infos.ToArray();
            infosChanged = true;
            MainRendererField.SetValue(character, bodyRenderer);
            mainChanged = true;
            foreach (CharacterModel.RendererInfo info in originalInfos)
            {
                Renderer renderer = info.renderer;
                // Only mesh and skinned-mesh renderers are hidden. Other renderer types keep
                // drawing.
                if (!renderer || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))) continue;
                hidden.Add(renderer); oldForceOff.Add(renderer.forceRenderingOff); renderer.forceRenderingOff = true;
            }
            if (Plugin.NativeEffects != null)
            {
                nativeEffects = Plugin.NativeEffects.Capture(transform, menuMannequin, hidden);
                nativeEffects.KeepHidden();
            }
            // The pose is applied once with a zero delta so the first visible frame is posed, and
            // leftGripWeight snaps straight to its target. active is set afterwards so LateUpdate
            // never runs on a half-built setup.
            UpdateVisualPose(0f);
            active = true;
            Plugin.Log.LogInfo("Trigger visuals applied to " + name + ": " + rig.MappedCount + " driven joints; original hair/cape chains retained.");
        }

        /// <summary>
        /// The basis is cloned so its shader settings carry over, then the asset's textures and
        /// fixed tint, emission and specular values are written. Each property is set only if the
        /// shader exposes it.
        /// </summary>
        private Material MaterialFor(Material basis, AssetData data, string name)
        {
            Shader shader = basis ? basis.shader : Shader.Find("Hopoo Games/Deferred/Standard");
            if (!shader) throw new InvalidOperationException("Character shader unavailable");
            Material material = basis ? new Material(basis) : new Material(shader);
            material.name = name; owned.Add(material);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", data.Diffuse);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", data.Emission);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.white);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", Plugin.GlowStrength.Value);
            if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.12f);
            if (material.HasProperty("_SpecularExponent")) material.SetFloat("_SpecularExponent", 24f);
            // Each pixel of this 2x2 linear texture encodes the flat tangent-space normal (0.5,
            // 0.5, 1). Using it in place of the basis normal map removes its bumps from the new
            // meshes.
            Texture2D flatNormal = new Texture2D(2, 2, TextureFormat.RGBA32, false, true); owned.Add(flatNormal);
            flatNormal.SetPixels(new[] { new Color(.5f, .5f, 1, .5f), new Color(.5f, .5f, 1, .5f), new Color(.5f, .5f, 1, .5f), new Color(.5f, .5f, 1, .5f) });
            // This uploads the texture without mip updates and marks it no longer readable, so no
            // CPU copy is kept.
            flatNormal.Apply(false, true);
            if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", flatNormal);
            if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", flatNormal);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)CullMode.Back);
            return material;
        }

        /// <summary>
        /// Every renderer is parented under visuals, uses visuals as root bone, skins with up to
        /// four bones per vertex, and gets explicit local bounds: an 8-unit cube centred one unit
        /// above the root.
        /// </summary>
        private SkinnedMeshRenderer RendererFor(string name, Mesh mesh, Material mat, Transform[] bones)
        {
            GameObject child = new GameObject(name) { layer = gameObject.layer };
            child.transform.SetParent(visuals.transform, false);
            SkinnedMeshRenderer renderer = child.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh; renderer.sharedMaterial = mat; renderer.bones = bones; renderer.rootBone = visuals.transform;
            renderer.quality = SkinQuality.Bone4; renderer.updateWhenOffscreen = true;
            renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
            renderer.localBounds = new Bounds(new Vector3(0, 1f, 0), Vector3.one * 8f);
            return renderer;
        }

        /// <summary>
        /// In the name lookup the first transform found wins when names repeat, ignoring case. The
        /// muzzle is chosen by falling preference: exact MuzzleRailgun, names with muzzle and rail,
        /// muzzle and snip, exact Muzzle, then any name containing muzzle.
        /// </summary>
        private void ConfigureWeapon()
        {
            ReferencePose reference = Plugin.Reference;
            Dictionary<string, Transform> lookup = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            foreach (Transform child in transform.GetComponentsInChildren<Transform>(true)) if (!lookup.ContainsKey(child.name)) lookup[child.name] = child;
            string gripBone = reference.Resolve("hand.r");
            string muzzle = reference.Rest.Keys.FirstOrDefault(n => n.Equals("MuzzleRailgun", StringComparison.OrdinalIgnoreCase))
                ?? reference.Rest.Keys.FirstOrDefault(n => n.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("rail", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? reference.Rest.Keys.FirstOrDefault(n => n.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("snip", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? reference.Rest.Keys.FirstOrDefault(n => n.Equals("Muzzle", StringComparison.OrdinalIgnoreCase))
                ?? reference.Rest.Keys.FirstOrDefault(n => n.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0);
            if (muzzle == null || !lookup.ContainsKey(muzzle)) throw new InvalidOperationException("Railgunner muzzle transform missing");
            // The animated muzzle in the original skeleton drives the rifle's aim each frame. The
            // TRG_RifleDriver object made below is the bone whose pose is written.
            weaponDriver = lookup[muzzle];
            Vector3 grip = reference.Position(gripBone), muzzlePosition = reference.Position(muzzle);
            Vector3 sourceMuzzle = new Vector3(0, 0.1145f, 1.0802f);
            float localDistance = Vector3.Distance(grip, muzzlePosition);
            // Grip-to-muzzle distances under 0.2 are rejected, since they would shrink the rifle
            // toward nothing.
            if (localDistance < 0.2f) throw new InvalidOperationException("Invalid grip-to-muzzle reference distance");
            // The scale is the reference grip-to-muzzle distance over the rifle's own, times the
            // configured scale. For example, 0.6 over 1.2 with scale 1 gives 0.5.
            weaponSize = (localDistance / Vector3.Distance(SourceGrip, sourceMuzzle)) * Plugin.WeaponScale.Value;
            GameObject driver = new GameObject("TRG_RifleDriver");
            driver.layer = gameObject.layer;
            driver.transform.SetParent(visuals.transform, false);
            weaponBone = driver.transform;
            Plugin.Log.LogInfo("Trigger rifle grip: animated " + muzzle + " +Z; dynamic upright alignment; right pistol grip and left handguard contacts; scale " + weaponSize);
        }

        /// <summary>
        /// The rifle's orientation comes from the muzzle's forward axis in model space, made
        /// upright by RifleGrip, then turned by the configured extra rotation.
        /// </summary>
        private void UpdateWeapon(float deltaTime)
        {
            if (!weaponDriver || !weaponBone) return;
            Matrix4x4 localMatrix = transform.worldToLocalMatrix * weaponDriver.localToWorldMatrix;
            Quaternion rotation = rifleGrip.UprightRotation(localMatrix.rotation * Vector3.forward) * Quaternion.Euler(Plugin.WeaponRotation.Value);
            // While no state machines were found during a run, the search is retried every 30
            // frames.
            if (gripStates.Length == 0 && Run.instance && Time.frameCount % 30 == 0) gripStates = TriggerOverheat.FindMachines(transform);
            bool held = true;
            bool detached = false;
            foreach (EntityStateMachine machine in gripStates)
            {
                if (!machine || machine.state == null) continue;
                string type = machine.state.GetType().FullName ?? "";
                // A Death or Emote state on any machine counts as not held. FireMine,
                // ActiveReload, or the reload states (when the gesture is off) detach the support
                // hand.
                if (type.IndexOf("Death", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("Emote", StringComparison.OrdinalIgnoreCase) >= 0) held = false;
                if (type.StartsWith("EntityStates.Railgunner.Weapon.FireMine", StringComparison.Ordinal) ||
                    type == "EntityStates.Railgunner.Weapon.ActiveReload" ||
                    (!Plugin.ReloadGestureEnabled.Value && (type == "EntityStates.Railgunner.Reload.Reloading" || type == "EntityStates.Railgunner.Reload.BoostConfirm")))
                    detached = true;
            }
            float targetWeight = detached ? 0f : 1f;
            // MoveTowards moves at most deltaTime divided by the duration per frame. A full 1-to-0
            // release takes 0.09 s and a re-grip takes 0.16 s; at 60 fps that is steps of about
            // 0.185 and 0.104.
            leftGripWeight = deltaTime <= 0f ? targetWeight : Mathf.MoveTowards(leftGripWeight, targetWeight, deltaTime / (detached ? 0.09f : 0.16f));
            Vector3 rightContact = rig.RightGrip + Plugin.WeaponOffset.Value;
            Vector3 supportContact = RifleGrip.SupportContact;
            Quaternion holdPalm = ReloadGesture.HoldPalm;
            if (Plugin.ReloadGestureEnabled.Value && held)
            {
                reloadGesture.Update(gripStates, deltaTime);
                float blend = reloadGesture.Blend;
                if (blend > 0f)
                {
                    // The sine term dips the hand by up to 0.05 at blend 0.5 and by zero at both
                    // ends, so the hand travels in an arc.
                    supportContact = Vector3.Lerp(RifleGrip.SupportContact, reloadGesture.Contact, blend) + new Vector3(0f, -0.05f * Mathf.Sin(blend * Mathf.PI), 0f);
                    holdPalm = Quaternion.Slerp(ReloadGesture.HoldPalm, reloadGesture.Palm, blend);
                }
                // Kick is applied as a negative rotation about the rifle's local X axis, after the
                // upright alignment.
                if (reloadGesture.KickDegrees != 0f) rotation *= Quaternion.Euler(-reloadGesture.KickDegrees, 0f, 0f);
            }
            else reloadGesture.Reset();
            ReferencePose.Assign(weaponBone, rifleGrip.Apply(rotation, weaponSize, rightContact, leftGripWeight, held, supportContact, holdPalm));
        }

        private void Update()
        {
            // Calling KeepUpdating every frame keeps the captured animation running while its
            // original renderers are hidden.
            if (active && sourceAnimation != null) sourceAnimation.KeepUpdating();
        }

        private void LateUpdate()
        {
            if (!active) return;
            UpdateVisualPose(Time.deltaTime);
            // Defensive ordering guard against implementations that recreate
            // or reset child renderers between CharacterModel.Awake and LateUpdate.
            foreach (Renderer renderer in hidden) if (renderer) renderer.forceRenderingOff = true;
            if (nativeEffects != null) nativeEffects.KeepHidden();
            if (Plugin.HideItemDisplays.Value)
            {
                // Scans are throttled to every 0.25 s of unscaled time, so they keep happening
                // while the game is paused. KeepHidden still runs every frame.
                if (Time.unscaledTime >= nextItemScan)
                {
                    nextItemScan = Time.unscaledTime + 0.25f;
                    itemHider.Scan(transform);
                }
                itemHider.KeepHidden();
            }
        }

        private void UpdateVisualPose(float deltaTime)
        {
            if (Plugin.MenuPoseEnabled.Value && Plugin.MenuPoseAsset != null)
            {
                // Mannequin detection is rechecked each frame until it succeeds, then stays
                // latched through menuMannequin.
                bool mannequinPreview = menuMannequin || IsMenuMannequin(transform);
                if (mannequinPreview)
                {
                    menuMannequin = true;
                    float displayScale;
                    Vector3 extraOffset = MenuDisplayOffset(out displayScale);
                    Matrix4x4 local = rig.ApplyMenuPose(Plugin.MenuPoseAsset, extraOffset, displayScale);
                    ReferencePose.Assign(weaponBone, local * Plugin.MenuPoseAsset.Weapon);
                    if (!menuPoseLogged)
                    {
                        menuPoseLogged = true;
                        Plugin.Log.LogInfo("Trigger artwork menu pose applied to " + name + "; closer preview " + Plugin.MenuCloserBy.Value + "; left shift " + Plugin.MenuLeftShift.Value + "; idle motion " + (Plugin.MenuIdleMotion.Value ? Plugin.MenuIdleAmplitude.Value.ToString() : "off"));
                    }
                    // The menu pose returns before rig.Update and UpdateWeapon, so grip, reload
                    // and state-machine logic do not run on mannequins.
                    return;
                }
            }
            rig.Update(deltaTime);
            UpdateWeapon(deltaTime);
        }

        /// <summary>
        /// This returns a model-local offset and a display scale. With both settings at zero or
        /// below it returns zero and 1.
        /// </summary>
        private Vector3 MenuDisplayOffset(out float displayScale)
        {
            displayScale = 1f;
            float closerBy = Plugin.MenuCloserBy.Value;
            float leftShift = Plugin.MenuLeftShift.Value;
            if (closerBy <= 0f && leftShift <= 0f) return Vector3.zero;

            Vector3 center = transform.TransformPoint(rig.MenuCenter);
            // The camera is chosen in order: the cached camera, then Camera.main, then the usable
            // camera whose view places the model closest to the viewport centre.
            if (!UsableMenuCamera(menuCamera, center))
            {
                menuCamera = Camera.main;
                if (!UsableMenuCamera(menuCamera, center))
                {
                    menuCamera = null;
                    float bestDistance = float.PositiveInfinity;
                    foreach (Camera candidate in Camera.allCameras)
                    {
                        if (!UsableMenuCamera(candidate, center)) continue;
                        Vector3 viewport = candidate.WorldToViewportPoint(center);
                        float distance = (viewport.x - .5f) * (viewport.x - .5f) + (viewport.y - .5f) * (viewport.y - .5f);
                        if (distance < bestDistance) { bestDistance = distance; menuCamera = candidate; }
                    }
                }
            }
            if (!menuCamera)
            {
                // With no camera, closeness is faked by scaling the model up. For example,
                // closerBy 0.2 gives 1 / 0.8 = 1.25, plus a shift of height × leftShift along
                // MenuRight.
                displayScale = 1f / (1f - closerBy);
                return rig.MenuRight * (rig.MenuHeight * leftShift);
            }

            Vector3 up = transform.TransformDirection(rig.MenuUp).normalized;
            Vector3 toCamera = Vector3.ProjectOnPlane(menuCamera.transform.position - center, up);
            // Bound the closer-camera translation to the local character height
            // and to the forward frustum.
            float characterHeight = transform.TransformVector(rig.MenuUp * rig.MenuHeight).magnitude;
            float viewDepth = menuCamera.WorldToViewportPoint(center).z;
            // For example, a camera 10 units away with closerBy 0.3 asks for 3. A height of 1.8
            // caps this at 1.44, and a depth of 10 with near plane 0.1 allows up to 8.1, so the
            // result is 1.44.
            float requestedDistance = Mathf.Min(toCamera.magnitude * closerBy, characterHeight * .8f);
            requestedDistance = Mathf.Min(requestedDistance, Mathf.Max(0f, viewDepth - menuCamera.nearClipPlane - characterHeight));
            Vector3 worldOffset = toCamera.sqrMagnitude > .0001f ? toCamera.normalized * requestedDistance : Vector3.zero;

            Vector3 cameraRight = Vector3.ProjectOnPlane(menuCamera.transform.right, up);
            // The left shift runs against the camera's right axis, flattened onto the model's
            // horizontal plane, and measures height × leftShift.
            if (cameraRight.sqrMagnitude > .0001f) worldOffset -= cameraRight.normalized * (characterHeight * leftShift);
            // InverseTransformVector also undoes the model's scale, so the offset is in the rig's
            // local units.
            return transform.InverseTransformVector(worldOffset);
        }

        /// <summary>
        /// A usable camera is active, perspective, renders to screen as a game camera, and draws
        /// this object's layer. The model centre must also sit past the near plane and within the
        /// viewport widened by a quarter on each side.
        /// </summary>
        private bool UsableMenuCamera(Camera candidate, Vector3 center)
        {
            if (!candidate || !candidate.isActiveAndEnabled || candidate.orthographic || candidate.targetTexture ||
                candidate.cameraType != CameraType.Game || (candidate.cullingMask & (1 << gameObject.layer)) == 0) return false;
            Vector3 viewport = candidate.WorldToViewportPoint(center);
            return viewport.z > candidate.nearClipPlane && viewport.x > -0.25f && viewport.x < 1.25f && viewport.y > -0.25f && viewport.y < 1.25f;
        }

        private static bool IsMenuMannequin(Transform model)
        {
            foreach (Component component in model.GetComponentsInParent<Component>(true))
                if (component && component.GetType().Name.StartsWith("SurvivorMannequin", StringComparison.Ordinal)) return true;
            // A model counts as a mannequin if any component on it or its parents has a type name
            // starting with SurvivorMannequin, or if it sits in a scene named lobby (ignoring
            // case).
            return string.Equals(model.gameObject.scene.name, "lobby", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The cleaned flag makes repeat calls do nothing. Disabling the component first stops
        /// Update and LateUpdate from reapplying hiding while the restore runs.
        /// </summary>
        internal void Cleanup()
        {
            if (cleaned) return;
            cleaned = true; active = false; enabled = false;
            for (int i = 0; i < hidden.Count; i++)
            {
                int index = i;
                // Each renderer is restored separately, so one failure is logged without stopping
                // the rest.
                Restore("renderer visibility", () => { if (hidden[index]) hidden[index].forceRenderingOff = oldForceOff[index]; });
            }
            if (nativeEffects != null) { nativeEffects.Restore(); nativeEffects = null; }
            Restore("item displays", () => itemHider.Restore());
            if (sourceAnimation != null) { sourceAnimation.Restore(); sourceAnimation = null; }
            // The original renderer array and main renderer are put back only if Configure had
            // replaced them.
            Restore("renderer list", () => { if (character && infosChanged) character.baseRendererInfos = originalInfos; });
            Restore("main renderer", () => { if (character && mainChanged) MainRendererField.SetValue(character, originalMain); });
            Restore("visual objects", () => { if (visuals) { visuals.SetActive(false); Destroy(visuals); } });
            foreach (Object asset in owned)
            {
                Restore("visual asset", () => { if (asset) Destroy(asset); });
            }
            // The list is cleared so a later call finds nothing left to destroy.
            owned.Clear();
        }

        /// <summary>
        /// Each step is wrapped so an exception is logged with the step's name and the remaining
        /// steps still run.
        /// </summary>
        private static void Restore(string step, Action action)
        {
            try { action(); }
            catch (Exception error) { Plugin.Log.LogError("Trigger cleanup failed at " + step + ": " + error); }
        }

        /// <summary>
        /// Destroying the model restores everything. If Cleanup already ran, the cleaned flag makes
        /// this call do nothing.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup();
        }
    }
}
