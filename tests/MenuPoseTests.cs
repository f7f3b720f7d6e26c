using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TriggerRailgunner.Tests
{
    public class MenuPoseTests
    {
        // LeftShift 0.12 of the native mannequin's feet-to-head height (1.48 m); the native feet stand at y 0.08.
        const float Shift = 0.1776f, Floor = 0.08f;

        // The character select's mannequin showing Railgunner in the Trigger skin.
        static Transform Mannequin()
        {
            var slot = new GameObject("SurvivorMannequin").AddComponent<SurvivorMannequinSlotController>();
            slot.ShowSurvivor(Game.Prefab, Array.FindIndex(Game.Skins(Game.Prefab).skins, s => s.name == "skinTriggerRailgunner"));
            return slot.mannequinInstanceTransform;
        }

        // A camera 1.2 m high at z, turned by yaw (180: looking back along Z at the mannequin).
        static Camera Camera(float z, float yaw = 180f, string tag = "Untagged")
        {
            // The "MainCamera" tag makes a camera Camera.main; the others stay untagged.
            var camera = new GameObject("Camera") { tag = tag }.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 1.2f, z);
            camera.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            return camera;
        }

        // A Trigger bone (or the rifle driver) and its place in the model's space.
        static Transform Bone(Transform model, string bone) =>
            model.GetComponentsInChildren<Transform>(true).First(t => t.name.StartsWith("TRG_") && (t.name == bone || t.name.EndsWith("_" + bone)));
        static Vector3 At(Transform model, string bone) => model.InverseTransformPoint(Bone(model, bone).position);
        /// <summary>
        /// The midpoint of the two foot bones.
        /// </summary>
        static Vector3 Feet(Transform model) => (At(model, "foot.l") + At(model, "foot.r")) * 0.5f;

        static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.002f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, $"expected ({expected.x}, {expected.y}, {expected.z}), got ({actual.x}, {actual.y}, {actual.z})");

        [Fact]
        public void SelectMannequinShowsTriggerInTheArtworkPoseNearerTheCameraAndToItsLeft()
        {
            using var game = new Game();
            Camera(4f, 180f, "MainCamera");
            Transform model = Mannequin();
            Game.Frames(2);
            Assert.Contains("Trigger artwork menu pose applied to mdlRailGunner(Clone); closer preview 0.18; left shift 0.12; idle motion 1", game.Log);
            // Feet on the floor, 18% of the 4 m toward the camera, shifted to screen-left (+X: the camera looks back along Z).
            Near(new Vector3(Shift, Floor, 0.72f), Feet(model));
            // 0.08 + 1.48 = 1.56: with a usable camera she keeps the native height.
            Assert.Equal(1.56f, At(model, "head").y, 2);
            // The rifle's rear grip sits in the right palm.
            Transform rifle = Bone(model, "TRG_RifleDriver");
            // The rear contact lies 45% of the way from hand.r to middle1.r.
            Near(Vector3.Lerp(At(model, "hand.r"), At(model, "middle1.r"), 0.45f), model.InverseTransformPoint(rifle.TransformPoint(RifleGrip.RearContact)));
        }

        /// <summary>
        /// 1.885 = 0.08 + 1.48 / (1 − 0.18) ≈ 0.08 + 1.805; the choice row's 0.9 is 0.18 × 5.
        /// </summary>
        [Theory]
        [InlineData("none", 0.18f, 0.12f, Shift, 0f, 1.885f)]    // no camera: in place, enlarged by 1 / (1 - CloserBy)
        [InlineData("close", 0.18f, 0.12f, Shift, 0.22f, 1.56f)] // 2 m away: no nearer than its view depth less the near plane and the height
        [InlineData("choice", 0.18f, 0.12f, Shift, 0.9f, 1.56f)] // orthographic main camera: the camera seeing her nearest its view centre (5 m)
        [InlineData("culled", 0.18f, 0.12f, Shift, 0f, 1.885f)]  // the camera does not draw her layer
        [InlineData("behind", 0.18f, 0.12f, Shift, 0f, 1.885f)]  // the camera looks away
        [InlineData("front", 0f, 0f, 0f, 0f, 1.56f)]             // CloserBy and LeftShift 0: where the mannequin stands
        public void PlacementFollowsAUsableMenuCamera(string cameras, float closerBy, float leftShift, float x, float z, float head)
        {
            using var game = new Game();
            // Set before the mannequin is shown, so the first placement uses them.
            Plugin.MenuCloserBy.Value = closerBy;
            Plugin.MenuLeftShift.Value = leftShift;
            if (cameras == "close") Camera(2f, 180f, "MainCamera");
            // The orthographic main camera is passed over; of the other two, the one at 5 m looks
            // straight back and the one at 3 m is turned 20° away.
            if (cameras == "choice") { Camera(4f, 180f, "MainCamera").orthographic = true; Camera(5f); Camera(3f, 160f); }
            // ~1 removes only layer 0 from the mask.
            if (cameras == "culled") Camera(4f, 180f, "MainCamera").cullingMask = ~1;
            if (cameras == "behind") Camera(4f, 0f, "MainCamera");
            if (cameras == "front") Camera(4f, 180f, "MainCamera");
            Transform model = Mannequin();
            Game.Frames(1);
            Near(new Vector3(x, Floor, z), Feet(model));
            Assert.Equal(head, At(model, "head").y, 2);
        }

        // A pose file written for a skeleton with one bone more.
        static void OtherSkeleton(string assets)
        {
            string file = Path.Combine(assets, "menu_pose.trgpose");
            byte[] data = File.ReadAllBytes(file);
            data[8]++;
            File.WriteAllBytes(file, data);
        }

        [Theory]
        [InlineData("mannequin", true)]
        [InlineData("lobby", true)]
        [InlineData("stage", false)]
        [InlineData("pose off", false)]
        [InlineData("other skeleton", false)]
        public void MenuPoseOnlyOnTheCharacterSelect(string where, bool posed)
        {
            using var game = where == "other skeleton" ? new Game(Game.AssetsCopy(OtherSkeleton)) : new Game();
            Plugin.MenuPoseEnabled.Value = where != "pose off";
            // Every row but "lobby" loads "stage", so the mannequin, pose off and other skeleton
            // rows pose a mannequin in the stage scene, while the stage row spawns a body there.
            SceneManager.LoadScene(where == "lobby" ? "lobby" : "stage");
            try
            {
                Transform model = where == "lobby" || where == "stage" ? Game.Model(game.Spawn()) : Mannequin();
                Game.Frames(2);
                // TriggerVisual applies in every row; only the pose depends on where she is and
                // the option.
                Assert.True(model.GetComponent<TriggerVisual>().IsApplied);
                Assert.Equal(posed, game.Log.Contains("Trigger artwork menu pose applied"));
                Assert.Equal(posed ? Shift : 0f, Feet(model).x, 3);
                Assert.Equal(where == "other skeleton", game.Log.Contains("Trigger menu pose unavailable; base visual behavior retained"));
            }
            finally { SceneManager.LoadScene("title"); }
        }

        [Theory]
        [InlineData(true, 1f, true, true, true)]
        [InlineData(true, 1f, false, true, false)]
        [InlineData(false, 1f, true, false, false)]
        [InlineData(true, 0f, true, false, false)]
        public void IdleMovesTheUpperBodyOnlyAndTheGunCheckNeedsIt(bool idle, float amplitude, bool gunCheck, bool moves, bool lifts)
        {
            using var game = new Game();
            Transform model = Mannequin();
            // Set after she is shown, so the options are read while the menu runs.
            Plugin.MenuIdleMotion.Value = idle; // set while the menu shows her
            Plugin.MenuIdleAmplitude.Value = amplitude;
            Plugin.MenuGunCheck.Value = gunCheck;
            // One 0.05 s frame runs before the baseline is taken.
            Game.Frames(1, 0.05f);
            Vector3 head = At(model, "head"), hand = At(model, "hand.r"), left = At(model, "hand.l"), feet = Feet(model), rifle = At(model, "TRG_RifleDriver");
            float headRange = 0f, rifleRange = 0f;
            for (int frame = 0; frame < 100; frame++)
            {
                Game.Frames(1, 0.05f);
                headRange = Mathf.Max(headRange, Vector3.Distance(head, At(model, "head")));
                rifleRange = Mathf.Max(rifleRange, Vector3.Distance(rifle, At(model, "TRG_RifleDriver")));
                // Frame 76 is 78 steps of 0.05 s = 3.9 s after she was shown; later frames may
                // fall in the gun check.
                if (frame >= 77) continue; // the gun check may start 4 s after she is shown
                Near(hand, At(model, "hand.r"), 1e-4f);
                Near(left, At(model, "hand.l"), 1e-4f);
                Near(feet, Feet(model), 1e-4f);
                // Before then the rifle must not move at all.
                Assert.Equal(0f, rifleRange);
            }
            Assert.Equal(moves, headRange > 0.003f);
            Assert.Equal(lifts, rifleRange > 0.05f);
        }

        [Fact]
        public void GunCheckStartsFourSecondsAfterTheFirstIdleFrameLastsFivePointEightAndRecursNineToFourteenLater()
        {
            using var game = new Game();
            // Read before the mannequin is shown.
            float start = Time.unscaledTime; // the skin's application poses the mannequin for the first time now
            Transform model = Mannequin();
            Vector3 rest = At(model, "TRG_RifleDriver");
            var lifted = new List<float>();
            for (int frame = 0; frame < 480; frame++)
            {
                Game.Frames(1, 0.05f);
                if (Vector3.Distance(rest, At(model, "TRG_RifleDriver")) > 0.001f) lifted.Add(Time.unscaledTime - start);
            }
            // lifted[0] throws if the rifle never moved in 480 × 0.05 = 24 s.
            float first = lifted[0], last = lifted.Last(t => t < 12f), next = lifted.First(t => t > 12f);
            // At most three 0.05 s steps later than 4 s.
            Assert.InRange(first, 4f, 4.15f);
            Assert.InRange(last, 9.65f, 9.9f);
            // Every frame from the first lift to the last is lifted, so the check is one unbroken
            // lift.
            Assert.Equal((int)Math.Round((last - first) / 0.05f) + 1, lifted.Count(t => t < 12f));
            // The next lift starts 9 to 14.2 s after the first one ends.
            Assert.InRange(next - last, 9f, 14.2f);
        }
    }
}
