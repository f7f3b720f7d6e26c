/*
 * Capture collects Animators and skinned mesh renderers under the model, skipping any whose path
 * up to the model passes a node named TriggerVisuals, plus the nearest Animator from the model
 * upward. It records each one's original setting in parallel lists. KeepUpdating forces continuous
 * animation and offscreen skinning on the recorded objects. Restore writes the saved values back
 * and empties every list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TriggerRailgunner
{
    // Keeps the native Animator and skinned meshes updating while the native
    // model is hidden, and restores their original settings afterwards.
    internal sealed class SourceAnimationGuard
    {
        private readonly List<Animator> animators = new List<Animator>();
        /// <summary>
        /// Parallel to animators: culling[i] is the mode animators[i] had when captured.
        /// </summary>
        private readonly List<AnimatorCullingMode> culling = new List<AnimatorCullingMode>();
        private readonly List<SkinnedMeshRenderer> meshes = new List<SkinnedMeshRenderer>();
        private readonly List<bool> offscreen = new List<bool>();

        internal static SourceAnimationGuard Capture(Transform model)
        {
            var guard = new SourceAnimationGuard();
            foreach (var animator in model.GetComponentsInChildren<Animator>(true))
                if (animator && NativeNode(model, animator.transform)) guard.Add(animator);
            // Added without the TriggerVisuals check, and only if not already recorded, so its
            // original mode is stored once.
            var parentAnimator = model.GetComponentInParent<Animator>(true);
            if (parentAnimator && !guard.animators.Contains(parentAnimator)) guard.Add(parentAnimator);
            foreach (var mesh in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (mesh && NativeNode(model, mesh.transform))
                {
                    guard.meshes.Add(mesh);
                    guard.offscreen.Add(mesh.updateWhenOffscreen);
                }
            Plugin.Log.LogInfo("Trigger source animation guard: " + guard.animators.Count + " animator(s), " + guard.meshes.Count + " native skinned mesh(es).");
            if (guard.animators.Count == 0)
                Plugin.Log.LogWarning("Trigger could not find a native Animator to protect from visibility culling.");
            return guard;
        }

        /// <summary>
        /// Walks from node up to, but not including, root; a node named TriggerVisuals anywhere on
        /// that path makes it non-native.
        /// </summary>
        private static bool NativeNode(Transform root, Transform node)
        {
            for (var t = node; t && t != root; t = t.parent)
                if (t.name == "TriggerVisuals") return false;
            return true;
        }

        private void Add(Animator animator)
        {
            animators.Add(animator);
            culling.Add(animator.cullingMode);
        }

        internal void KeepUpdating()
        {
            foreach (var animator in animators)
                if (animator && animator.cullingMode != AnimatorCullingMode.AlwaysAnimate)
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            foreach (var mesh in meshes)
                if (mesh && !mesh.updateWhenOffscreen) mesh.updateWhenOffscreen = true;
        }

        internal void Restore()
        {
            // Restore per-renderer behaviour first so a destroyed or rebound
            // Animator cannot skip the independent skinning flags.
            for (int i = 0; i < meshes.Count; i++)
                try { if (meshes[i]) meshes[i].updateWhenOffscreen = offscreen[i]; }
                catch (System.Exception e) { Plugin.Log.LogWarning("Trigger source skinning restore: " + e); }
            for (int i = 0; i < animators.Count; i++)
                try { if (animators[i]) animators[i].cullingMode = culling[i]; }
                catch (System.Exception e) { Plugin.Log.LogWarning("Trigger source Animator restore: " + e); }
            // Once cleared, a repeated Restore or KeepUpdating touches nothing.
            meshes.Clear();
            offscreen.Clear();
            animators.Clear();
            culling.Clear();
        }
    }
}
