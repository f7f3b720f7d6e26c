/*
 * Runs a fixed 60 Hz position-based simulation of particle chains in groups 1 and 2: Verlet
 * integration plus XPBD-style compliant links, which Step switches on per group through
 * Plugin.HairMotion and Plugin.CapeMotion. Load builds an instance from a binary file whose
 * particle groups must match the body's bone Secondary values. Each Step computes animated
 * targets, turns root motion into inertial and turn-lag offsets, and runs up to four Simulate
 * substeps. Angle limits, tethers and collisions then run once, and the last two substep states
 * are blended before Apply aims the bones. The per-particle arrays are shared by every pass, and
 * Reset makes the next Step snap all particles to their targets.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace TriggerRailgunner
{
    // Fixed-rate, position-based secondary dynamics for hair and cape chains.
    internal sealed class SecondaryPhysics
    {
        /// <summary>
        /// Fixed substep length in seconds; the integrator and constraint terms use it instead of
        /// the frame delta.
        /// </summary>
        private const float H = 1f / 60f;
        private readonly int iterations;
        private readonly float spring, friction;
        /// <summary>
        /// Per-group tuning indexed by particle Group, which is 1 or 2; slot 0 is never filled from
        /// the file.
        /// </summary>
        private readonly float[] gravity = new float[3], damping = new float[3], inertia = new float[3];
        private readonly float[] turnLag = new float[3], wind = new float[3], maxAngle = new float[3];
        private readonly bool[] groupOn = new bool[3];
        private readonly Particle[] parts;
        /// <summary>
        /// Targets and LimitAngles walk particles in this sequence and read the parent's value from
        /// the same pass, so listing parents before children lets each child build on its parent's
        /// result.
        /// </summary>
        private readonly int[] order;
        private readonly Link[] links;
        private readonly Capsule[] capsules;
        /// <summary>
        /// Per-particle lists of capsule indices that Collide skips for that particle.
        /// </summary>
        private readonly int[][] ignore;
        private readonly float capeRadius;
        private readonly int chestBone;
        /// <summary>
        /// particleOfBone maps a bone to its non-tail particle or -1; boneOrder lists the bones
        /// that have one, in ascending bone index.
        /// </summary>
        private readonly int[] capeParticles, longHair, boneOrder, particleOfBone;
        /// <summary>
        /// x and prev are the current and previous substep positions, and their difference is the
        /// velocity. from is the state before the last substep; anim and rigid are the targets;
        /// contact sums collision normals; shown is the interpolated output; before is a snapshot
        /// taken ahead of the once-per-frame corrections.
        /// </summary>
        private readonly Vector3[] x, prev, anim, rigid, contact, from, shown, before;
        /// <summary>
        /// Accumulated multiplier per link, cleared at the start of every substep.
        /// </summary>
        private readonly float[] lambda;
        private readonly Vector3[] colA, colB;
        private readonly float[] colR;
        private bool started;
        private float accumulator;
        private Vector3 lastWorldPos, lastWorldVel, omegaSmooth, omegaPrev;
        private Quaternion lastWorldRot = Quaternion.identity;
        /// <summary>
        /// Per-group offset built from root acceleration and carried across frames, then bled into
        /// particles a little each frame.
        /// </summary>
        private readonly Vector3[] pending = new Vector3[3];

        private SecondaryPhysics(BinaryReader r, int boneCount)
        {
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TRGPHYS3") throw new InvalidDataException("Wrong physics format");
            // The iteration count from the file is clamped to 1..16.
            iterations = Mathf.Clamp(r.ReadInt32(), 1, 16);
            spring = r.ReadSingle();
            friction = r.ReadSingle();
            // Only groups 1 and 2 carry parameters, six floats each in this order.
            for (int g = 1; g <= 2; g++)
            {
                damping[g] = r.ReadSingle(); inertia[g] = r.ReadSingle();
                turnLag[g] = r.ReadSingle(); wind[g] = r.ReadSingle();
                maxAngle[g] = r.ReadSingle(); gravity[g] = r.ReadSingle();
            }

            int n = Count(r, 4096);
            parts = new Particle[n];
            particleOfBone = new int[boneCount];
            for (int i = 0; i < boneCount; i++) particleOfBone[i] = -1;
            for (int i = 0; i < n; i++)
            {
                var p = new Particle();
                p.Bone = Index(r.ReadInt32(), boneCount);
                p.Tail = r.ReadByte() != 0;
                p.Fixed = r.ReadByte() != 0;
                p.Group = r.ReadByte();
                p.LongHair = r.ReadByte() != 0;
                if (p.Group < 1 || p.Group > 2) throw new InvalidDataException("Bad particle group");
                p.Rest = V3(r);
                p.Radius = r.ReadSingle();
                p.Shape = r.ReadSingle();
                p.Follow = r.ReadSingle();
                p.Carrier = Index(r.ReadInt32(), boneCount);
                p.Anchor = r.ReadInt32();
                p.Parent = r.ReadInt32();
                p.Aim1 = r.ReadInt32();
                p.Aim2 = r.ReadInt32();
                p.Tether = r.ReadSingle();
                p.Drape = V3(r);
                parts[i] = p;
                // Tail particles are not mapped to a bone; if two non-tail particles name the same
                // bone, the later one wins.
                if (!p.Tail) particleOfBone[p.Bone] = i;
            }
            for (int i = 0; i < n; i++)
            {
                var p = parts[i];
                // Cross-references are checked only after every particle is read, because they may
                // point forward; Anchor must be valid, and Parent may be -1 for a chain root.
                if (p.Anchor < 0 || p.Anchor >= n || p.Parent < -1 || p.Parent >= n) throw new InvalidDataException("Bad chain data");
                // Only non-tail particles drive a bone and need aim data; Aim2 of -1 means no roll
                // target.
                if (!p.Tail && ((p.Aim1 < 0 || p.Aim1 >= n) || p.Aim2 < -1 || p.Aim2 >= n)) throw new InvalidDataException("Bad aim");
            }

            int orderCount = Count(r, n);
            // The order list must have exactly one entry per particle, each range-checked.
            if (orderCount != n) throw new InvalidDataException("Bad order");
            order = new int[orderCount];
            for (int i = 0; i < orderCount; i++) order[i] = Index(r.ReadInt32(), n);

            int linkCount = Count(r, 100000);
            links = new Link[linkCount];
            for (int i = 0; i < linkCount; i++)
                links[i] = new Link { A = Index(r.ReadInt32(), n), B = Index(r.ReadInt32(), n), Rest = r.ReadSingle(), Compliance = r.ReadSingle(), Unilateral = r.ReadByte() != 0 };

            int capsuleCount = Count(r, 4096);
            capsules = new Capsule[capsuleCount];
            for (int i = 0; i < capsuleCount; i++)
                capsules[i] = new Capsule { Bone = Index(r.ReadInt32(), boneCount), A = V3(r), B = V3(r), Radius = r.ReadSingle() };
            ignore = new int[n][];
            for (int i = 0; i < n; i++)
            {
                // Each ignore list may hold at most as many entries as there are capsules.
                int m = Count(r, capsuleCount);
                ignore[i] = new int[m];
                for (int j = 0; j < m; j++) ignore[i][j] = Index(r.ReadInt32(), capsuleCount);
            }
            capeRadius = r.ReadSingle();
            chestBone = Index(r.ReadInt32(), boneCount);
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected physics data");

            // Counts first and then fills, so each index array has exactly the right size.
            int capeCount = 0, hairCount = 0, drivenBoneCount = 0;
            foreach (var p in parts)
            {
                if (p.Group == 2) capeCount++;
                if (p.LongHair && !p.Fixed) hairCount++;
                if (!p.Tail) drivenBoneCount++;
            }
            capeParticles = new int[capeCount];
            longHair = new int[hairCount];
            boneOrder = new int[drivenBoneCount];
            {
                int a = 0, b = 0, c = 0;
                for (int i = 0; i < n; i++)
                {
                    if (parts[i].Group == 2) capeParticles[a++] = i;
                    // Fixed long-hair particles are left out because HairVsCape only moves free
                    // ones.
                    if (parts[i].LongHair && !parts[i].Fixed) longHair[b++] = i;
                }
                for (int bone = 0; bone < boneCount; bone++) if (particleOfBone[bone] >= 0) boneOrder[c++] = bone;
            }
            x = new Vector3[n]; prev = new Vector3[n]; from = new Vector3[n];
            shown = new Vector3[n]; before = new Vector3[n];
            anim = new Vector3[n]; rigid = new Vector3[n]; contact = new Vector3[n];
            lambda = new float[linkCount]; colA = new Vector3[capsuleCount]; colB = new Vector3[capsuleCount]; colR = new float[capsuleCount];
        }

        /// <summary>
        /// Reads a count that must lie in 0..max, which bounds every allocation made from the file.
        /// </summary>
        private static int Count(BinaryReader r, int max)
        {
            int v = r.ReadInt32();
            if (v < 0 || v > max) throw new InvalidDataException("Bad count");
            return v;
        }

        private static int Index(int v, int count)
        {
            if (v < 0 || v >= count) throw new InvalidDataException("Bad index");
            return v;
        }

        private static Vector3 V3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Each particle's group must equal the Secondary value of its bone in the body, which ties
        /// the file to that skeleton.
        /// </summary>
        internal static SecondaryPhysics Load(string file, AssetData body)
        {
            using var r = new BinaryReader(File.OpenRead(file));
            var s = new SecondaryPhysics(r, body.Bones.Length);
            foreach (var p in s.parts)
                if (body.Bones[p.Bone].Secondary != p.Group) throw new InvalidDataException("Physics data does not match the model");
            return s;
        }

        /// <summary>
        /// Only clears started; the next Step then reinitialises positions, velocities, pending
        /// offsets and the accumulator from the current targets.
        /// </summary>
        internal void Reset() { started = false; }

        /// <summary>
        /// Spherical interpolation between unit directions a and b by t. Nearly equal directions
        /// return a, and so do nearly opposite ones (above 3.1 radians), where the division by a
        /// sine near zero would blow up. Example: directions 90 degrees apart with t 0.5 give the
        /// unit vector halfway between them.
        /// </summary>
        private static Vector3 SlerpDir(Vector3 a, Vector3 b, float t)
        {
            float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b), -1f, 1f));
            if (angle < 1e-6f || angle > 3.1f) return a;
            float s = Mathf.Sin(angle);
            return (Mathf.Sin((1f - t) * angle) * a + Mathf.Sin(t * angle) * b) / s;
        }

        /// <summary>
        /// Fixed particles take the origin of their bone's pose, and the others transform Rest
        /// through their carrier bone to get rigid. anim then rebuilds each chain from its parent,
        /// blending the rigid direction toward a drape direction by Follow.
        /// </summary>
        private void Targets(RigAdapter rig, float scale)
        {
            var alignment = rig.Alignment;
            Vector3 up = alignment * Vector3.up;
            // The alignment is yawed about its own up axis until its flattened forward matches the
            // chest's flattened forward, so drape offsets turn with the torso.
            Vector3 a = Vector3.ProjectOnPlane(alignment * Vector3.forward, up);
            Vector3 b = Vector3.ProjectOnPlane(rig.SourceToModel(chestBone).rotation * Vector3.forward, up);
            if (a.sqrMagnitude > 1e-8f && b.sqrMagnitude > 1e-8f)
                alignment = Quaternion.AngleAxis(Vector3.SignedAngle(a, b, up), up) * alignment;

            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                rigid[i] = p.Fixed ? (Vector3)rig.Pose(p.Bone).GetColumn(3) : rig.SourceToModel(p.Carrier).MultiplyPoint3x4(p.Rest);
                anim[i] = rigid[i];
            }
            foreach (int i in order)
            {
                int p = parts[i].Parent;
                if (p < 0) continue;
                Vector3 rigidLine = rigid[i] - rigid[p];
                Vector3 restLine = parts[i].Rest - parts[p].Rest;
                float length = restLine.magnitude * scale;
                // A degenerate rigid segment or rest length just copies the rigid offset onto the
                // parent's animated position.
                if (rigidLine.sqrMagnitude < 1e-12f || length < 1e-6f) anim[i] = anim[p] + rigidLine;
                else
                {
                    Vector3 draped = alignment * (parts[i].Drape - parts[p].Drape);
                    // When the two drape points coincide, the rest offset gives the direction
                    // instead.
                    if (draped.sqrMagnitude < 1e-12f) draped = alignment * restLine;
                    // Follow 0 keeps the rigid direction and 1 the draped one; the length is
                    // always the scaled rest length, however stretched the rigid segment is.
                    anim[i] = anim[p] + SlerpDir(rigidLine.normalized, draped.normalized, parts[i].Follow) * length;
                }
            }
        }

        internal void Step(RigAdapter rig, float dt)
        {
            groupOn[1] = Plugin.HairMotion.Value;
            groupOn[2] = Plugin.CapeMotion.Value;
            var root = rig.Root;
            float scale = rig.Scale;
            Targets(rig, scale);
            for (int i = 0; i < capsules.Length; i++)
            {
                var m = rig.SourceToModel(capsules[i].Bone);
                colA[i] = m.MultiplyPoint3x4(capsules[i].A);
                colB[i] = m.MultiplyPoint3x4(capsules[i].B);
                colR[i] = capsules[i].Radius * scale;
            }
            var newPos = root.position;
            var newRot = root.rotation;
            // dt is floored at 1e-4, so the velocity and angular-velocity divisions stay finite on
            // a zero-length frame.
            float wallDelta = Mathf.Max(dt, 1e-4f);
            // A root jump of more than 5 units in one frame (squared 25) is treated as a teleport
            // and resets to the targets instead of flinging particles.
            bool recenter = started && (newPos - lastWorldPos).sqrMagnitude > 25f;
            if (!started || recenter)
            {
                for (int i = 0; i < x.Length; i++) prev[i] = x[i] = from[i] = anim[i];
                pending[1] = pending[2] = Vector3.zero;
                omegaPrev = omegaSmooth = Vector3.zero;
                lastWorldPos = newPos; lastWorldVel = Vector3.zero; lastWorldRot = newRot;
                accumulator = 0f; started = true;
            }
            Vector3 worldVel = (newPos - lastWorldPos) / wallDelta;
            var inverseRot = Quaternion.Inverse(newRot);
            Vector3 localVelocity = inverseRot * worldVel;
            // The change is measured in the current root frame: last frame's world velocity is
            // rotated by the same inverse rotation before subtracting.
            Vector3 velocityChange = localVelocity - inverseRot * lastWorldVel;
            Quaternion dq = Quaternion.Inverse(lastWorldRot) * newRot;
            dq.ToAngleAxis(out float angleDeg, out Vector3 axis);
            // ToAngleAxis returns 0..360 degrees; wrapping above 180 gives the shorter signed
            // turn, e.g. 350 becomes -10.
            if (angleDeg > 180f) angleDeg -= 360f;
            // A NaN axis or a negligible angle gives zero angular velocity instead of an undefined
            // axis.
            Vector3 worldOmega = float.IsNaN(axis.x) || Mathf.Abs(angleDeg) < 1e-4f ? Vector3.zero : axis * (angleDeg * Mathf.Deg2Rad / wallDelta);
            lastWorldPos = newPos; lastWorldVel = worldVel; lastWorldRot = newRot;
            // Exponential smoothing with a 0.08 second time constant: at dt 0.02 the smoothed
            // value moves a quarter of the way to the new reading, and at 0.08 or more it is
            // replaced.
            omegaSmooth += (worldOmega - omegaSmooth) * Mathf.Min(1f, wallDelta / 0.08f);
            Vector3 dOmega = omegaSmooth - omegaPrev;
            omegaPrev = omegaSmooth;
            for (int g = 1; g <= 2; g++)
            {
                // Vertical change is weighted 0.6 against 1 horizontally. The kick opposes the
                // velocity change, so particles trail the root when it speeds up.
                Vector3 inertiaKick = Vector3.Scale(velocityChange, new Vector3(1f, 0.6f, 1f));
                pending[g] -= inertiaKick * (H * inertia[g]);
                Vector3 pend = pending[g] * 0.35f;
                // Each frame releases 35 percent of the pending offset but at most 0.025 units
                // (squared 0.000625), then the remainder decays by 10 percent.
                if (pend.sqrMagnitude > 0.000625f) pend = pend.normalized * 0.025f;
                pending[g] -= pend;
                pending[g] *= 0.9f;
                for (int i = 0; i < parts.Length; i++)
                    if (!parts[i].Fixed && parts[i].Group == g)
                    {
                        // Turn lag shifts each free particle against the change in smoothed
                        // angular velocity crossed with its position, clamped to 0.02 units
                        // (squared 4e-4).
                        Vector3 lag = -Vector3.Cross(dOmega, x[i]) * (H * turnLag[g]);
                        if (lag.sqrMagnitude > 4e-4f) lag = lag.normalized * 0.02f;
                        x[i] += lag + pend;
                    }
            }
            // A headwind opposite the local velocity, zero below 0.5 units per second and capped
            // at magnitude 12.
            Vector3 wind = localVelocity.magnitude > 0.5f ? -localVelocity / localVelocity.magnitude * Mathf.Min(localVelocity.magnitude, 12f) : Vector3.zero;
            // Time is capped at four substeps, so a long frame runs at most four Simulate calls.
            // Example: dt 0.05 plus 0.01 left over gives 0.06, which runs three substeps and
            // leaves about 0.01 for interpolation.
            accumulator = Mathf.Min(accumulator + dt, H * 4f);
            int steps = 0;
            while (accumulator >= H)
            {
                accumulator -= H;
                // from is saved before each substep, so interpolation runs from the second-to-last
                // state to the last one.
                Array.Copy(x, from, x.Length);
                // Gravity is world down expressed in the root's local frame, matching the local
                // wind and velocity terms.
                Simulate(wind, inverseRot * Vector3.down, scale);
                steps++;
            }
            if (steps > 0)
            {
                // These corrections run once per frame; the displacement they cause is also added
                // to prev, which moves particles without adding velocity.
                Array.Copy(x, before, x.Length);
                LimitAngles(scale);
                Tethers(scale);
                Array.Clear(contact, 0, contact.Length);
                Collide(scale);
                for (int i = 0; i < parts.Length; i++) if (!parts[i].Fixed) prev[i] += x[i] - before[i];
            }
            for (int i = 0; i < parts.Length; i++)
                if (!groupOn[parts[i].Group]) from[i] = prev[i] = x[i] = anim[i];
            // The leftover fraction of a substep blends from toward x; e.g. 0.01 left out of H
            // gives 0.6.
            float a = Mathf.Clamp01(accumulator / H);
            for (int i = 0; i < parts.Length; i++) shown[i] = parts[i].Fixed ? anim[i] : Vector3.Lerp(from[i], x[i], a);
            Apply(rig);
        }

        /// <summary>
        /// Aims each driven bone using the rest and shown positions of its Aim1 particle, plus Aim2
        /// for roll when present, in ascending bone order. It does nothing before the first Step
        /// has initialised state.
        /// </summary>
        internal void Apply(RigAdapter rig)
        {
            if (!started) return;
            foreach (int bone in boneOrder)
            {
                var p = parts[particleOfBone[bone]];
                bool hasRoll = p.Aim2 >= 0;
                rig.AimSecondary(bone, parts[p.Aim1].Rest, shown[p.Aim1], hasRoll, hasRoll ? parts[p.Aim2].Rest : Vector3.zero, hasRoll ? shown[p.Aim2] : Vector3.zero);
            }
        }

        /// <summary>
        /// One substep: Verlet integration toward anim with wind and gravity, then a set number of
        /// rounds of link solving, each followed by capsule and hair-against-cape collision. After
        /// that come tethers, a speed cap and contact friction, and the last two are applied by
        /// rewriting prev.
        /// </summary>
        private void Simulate(Vector3 windVec, Vector3 gravityLocal, float scale)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p.Fixed) { x[i] = prev[i] = anim[i]; continue; }
                bool follows = p.Follow > 0f;
                // The pull toward the target scales with Shape times spring; particles with Follow
                // 0 get only 15 percent of the wind and no gravity.
                Vector3 acc = (anim[i] - x[i]) * (p.Shape * spring) + windVec * (wind[p.Group] * 10f * (follows ? 1f : 0.15f)) + (follows ? gravityLocal * gravity[p.Group] : Vector3.zero);
                // Verlet step: velocity x - prev is scaled by 1 - damping for the group, and
                // acceleration adds a·H².
                Vector3 next = x[i] + (x[i] - prev[i]) * (1f - damping[p.Group]) + acc * (H * H);
                prev[i] = x[i]; x[i] = next;
            }
            Array.Clear(lambda, 0, lambda.Length);
            Array.Clear(contact, 0, contact.Length);
            for (int iter = 0; iter < iterations; iter++)
            {
                for (int i = 0; i < links.Length; i++)
                {
                    var l = links[i];
                    // Fixed particles get weight 0, so a link to one moves only the free end;
                    // links between two fixed particles are skipped.
                    float w1 = parts[l.A].Fixed ? 0f : 1f, w2 = parts[l.B].Fixed ? 0f : 1f;
                    float wsum = w1 + w2;
                    if (wsum == 0f) continue;
                    Vector3 d = x[l.A] - x[l.B];
                    float len = d.magnitude;
                    if (len < 1e-9f) continue;
                    float c = len - l.Rest * scale;
                    // Unilateral links only resist stretching and let their ends come closer
                    // freely.
                    if (c < 0f && l.Unilateral) continue;
                    float alpha = l.Compliance / (H * H);
                    // Compliant update with alpha = compliance / H²: compliance 0 gives a hard
                    // distance correction, and larger values soften it. Example: two free ends,
                    // compliance 0, stretched by 0.1 give dl = -0.05, so each end moves 0.05
                    // toward the other.
                    float dl = (-c - alpha * lambda[i]) / (wsum + alpha);
                    lambda[i] += dl;
                    Vector3 corr = d / len * dl;
                    x[l.A] += w1 * corr;
                    x[l.B] -= w2 * corr;
                }
                Collide(scale);
                HairVsCape(scale);
            }
            // Fixed particles are snapped back after collision may have moved them.
            for (int i = 0; i < parts.Length; i++) if (parts[i].Fixed) x[i] = anim[i];
            Tethers(scale);
            for (int i = 0; i < parts.Length; i++)
            {
                Vector3 v = x[i] - prev[i];
                // Displacement per substep is capped at 0.13333334 units (squared 0.01777778),
                // which is 8 units per second at H.
                if (v.sqrMagnitude > 0.01777778f) prev[i] = x[i] - v.normalized * 0.13333334f;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (contact[i].sqrMagnitude <= 0f || parts[i].Fixed) continue;
                Vector3 n = contact[i].normalized;
                Vector3 v = x[i] - prev[i];
                float vn = Vector3.Dot(v, n);
                // Along the summed contact normal, inward motion is removed and the tangential
                // part is scaled by 1 - friction; friction 1 keeps only outward normal motion.
                if (vn < 0f) v -= vn * n;
                Vector3 vt = v - Vector3.Dot(v, n) * n;
                v -= vt * friction;
                prev[i] = x[i] - v;
            }
        }

        /// <summary>
        /// Pulls each free particle back onto a sphere of 1.02 times its scaled Tether length
        /// around its Anchor; it never pushes particles outward.
        /// </summary>
        private void Tethers(float scale)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Fixed) continue;
                Vector3 d = x[i] - x[parts[i].Anchor];
                float maxLen = parts[i].Tether * scale * 1.02f;
                float len = d.magnitude;
                if (len > maxLen && len > 1e-9f) x[i] = x[parts[i].Anchor] + d / len * maxLen;
            }
        }

        /// <summary>
        /// Pushes each free particle out of every capsule not in its ignore list. The particle goes
        /// to capsule radius plus particle radius from the closest point on the capsule's segment,
        /// and the unit push direction is added to contact.
        /// </summary>
        private void Collide(float scale)
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Fixed) continue;
                float rad = parts[i].Radius * scale;
                int[] ign = ignore[i];
                for (int ci = 0; ci < capsules.Length; ci++)
                {
                    if (ign.Length > 0 && Array.IndexOf(ign, ci) >= 0) continue;
                    Vector3 a = colA[ci], seg = colB[ci] - a;
                    float denom = seg.sqrMagnitude;
                    // A zero-length segment acts as a sphere at A; otherwise the projection
                    // parameter is clamped to the segment ends.
                    Vector3 closest = denom < 1e-12f ? a : a + seg * Mathf.Clamp01(Vector3.Dot(x[i] - a, seg) / denom);
                    Vector3 dd = x[i] - closest;
                    float dist = dd.magnitude;
                    float minDist = colR[ci] + rad;
                    // A particle exactly on the segment has no defined push direction and is left
                    // in place.
                    if (dist < minDist && dist > 1e-9f) { x[i] = closest + dd / dist * minDist; contact[i] += dd / dist; }
                }
            }
        }

        /// <summary>
        /// Keeps each free long-hair particle at least its radius plus capeRadius away from every
        /// cape particle; only the hair particle moves.
        /// </summary>
        private void HairVsCape(float scale)
        {
            float cr = capeRadius * scale;
            foreach (int hi in longHair)
            {
                float lr = parts[hi].Radius * scale + cr;
                foreach (int ci in capeParticles)
                {
                    Vector3 d = x[hi] - x[ci];
                    float dist = d.magnitude;
                    if (dist < lr && dist > 1e-9f) { x[hi] = x[ci] + d / dist * lr; contact[hi] += d / dist; }
                }
            }
        }

        /// <summary>
        /// When a segment bends more than the group's maxAngle degrees from its animated direction,
        /// it is rotated back to exactly that angle. Its current length is kept, capped at 1.05
        /// times the scaled rest length.
        /// </summary>
        private void LimitAngles(float scale)
        {
            foreach (int i in order)
            {
                int p = parts[i].Parent;
                if (p < 0 || parts[i].Fixed) continue;
                Vector3 rest = anim[i] - anim[p], cur = x[i] - x[p];
                float restLen = rest.magnitude, curLen = cur.magnitude;
                if (restLen < 1e-9f || curLen < 1e-9f) continue;
                float a = Vector3.Angle(rest, cur);
                float limit = maxAngle[parts[i].Group];
                if (a <= limit) continue;
                Vector3 axis = Vector3.Cross(rest, cur);
                // Parallel or opposite segments give no usable rotation axis and are skipped.
                if (axis.sqrMagnitude < 1e-18f) continue;
                float maxLen = (parts[i].Rest - parts[p].Rest).magnitude * scale;
                x[i] = x[p] + Quaternion.AngleAxis(limit, axis.normalized) * (rest / restLen) * Mathf.Min(curLen, maxLen * 1.05f);
            }
        }

        /// <summary>
        /// A segment from A to B in the given bone's space with an unscaled radius; Step transforms
        /// and scales it into colA, colB and colR.
        /// </summary>
        private struct Capsule
        {
            internal int Bone;
            internal Vector3 A;
            internal Vector3 B;
            internal float Radius;
        }

        private struct Link
        {
            internal int A;
            internal int B;
            internal float Rest;
            internal float Compliance;
            internal bool Unilateral;
        }

        /// <summary>
        /// Rest is in the carrier bone's space and Drape gives a direction offset to the parent;
        /// Tail particles drive no bone, and Fixed ones follow their bone exactly.
        /// </summary>
        private struct Particle
        {
            internal int Bone;
            internal int Carrier;
            internal int Anchor;
            internal int Parent;
            internal int Aim1;
            internal int Aim2;
            internal bool Tail;
            internal bool Fixed;
            internal bool LongHair;
            internal int Group;
            internal Vector3 Rest;
            internal float Radius;
            internal float Shape;
            internal float Follow;
            internal float Tether;
            internal Vector3 Drape;
        }
    }
}
