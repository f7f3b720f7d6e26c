/*
 * Retargets a loaded source skeleton onto a live target model. One proxy Transform is created per
 * source bone under a container, and bind data built in the constructor turns the matched target
 * bones' rotations into source-bone matrices while keeping source limb lengths and one
 * foot-grounding offset. Update evaluates every bone recursively, each once and after its parent,
 * then passes the result to an optional SecondaryPhysics. ApplyMenuPose is a separate path that
 * poses the same proxies from MenuPoseData. It layers breathing and gaze sway, a periodic rifle
 * inspection and two-bone arm IK on top, with palm data built lazily on first idle use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TriggerRailgunner
{
    /// <summary>
    /// Every per-bone array is indexed by source bone index in data.Bones order and is sized once
    /// in the constructor; only idleWorld is reallocated, when the bone count changes.
    /// </summary>
    internal sealed class RigAdapter
    {
        /// <summary>
        /// drivers[i] is the target Transform matched to source bone i, or null; a non-null entry
        /// is what marks a bone as mapped everywhere below.
        /// </summary>
        private readonly AssetData data; private readonly Transform root; private readonly UnityEngine.Transform[] drivers;
        /// <summary>
        /// targetInverse undoes a target bone's reference rest matrix, targetBind is the scaled
        /// frame the source bone takes while that target is at rest, sourceInverse inverts the
        /// source bind (position plus limb-aimed frame), and pose holds each proxy's current
        /// matrix.
        /// </summary>
        private readonly Matrix4x4[] targetInverse, targetBind, sourceInverse, pose;
        /// <summary>
        /// Nearest mapped ancestor supplying a mapped bone's position; -1 for the pelvis, and the
        /// pelvis when no mapped ancestor exists.
        /// </summary>
        private readonly int[] retargetParent;
        /// <summary>
        /// Memo flags cleared at the start of each UpdatePose so Evaluate computes every bone once.
        /// </summary>
        private readonly bool[] evaluated;
        /// <summary>
        /// Offset to the next joint in the bone's bind frame, or 3.5 cm downward when there is no
        /// next joint or the offset is under about 3 mm.
        /// </summary>
        private readonly Vector3[] tail;
        /// <summary>
        /// Maps the source pelvis position onto the reference pelvis with the body frame and
        /// uniform scale; used only for parentless bones without a driver.
        /// </summary>
        private readonly Matrix4x4 fallback;
        private readonly int pelvisIndex, rightHandIndex;
        private readonly Vector3 rightGripLocal;
        /// <summary>
        /// Ratio of reference feet-to-head height to source feet-to-head height, applied uniformly
        /// to every retargeted bone.
        /// </summary>
        private readonly float bodyScale;
        private readonly Vector3 menuFeet;
        private readonly Quaternion menuAlignment;
        private readonly float menuHeight;
        /// <summary>
        /// Vertical shift added to the pelvis and parentless bones; still zero during the
        /// constructor's rest pass.
        /// </summary>
        private Vector3 groundOffset;
        private Matrix4x4 pelvisDelta;
        internal readonly UnityEngine.Transform[] Bones;
        internal SecondaryPhysics physics;
        /// <summary>
        /// sourceInverse doubles as the skinning bindposes, so SourceToModel gives pose times
        /// bindpose per bone.
        /// </summary>
        internal Matrix4x4[] Bindposes { get { return sourceInverse; } }
        internal int MappedCount { get; private set; }
        /// <summary>
        /// The grip point follows the current right-hand pose, so it is expressed in whatever space
        /// pose was last written in.
        /// </summary>
        internal Vector3 RightGrip { get { return pose[rightHandIndex].MultiplyPoint3x4(rightGripLocal); } }
        /// <summary>
        /// The center sits 55% of the feet-to-head height above the feet along the body's up axis.
        /// </summary>
        internal Vector3 MenuCenter { get { return menuFeet + MenuUp * menuHeight * 0.55f; } }
        internal Vector3 MenuUp { get { return menuAlignment * Vector3.up; } }
        internal Vector3 MenuRight { get { return menuAlignment * Vector3.right; } }
        internal float MenuHeight { get { return menuHeight; } }
        internal AssetData Source { get { return data; } }
        internal float Scale { get { return bodyScale; } }
        internal int BoneIndex(string semantic) { return Index(semantic); }
        internal Matrix4x4 Pose(int index) { return pose[index]; }
        /// <summary>
        /// Overwrites one bone only; children are not re-evaluated, and the next UpdatePose or
        /// ApplyMenuPose replaces the value.
        /// </summary>
        internal void SetPose(int index, Matrix4x4 value) { pose[index] = value; ReferencePose.Assign(Bones[index], value); }
        /// <summary>
        /// Seconds; equals the release end of the blend curve, 4.6 + 1.2.
        /// </summary>
        const float GunCheckLength = 5.8f;
        /// <summary>
        /// Index 0 is the right hand and 1 the left; palmFrame stays null if InitPalms finds a
        /// finger bone missing.
        /// </summary>
        Quaternion[] palmFrame; Vector3[] palmContact;
        int[] idleJointIndex, idleMask, armLevelL, armLevelR;
        Matrix4x4[] idleWorld;
        float lookYaw, lookPitch, lookYawVel, lookPitchVel, lookTargetYaw, lookTargetPitch;
        /// <summary>
        /// Unscaled-time stamps where a negative value means no check has been scheduled or none is
        /// running.
        /// </summary>
        float nextLook = -1f, gunCheckStart = -1f, nextGunCheck = -1f;
        readonly Matrix4x4[] idleDelta = new Matrix4x4[6];
        /// <summary>
        /// Sixty-four entries cover every combination of the six IdleJoints bits.
        /// </summary>
        readonly Matrix4x4[] idleCombined = new Matrix4x4[64];
        /// <summary>
        /// A random phase offset so separate instances do not breathe in step.
        /// </summary>
        readonly float idlePhase = UnityEngine.Random.value * 100f;
        readonly System.Random idleRandom = new System.Random();
        internal RigAdapter(AssetData asset, Transform model, Transform container, ReferencePose reference)
        {
            data = asset; root = model;
            int count = asset.Bones.Length;
            Bones = new Transform[count]; drivers = new Transform[count];
            targetInverse = new Matrix4x4[count]; targetBind = new Matrix4x4[count]; sourceInverse = new Matrix4x4[count];
            pose = new Matrix4x4[count];
            evaluated = new bool[count]; retargetParent = new int[count]; tail = new Vector3[count];
            var targets = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            // The first transform found with a given name wins, and names are compared
            // case-insensitively.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (!targets.ContainsKey(t.name)) targets[t.name] = t;
            // Each of these semantics must resolve to an existing target transform or construction
            // throws; other bones are mapped only when they happen to resolve.
            foreach (string n in new[] { "pelvis", "stomach", "chest", "head", "upper_arm.l", "upper_arm.r", "lower_arm.l", "lower_arm.r", "hand.l", "hand.r", "thigh.l", "thigh.r", "calf.l", "calf.r", "foot.l", "foot.r" })
            {
                string resolved = reference.Resolve(n);
                if (resolved == null || !targets.ContainsKey(resolved)) throw new InvalidOperationException("Railgunner bone missing: " + n);
            }
            Vector3 pelvisSource = reference.Position(reference.Resolve("pelvis"));
            Vector3 headSource = reference.Position(reference.Resolve("head"));
            int pelvis = Index("pelvis"), head = Index("head");
            pelvisIndex = pelvis;
            rightHandIndex = Index("hand.r");
            int leftFoot = Index("foot.l"), rightFoot = Index("foot.r");
            Vector3 meshFeet = (reference.Position(reference.Resolve("foot.l")) + reference.Position(reference.Resolve("foot.r"))) * .5f;
            menuFeet = meshFeet;
            menuHeight = Vector3.Distance(meshFeet, headSource);
            Vector3 animationFeet = (data.Bones[leftFoot].Position + data.Bones[rightFoot].Position) * .5f;
            // Example: mesh feet-to-head 1.6 over animation feet-to-head 0.8 gives scale 2.
            float scale = Vector3.Distance(meshFeet, headSource) / Vector3.Distance(animationFeet, data.Bones[head].Position);
            bodyScale = scale;
            if (scale < .1f || scale > 10f) throw new InvalidOperationException("Unexpected Railgunner skeleton scale: " + scale);
            // Right axis from the thigh-to-thigh vector crossed with the spine; when these are
            // parallel or coincident the cross product is near zero and forward is used instead.
            Vector3 refRightSide = Vector3.Cross(reference.Position(reference.Resolve("thigh.r")) - reference.Position(reference.Resolve("thigh.l")), headSource - pelvisSource).normalized;
            if (refRightSide.sqrMagnitude < .5f) refRightSide = Vector3.forward;
            Quaternion root0 = ReferencePose.Frame(headSource - pelvisSource, refRightSide);
            menuAlignment = root0;
            // Scales about the source pelvis and moves it onto the reference pelvis.
            fallback = Matrix4x4.TRS(pelvisSource, root0, Vector3.one * scale) * Matrix4x4.Translate(-data.Bones[pelvis].Position);
            for (int i = 0; i < count; i++)
            {
                var bone = data.Bones[i];
                // Proxies take the model's layer and are parented without keeping world position.
                var go = new GameObject("TRG_" + i + "_" + bone.Name); go.layer = model.gameObject.layer; go.transform.SetParent(container, false);
                Bones[i] = go.transform;
                string semantic = string.IsNullOrEmpty(bone.Semantic) ? null : reference.Resolve(bone.Semantic);
                Vector3 direction = Vector3.up; int next = Next(i); if (next >= 0) direction = data.Bones[next].Position - bone.Position;
                // Only bones with a resolved semantic get a limb-aimed bind frame; the rest stay
                // axis-aligned.
                Quaternion frame = semantic != null ? ReferencePose.Frame(direction, Vector3.forward) : Quaternion.identity;
                sourceInverse[i] = Matrix4x4.TRS(bone.Position, frame, Vector3.one).inverse; tail[i] = Quaternion.Inverse(frame) * (next >= 0 ? data.Bones[next].Position - bone.Position : Vector3.down * .035f); if (tail[i].sqrMagnitude < 1e-5f) tail[i] = Vector3.down * .035f;
                if (semantic != null && targets.ContainsKey(semantic))
                {
                    drivers[i] = targets[semantic];
                    targetInverse[i] = reference.Rest[semantic].inverse;
                    MappedCount++;
                    // The bind segment runs to the next bone's target when it maps to a different
                    // target; otherwise it falls back to the source direction in the body frame.
                    string targetNext = next >= 0 ? reference.Resolve(data.Bones[next].Semantic) : null;
                    Vector3 segment = headSource - pelvisSource;
                    if (targetNext != null && targetNext != semantic) segment = reference.Position(targetNext) - reference.Position(semantic);
                    else
                    {
                        segment = root0 * direction;
                        // A mapped joint with an unmapped child (e.g. fingertips)
                        // needs a segment, not the final orientation of the limb.
                        int ancestor = bone.Parent;
                        while (ancestor >= 0 && string.IsNullOrEmpty(data.Bones[ancestor].Semantic)) ancestor = data.Bones[ancestor].Parent;
                        // Pelvis and head keep the body-frame direction; other joints continue
                        // their mapped parent's segment, ignored when under 1 cm long.
                        if (ancestor >= 0 && bone.Semantic != "pelvis" && bone.Semantic != "head")
                        {
                            string parentTarget = reference.Resolve(data.Bones[ancestor].Semantic);
                            if (parentTarget != null && parentTarget != semantic)
                            {
                                Vector3 local = reference.Position(semantic) - reference.Position(parentTarget);
                                if (local.sqrMagnitude > .0001f) segment = local;
                            }
                        }
                    }
                    Quaternion bindFrame = ReferencePose.Frame(segment, refRightSide);
                    // The pelvis uses the body frame directly so the retargeted hips share
                    // menuAlignment.
                    if (bone.Semantic == "pelvis") bindFrame = root0;
                    targetBind[i] = Matrix4x4.TRS(reference.Position(semantic), bindFrame, Vector3.one * scale);
                }
            }
            for (int i = 0; i < count; i++)
            {
                // Walks up past unmapped ancestors to the nearest one with a driver.
                int p = data.Bones[i].Parent; while (p >= 0 && !drivers[p]) p = data.Bones[p].Parent;
                retargetParent[i] = i == pelvisIndex ? -1 : p >= 0 ? p : pelvisIndex;
            }
            InitIdle();
            // The rest pass runs with groundOffset still zero, so the feet measured next are
            // unshifted.
            UpdatePose(0f, true);
            // Apply one foot-grounding offset.
            Vector3 avg = (pose[leftFoot].GetColumn(3) + pose[rightFoot].GetColumn(3)) * .5f;
            // Example: reference feet at y 0 and rest feet at y 0.04 give an offset of -0.04. It
            // applies from the next UpdatePose, since the rest pose is not recomputed.
            groundOffset = Vector3.up * (meshFeet.y - avg.y);
            int middle = Index("middle1.r");
            // Grip is 45% of the way from the right hand toward middle1.r, or the hand itself when
            // that bone is absent.
            Vector3 gripTarget = middle >= 0 ? Vector3.Lerp(data.Bones[rightHandIndex].Position, data.Bones[middle].Position, .45f) : data.Bones[rightHandIndex].Position;
            rightGripLocal = sourceInverse[rightHandIndex].MultiplyPoint3x4(gripTarget);
            Plugin.Log.LogInfo("Trigger proportions: uniform scale " + bodyScale + ", ground offset " + groundOffset.y + "; source limb lengths retained.");
        }
        /// <summary>
        /// Linear, case-sensitive search returning the first match, or -1.
        /// </summary>
        int Index(string semantic)
        {
            for (int i = 0; i < data.Bones.Length; i++) if (data.Bones[i].Semantic == semantic) return i;
            return -1;
        }
        /// <summary>
        /// Chooses the bone a joint's frame aims at: the next joint of its named chain when that
        /// exists. Otherwise it takes the first child further than 1.5 cm away whose name lacks the
        /// listed character, or -1.
        /// </summary>
        int Next(int i)
        {
            string s = data.Bones[i].Semantic;
            string next = null;
            if (s == "pelvis") next = "head"; else if (s == "stomach") next = "chest"; else if (s == "chest") next = "neck"; else if (s == "neck") next = "head";
            else if (s.StartsWith("clavicle.")) next = s.Replace("clavicle", "upper_arm");
            else if (s.StartsWith("upper_arm.")) next = s.Replace("upper_arm", "lower_arm"); else if (s.StartsWith("lower_arm.")) next = s.Replace("lower_arm", "hand");
            else if (s.StartsWith("hand.")) next = s.Replace("hand", "middle1");
            else if (s.StartsWith("thigh.")) next = s.Replace("thigh", "calf"); else if (s.StartsWith("calf.")) next = s.Replace("calf", "foot"); else if (s.StartsWith("foot.")) next = s.Replace("foot", "toe");
            if (next != null) { int n = Index(next); if (n >= 0) return n; }
            for (int j = 0; j < data.Bones.Length; j++) if (data.Bones[j].Parent == i && !data.Bones[j].Name.Contains("錘") && Vector3.Distance(data.Bones[i].Position, data.Bones[j].Position) > .015f) return j;
            return -1;
        }
        internal void Update(float dt) { UpdatePose(dt, false); }
        internal Matrix4x4 ApplyMenuPose(MenuPoseData menu, Vector3 displayOffset, float displayScale)
        {
            // Places menu.AnkleCenter at menuFeet plus displayOffset, aligned with the body and
            // scaled by bodyScale times displayScale.
            Matrix4x4 worldPose = Matrix4x4.TRS(menuFeet + displayOffset, menuAlignment, Vector3.one * (bodyScale * displayScale)) * Matrix4x4.Translate(-menu.AnkleCenter);
            bool idle = Plugin.MenuIdleMotion.Value && Plugin.MenuIdleAmplitude.Value > 0f;
            int n = Bones.Length;
            if (idleWorld == null || idleWorld.Length != n) idleWorld = new Matrix4x4[n];
            if (idle) UpdateIdle(menu, Plugin.MenuIdleAmplitude.Value);
            // Each bone takes the product of the idle deltas of every IdleJoint in its ancestry,
            // applied on top of its menu deformation.
            for (int i = 0; i < n; i++) idleWorld[i] = idle ? idleCombined[idleMask[i]] * menu.Deformations[i] : menu.Deformations[i];
            // GunCheck edits idleWorld (gaze and IK), so it must run after idleWorld is filled and
            // before pose is written.
            var rifle = GunCheck(menu, idle);
            for (int i = 0; i < n; i++) { pose[i] = worldPose * idleWorld[i] * sourceInverse[i].inverse; ReferencePose.Assign(Bones[i], pose[i]); }
            // When no inspection is running, rifle equals menu.Weapon and this reduces to
            // worldPose.
            return worldPose * rifle * menu.Weapon.inverse;
        }
        /// <summary>
        /// Flat (seconds, degrees) pairs read by Keys.
        /// </summary>
        static readonly float[] RollKeys = { 1.2f, 0f, 2f, -40f, 2.9f, -40f, 3.6f, 15f, 4.2f, 0f };
        static readonly float[] TiltKeys = { 1.2f, 0f, 2.4f, 10f, 3.4f, -5f, 4.4f, 0f };
        static readonly string[] IdleJoints = { "stomach", "chest", "neck", "head", "clavicle.l", "clavicle.r" };
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Smoothstep between neighbouring keys and held before the first and after the last.
        /// Example: RollKeys at t 1.6 lies halfway between (1.2, 0) and (2, -40), giving -20.
        /// </summary>
        static float Keys(float t, float[] k)
        {
            if (t <= k[0]) return k[1];
            for (int i = 0; i + 3 < k.Length; i += 2) if (t <= k[i + 2]) return Mathf.Lerp(k[i + 1], k[i + 3], Smooth((t - k[i]) / (k[i + 2] - k[i])));
            return k[k.Length - 1];
        }
        /// <summary>
        /// Builds a frame and contact point for each palm from the hand, middle, index and pinky
        /// bones. If any is missing on either side, palmFrame is null and the inspection never
        /// runs.
        /// </summary>
        void InitPalms()
        {
            palmFrame = new Quaternion[2]; palmContact = new Vector3[2];
            for (int k = 0; k < 2; k++)
            {
                string s = k == 0 ? "r" : "l";
                int hand = Index("hand." + s), middle = Index("middle1." + s), index = Index("index1." + s), pinky = Index("pinky1." + s);
                if (hand < 0 || middle < 0 || index < 0 || pinky < 0) { palmFrame = null; return; }
                Vector3 fingerAxis = data.Bones[middle].Position - data.Bones[hand].Position;
                Vector3 span = data.Bones[index].Position - data.Bones[pinky].Position;
                // The cross product mirrors between hands, so the left normal is negated to match.
                Vector3 palm = Vector3.Cross(fingerAxis, span).normalized * (k == 1 ? -1f : 1f);
                palmFrame[k] = Quaternion.LookRotation(fingerAxis, palm);
                // a slightly closed fist spans from the digit base to the
                // second knuckle; the dorsum is offset along the palm normal.
                palmContact[k] = fingerAxis * .45f + palm * (k == 1 ? .014f : .012f);
            }
        }
        /// <summary>
        /// Returns the hand rotation that turns the palm frame onto the desired wrist orientation
        /// in rifle space, and the position that lands the palm contact on the grip.
        /// </summary>
        void HandOn(int k, Vector3 grip, Quaternion rifle, out Vector3 position, out Quaternion rotation)
        {
            Quaternion wrist = rifle * (k == 0
                ? Quaternion.LookRotation(Vector3.forward, -Vector3.right)
                : ReloadGesture.HoldPalm);
            rotation = wrist * Quaternion.Inverse(palmFrame[k]);
            position = grip - rotation * palmContact[k];
        }
        /// <summary>
        /// Turns every bone under the given IdleJoint bit by a fraction of the rotation from the
        /// joint's forward toward the target, pivoting on the joint; horizontal limits this to yaw.
        /// </summary>
        void LookToward(int bone, int maskBit, Vector3 target, float share, bool horizontal)
        {
            if (bone < 0 || share <= 0f) return;
            var now = idleWorld[bone];
            Vector3 where = now.MultiplyPoint3x4(data.Bones[bone].Position);
            Vector3 ahead = now.rotation * Vector3.forward;
            Vector3 want = target - where;
            if (horizontal) { ahead.y = 0f; want.y = 0f; }
            if (ahead.sqrMagnitude < 1e-8f || want.sqrMagnitude < 1e-8f) return;
            var turn = About(where, Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(ahead, want), share));
            for (int n = 0; n < idleWorld.Length; n++)
                if ((idleMask[n] & (1 << maskBit)) != 0) idleWorld[n] = turn * idleWorld[n];
        }
        /// <summary>
        /// Runs the rifle inspection on a timer: first start 4 s after idle motion begins, each run
        /// lasting GunCheckLength, then another start 9 to 14 s later. With no inspection running,
        /// idle hands are pinned to their menu positions.
        /// </summary>
        Matrix4x4 GunCheck(MenuPoseData menu, bool idle)
        {
            Matrix4x4 rifle = menu.Weapon;
            Vector3 rear = rifle.MultiplyPoint3x4(RifleGrip.RearContact);
            if (palmFrame == null && idle) InitPalms();
            float now = Time.unscaledTime, t = -1f;
            if (idle && palmFrame != null && Plugin.MenuGunCheck.Value)
            {
                if (nextGunCheck < 0f) nextGunCheck = now + 4f;
                if (gunCheckStart < 0f && now >= nextGunCheck) gunCheckStart = now;
                if (gunCheckStart >= 0f)
                {
                    t = now - gunCheckStart;
                    if (t > GunCheckLength)
                    {
                        gunCheckStart = -1f;
                        nextGunCheck = now + 9f + (float)idleRandom.NextDouble() * 5f;
                        t = -1f;
                    }
                }
            }
            if (t < 0f)
            {
                // Pinning undoes the torso sway on the arms so the hands stay on the rifle.
                if (idle) { PinHand(menu, 'r'); PinHand(menu, 'l'); }
                return rifle;
            }
            // Rifle scale is the length of its first basis column, so the raised pose keeps it.
            float scale = ((Vector3)rifle.GetColumn(0)).magnitude;
            Quaternion rest = rifle.rotation;
            // Blend weight y rises over 0 to 1.2 s, holds until 4.6 s, and falls back to 0 by 5.8
            // s.
            float y = t < 4.6f ? Smooth(t / 1.2f) : 1f - Smooth((t - 4.6f) / 1.2f);
            Quaternion vertical = Quaternion.LookRotation(new Vector3(-.74f, .26f, .62f).normalized, Vector3.up)
                * Quaternion.AngleAxis(Keys(t, RollKeys), Vector3.forward)
                * Quaternion.AngleAxis(-Keys(t, TiltKeys), Vector3.right);
            Quaternion rot = Quaternion.Slerp(rest, vertical, y);
            // Rear contact travels toward a fixed raised point along a 6 cm arc hump.
            Matrix4x4 riflePose = Matrix4x4.TRS(Vector3.Lerp(rear, new Vector3(.19f, 1.36f, .1f), y) + Vector3.up * (Mathf.Sin(Mathf.PI * y) * .06f), rot, Vector3.one * scale)
                    * Matrix4x4.Translate(-RifleGrip.RearContact);
            Vector3 shotRear = riflePose.MultiplyPoint3x4(RifleGrip.RearContact);
            Vector3 shotFront = riflePose.MultiplyPoint3x4(RifleGrip.SupportContact);
            Vector3 weaponMid = (shotRear + shotFront) * .5f;
            // The chest turns a quarter of the way toward the rifle, yaw only; the head turns 70%
            // of the way, freely.
            LookToward(idleJointIndex[1], 1, weaponMid, .25f * y, true);
            LookToward(idleJointIndex[3], 3, weaponMid, .7f * y, false);
            // The right hand attaches over 0.6 s and holds until 5.2 s. The support hand starts at
            // 0.35 s, attaches by 1.1 s and releases from 4.6 s.
            float rearCheck = t < 4.6f ? Smooth(t / .6f) : 1f - Smooth((t - 5.2f) / .6f);
            float supportCheck = t < 4.6f ? Smooth((t - .35f) / .75f) : 1f - Smooth((t - 4.6f) / .7f);
            for (int k = 0; k < 2; k++)
            {
                char side = k == 0 ? 'r' : 'l';
                int hand = Index("hand." + side);
                // palmFrame being non-null guarantees both hand indices exist.
                Vector3 fromP = menu.Deformations[hand].MultiplyPoint3x4(data.Bones[hand].Position);
                Quaternion fromR = menu.Deformations[hand].rotation;
                Vector3 toP;
                Quaternion toR;
                HandOn(k, k == 0 ? shotRear : shotFront, rot, out toP, out toR);
                float share = k == 0 ? rearCheck : supportCheck;
                PinHand(menu, side, Vector3.Lerp(fromP, toP, share), Quaternion.Slerp(fromR, toR, share));
            }
            return riflePose;
        }
        /// <summary>
        /// idleMask[i] sets bit k when IdleJoints[k] is bone i or an ancestor; a bone under the
        /// head gets bits 0 to 3, giving mask 15.
        /// </summary>
        void InitIdle()
        {
            int count = data.Bones.Length;
            idleJointIndex = new int[IdleJoints.Length];
            for (int k = 0; k < IdleJoints.Length; k++) idleJointIndex[k] = Index(IdleJoints[k]);
            idleMask = new int[count];
            for (int i = 0; i < count; i++)
            {
                int mask = 0;
                for (int node = i; node >= 0; node = data.Bones[node].Parent)
                    for (int k = 0; k < IdleJoints.Length; k++)
                        if (idleJointIndex[k] == node) mask |= 1 << k;
                idleMask[i] = mask;
            }
            armLevelL = ArmLevels('l'); armLevelR = ArmLevels('r');
        }
        /// <summary>
        /// Level 3 marks the hand and its subtree, 2 the rest of the forearm subtree, 1 the rest of
        /// the upper arm subtree and 0 everything else; PinHand uses the levels to decide which IK
        /// rotations apply.
        /// </summary>
        int[] ArmLevels(char side)
        {
            int count = data.Bones.Length;
            int upper = Index("upper_arm." + side), lower = Index("lower_arm." + side), hand = Index("hand." + side);
            int[] levels = new int[count];
            for (int i = 0; i < count; i++)
            {
                for (int node = i; node >= 0; node = data.Bones[node].Parent)
                {
                    if (node == hand) { levels[i] = 3; break; }
                    if (node == lower) levels[i] = Mathf.Max(levels[i], 2);
                    if (node == upper) levels[i] = Mathf.Max(levels[i], 1);
                }
            }
            return levels;
        }
        /// <summary>
        /// A 4.6 s cycle that eases 0 to 1 over the first 40% (inhale) and back over the remaining
        /// 60%.
        /// </summary>
        static float Breath(float t)
        {
            float u = Mathf.Repeat(t / 4.6f, 1f);
            float inOut = u < .4f ? u / .4f : 1f - (u - .4f) / .6f;
            return .5f - .5f * Mathf.Cos(Mathf.PI * inOut);
        }
        /// <summary>
        /// Rotation r about pivot rather than the origin.
        /// </summary>
        static Matrix4x4 About(Vector3 pivot, Quaternion r)
        {
            return Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(r) * Matrix4x4.Translate(-pivot);
        }
        /// <summary>
        /// Builds one rotation about each IdleJoint's posed position, scaled by amplitude, then
        /// precomputes all 64 products for ApplyMenuPose.
        /// </summary>
        void UpdateIdle(MenuPoseData menu, float amplitude)
        {
            // dt is capped at 50 ms so a long frame cannot destabilise the gaze spring.
            float t = Time.unscaledTime + idlePhase, dt = Mathf.Clamp(Time.unscaledDeltaTime, 0f, .05f);
            if (Time.unscaledTime >= nextLook)
            {
                // A new gaze target every 2.5 to 5 s within ±6° yaw and ±2.5° pitch.
                lookTargetYaw = (float)(idleRandom.NextDouble() * 12.0 - 6.0); lookTargetPitch = (float)(idleRandom.NextDouble() * 5.0 - 2.5);
                nextLook = Time.unscaledTime + 2.5f + (float)idleRandom.NextDouble() * 2.5f;
            }
            // Stiffness 49 with damping 14 is a critically damped spring (14 = 2·√49), so the gaze
            // settles without overshoot.
            lookYawVel += (49f * (lookTargetYaw - lookYaw) - 14f * lookYawVel) * dt; lookYaw += lookYawVel * dt;
            lookPitchVel += (49f * (lookTargetPitch - lookPitch) - 14f * lookPitchVel) * dt; lookPitch += lookPitchVel * dt;
            float breath = Breath(t), roll = breath * 2f - 1f;
            float slow = Mathf.Sin(2f * Mathf.PI * t / 9.3f + .4f), drift = Mathf.Sin(2f * Mathf.PI * t / 13.1f + 1.3f);
            // Degrees about the bone's right, up and forward axes for stomach, chest, neck and
            // head, in that order.
            var euler = new[] { new Vector3(roll * .35f, drift * .6f, slow * .9f), new Vector3(roll * 1f, drift * .35f, -slow * .35f),
                new Vector3(-roll * .5f + lookPitch * .35f, lookYaw * .4f, 0f), new Vector3(lookPitch * .65f, lookYaw * .6f, -slow * .3f) };
            for (int k = 0; k < IdleJoints.Length; k++)
            {
                int i = idleJointIndex[k];
                if (i < 0) { idleDelta[k] = Matrix4x4.identity; continue; }
                Matrix4x4 m = menu.Deformations[i];
                Vector3 pivot = m.MultiplyPoint3x4(data.Bones[i].Position);
                // Clavicles rise with the breath by up to 1.2° times amplitude, about a horizontal
                // axis across the shoulder-to-upper-arm line.
                if (k >= 4)
                {
                    int upper = Index(k == 4 ? "upper_arm.l" : "upper_arm.r");
                    Vector3 axis = Vector3.Cross(upper >= 0 ? menu.Deformations[upper].MultiplyPoint3x4(data.Bones[upper].Position) - pivot : Vector3.right, Vector3.up);
                    idleDelta[k] = axis.sqrMagnitude > 1e-8f ? About(pivot, Quaternion.AngleAxis(breath * 1.2f * amplitude, axis.normalized)) : Matrix4x4.identity;
                    continue;
                }
                Vector3 angles = euler[k] * amplitude;
                Vector3 boneUp = m.MultiplyVector(Vector3.up), boneRight = m.MultiplyVector(Vector3.right), boneForward = m.MultiplyVector(Vector3.forward);
                Quaternion r = Quaternion.AngleAxis(angles.y, boneUp.normalized) * Quaternion.AngleAxis(angles.x, boneRight.normalized) * Quaternion.AngleAxis(angles.z, boneForward.normalized);
                idleDelta[k] = About(pivot, r);
            }
            // Deltas multiply in IdleJoints order, so later joints apply first to a point. Each
            // delta pivots on the unperturbed pose, so inner joints must act before outer ones
            // move them.
            for (int mask = 0; mask < 64; mask++)
            {
                Matrix4x4 combined = Matrix4x4.identity;
                for (int k = 0; k < IdleJoints.Length; k++) if ((mask & (1 << k)) != 0) combined = combined * idleDelta[k];
                idleCombined[mask] = combined;
            }
        }
        /// <summary>
        /// Keeps the hand at its un-idled menu position and rotation.
        /// </summary>
        void PinHand(MenuPoseData menu, char side)
        {
            int hand = Index("hand." + side);
            if (hand < 0) return;
            PinHand(menu, side, menu.Deformations[hand].MultiplyPoint3x4(data.Bones[hand].Position), menu.Deformations[hand].rotation);
        }
        /// <summary>
        /// Analytic two-bone IK: the upper arm swings about the shoulder to place the elbow, the
        /// forearm swings about the elbow to reach the target, then the hand turns about the target
        /// to match targetRotation. It returns without change when a segment has zero length, the
        /// target sits on the shoulder, or the elbow lies on the shoulder-target line.
        /// </summary>
        void PinHand(MenuPoseData menu, char side, Vector3 target, Quaternion targetRotation)
        {
            int upper = Index("upper_arm." + side), lower = Index("lower_arm." + side), hand = Index("hand." + side);
            if (upper < 0 || lower < 0 || hand < 0) return;
            int[] level = side == 'l' ? armLevelL : armLevelR;
            Vector3 shoulder = idleWorld[upper].MultiplyPoint3x4(data.Bones[upper].Position);
            Vector3 elbowAnchor = idleWorld[lower].MultiplyPoint3x4(data.Bones[lower].Position);
            Vector3 wristAnchor = idleWorld[hand].MultiplyPoint3x4(data.Bones[hand].Position);
            float a = Vector3.Distance(shoulder, elbowAnchor), b = Vector3.Distance(elbowAnchor, wristAnchor);
            // Out-of-reach targets are pulled 1 mm inside full extension.
            if ((target - shoulder).magnitude > a + b - 1e-3f) target = shoulder + (target - shoulder).normalized * (a + b - 1e-3f);
            Vector3 dir = target - shoulder;
            if (a < 1e-5f || b < 1e-5f || dir.sqrMagnitude < 1e-10f) return;
            Vector3 u = dir.normalized;
            float reach = Mathf.Clamp(dir.magnitude, Mathf.Abs(a - b) + 1e-4f, a + b - 1e-4f);
            // Keeps the existing bend plane by using the current elbow's offset perpendicular to
            // the shoulder-target line.
            Vector3 bendDirection = elbowAnchor - shoulder - u * Vector3.Dot(elbowAnchor - shoulder, u);
            if (bendDirection.sqrMagnitude < 1e-10f) return;
            bendDirection.Normalize();
            // Law of cosines; with a = b = 0.3 and reach 0.3, cos is 0.5, so the upper arm sits
            // 60° off the target line.
            float cosShoulder = Mathf.Clamp((a * a + reach * reach - b * b) / (2f * a * reach), -1f, 1f);
            Vector3 elbow = shoulder + u * (a * cosShoulder) + bendDirection * (a * Mathf.Sqrt(1f - cosShoulder * cosShoulder));
            Matrix4x4 toward = About(shoulder, Quaternion.FromToRotation(elbowAnchor - shoulder, elbow - shoulder));
            Vector3 wrist = toward.MultiplyPoint3x4(wristAnchor);
            Matrix4x4 fore = About(elbow, Quaternion.FromToRotation(wrist - elbow, target - elbow));
            Quaternion currentHand = (fore * toward * idleWorld[hand]).rotation;
            Quaternion wristAdjust = targetRotation * Quaternion.Inverse(currentHand);
            Matrix4x4 twist = About(target, wristAdjust);
            // Level 1 bones take the shoulder swing, level 2 add the elbow swing, and level 3 add
            // the wrist twist.
            for (int i = 0; i < idleWorld.Length; i++)
            {
                int l = level[i];
                if (l == 0) continue;
                Matrix4x4 add = toward * idleWorld[i];
                if (l >= 2) add = fore * add;
                // applied last so the twist keeps the hand's finished FK pose
                if (l >= 3) add = twist * add;
                idleWorld[i] = add;
            }
        }
        /// <summary>
        /// Rest evaluates from the bind matrices; otherwise every mapped bone follows its driver's
        /// current world matrix relative to its reference rest.
        /// </summary>
        void UpdatePose(float dt, bool rest)
        {
            pelvisDelta = rest ? Matrix4x4.identity
                : root.worldToLocalMatrix * drivers[pelvisIndex].localToWorldMatrix * targetInverse[pelvisIndex];
            Array.Clear(evaluated, 0, evaluated.Length);
            for (int i = 0; i < Bones.Length; i++) Evaluate(i, Mathf.Clamp(dt, 0f, .033f), rest);
            // A rest pass resets physics; a positive dt steps it with the unclamped dt, and a zero
            // dt only reapplies its state.
            if (physics != null) { if (rest) physics.Reset(); else if (dt > 0f) physics.Step(this, dt); else physics.Apply(this); }
        }
        internal Matrix4x4 SourceToModel(int bone) { return pose[bone] * sourceInverse[bone]; }
        internal Transform Root { get { return root; } }
        internal Quaternion Alignment { get { return menuAlignment; } }
        // Rotate the residual from the source rest pose onto a new world
        // direction, without disturbing the retargeted parent or any scale.
        internal void AimSecondary(int i, Vector3 restAim, Vector3 simAim, bool hasRoll, Vector3 restRoll, Vector3 simRoll)
        {
            int parent = data.Bones[i].Parent;
            // The pose bone i would have if it rigidly followed its parent, as Evaluate gives
            // unmapped bones.
            Matrix4x4 origin = pose[parent] * sourceInverse[parent] * sourceInverse[i].inverse;
            Matrix4x4 rest = origin * sourceInverse[i];
            Vector3 pivot = origin.GetColumn(3);
            Vector3 from = rest.MultiplyPoint3x4(restAim) - pivot, to = simAim - pivot;
            // With roll, both aim and roll axes are matched; without it, the shortest rotation is
            // used; degenerate vectors give no turn.
            Quaternion delta = from.sqrMagnitude < 1e-12f || to.sqrMagnitude < 1e-12f
                ? Quaternion.identity
                : hasRoll
                    ? Quaternion.LookRotation(to, simRoll - pivot) * Quaternion.Inverse(Quaternion.LookRotation(from, rest.MultiplyPoint3x4(restRoll) - pivot))
                    : Quaternion.FromToRotation(from, to);
            pose[i] = About(pivot, delta) * origin;
            ReferencePose.Assign(Bones[i], pose[i]);
        }
        /// <summary>
        /// Recursive and memoized, so parents are always computed first whatever the array order.
        /// </summary>
        void Evaluate(int i, float dt, bool rest)
        {
            if (evaluated[i]) return;
            var bone = data.Bones[i];
            Matrix4x4 m;
            if (drivers[i])
            {
                // Driver rotation relative to its rest, carried onto the bind frame; only the
                // rotation of this product is kept.
                m = rest ? targetBind[i] : root.worldToLocalMatrix * drivers[i].localToWorldMatrix * targetInverse[i] * targetBind[i];
                Vector3 position;
                // Only the pelvis takes a position from its driver, plus the ground offset.
                if (i == pelvisIndex) position = (Vector3)m.GetColumn(3) + groundOffset;
                else
                {
                    int parent = retargetParent[i];
                    Evaluate(parent, dt, rest);
                    // Other mapped bones keep their source offset from the retarget parent, scaled
                    // by bodyScale, so source limb lengths survive.
                    position = (pose[parent] * sourceInverse[parent]).MultiplyPoint3x4(bone.Position);
                }
                m = Matrix4x4.TRS(position, m.rotation, Vector3.one * bodyScale);
            }
            else if (bone.Parent >= 0)
            {
                Evaluate(bone.Parent, dt, rest);
                // Unmapped children follow their parent rigidly with their source offset.
                m = pose[bone.Parent] * sourceInverse[bone.Parent] * sourceInverse[i].inverse;
            }
            else m = Matrix4x4.Translate(groundOffset) * pelvisDelta * fallback * sourceInverse[i].inverse;
            pose[i] = m; ReferencePose.Assign(Bones[i], m);
            evaluated[i] = true;
        }
    }
}
