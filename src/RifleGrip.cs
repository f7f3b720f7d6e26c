/*
 * Poses a skinned rig so both hands hold a weapon, and returns the matrix that places the weapon.
 * Apply builds palm rotations from the weapon rotation, then clamps the rear grip point into the
 * reach of the shoulders, then runs each Arm's two-bone Solve, which writes new poses back through
 * the RigAdapter. UprightRotation turns a barrel direction into a weapon rotation and keeps
 * previousUp between calls, so the up vector does not flip from frame to frame. Each Arm reads its
 * bone lengths and palm frame from the source bones once, at construction, and throws if a
 * required bone is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using BepInEx.Configuration;
using EntityStates;

namespace TriggerRailgunner
{
	// Two-bone arm solver that holds the weapon: the right palm on the rear
	// grip contact, the left palm on the forward support contact.
	internal sealed class RifleGrip
	{
		/// <summary>
		/// Rear grip point in weapon-local space; WeaponMatrix translates by its negative, so the
		/// returned matrix puts this point exactly at the rear position.
		/// </summary>
		internal static readonly Vector3 RearContact = new Vector3(0f, -0.0364f, -0.0874f);
		/// <summary>
		/// Default left-hand contact in the same weapon space; Apply subtracts RearContact from it,
		/// so the support offset is measured from the rear grip.
		/// </summary>
		internal static readonly Vector3 SupportContact = new Vector3(0f, 0.004f, 0.30f);
		readonly RigAdapter rig;
		readonly Arm left, right;
		readonly int pelvis, head;
		/// <summary>
		/// Up vector from the last UprightRotation call; it starts at zero, so the first call skips
		/// the flip check and the previous-up fallback.
		/// </summary>
		Vector3 previousUp;

		sealed class Arm
		{
			readonly RigAdapter rig;
			internal readonly int Upper, Elbow, Hand;
			readonly int[] upperBranch, lowerBranch, handBranch;
			readonly float upperLength, lowerLength;
			internal readonly float MaxReach;
			internal readonly Quaternion PalmToBone;
			internal readonly Vector3 ContactLocal;
			internal Arm(RigAdapter rig, string side)
			{
				this.rig = rig; var b = rig.Source.Bones;
				Upper = Require("upper_arm." + side); Elbow = Require("lower_arm." + side); Hand = Require("hand." + side);
				int middle = Require("middle1." + side), index = Require("index1." + side), pinky = Require("pinky1." + side);
				upperLength = Vector3.Distance(b[Upper].Position, b[Elbow].Position);
				lowerLength = Vector3.Distance(b[Elbow].Position, b[Hand].Position);
				// Law of cosines with an 18 degree angle between the segment directions, so full
				// reach keeps a slight bend; for example, segments of 0.3 and 0.3 give about 0.593
				// instead of 0.6.
				MaxReach = Mathf.Sqrt(upperLength * upperLength + lowerLength * lowerLength
					+ 2f * upperLength * lowerLength * Mathf.Cos(0.31415927f));
				// Model approximation: middle1 -> hand gives the finger axis, and
				// index1 -> pinky1 the knuckle line; their cross product is the palm normal.
				Vector3 fingerAxis = b[middle].Position - b[Hand].Position;
				Vector3 across = b[index].Position - b[pinky].Position;
				Vector3 normal = Vector3.Cross(fingerAxis, across).normalized * (side == "l" ? -1f : 1f);
				Quaternion skeletalHand = Quaternion.LookRotation(fingerAxis, normal);
				// The inverse bind pose is the hand bone's rest transform in model space, so
				// PalmToBone maps the palm frame (fingers forward, palm normal up) to the bone
				// frame: palm * PalmToBone gives the bone rotation.
				Matrix4x4 binding = rig.Bindposes[Hand].inverse;
				PalmToBone = Quaternion.Inverse(skeletalHand) * binding.rotation;
				// The contact point sits 45 percent of the way toward middle1, nudged along the
				// palm normal, and is stored in hand-bone space so it can be rotated with any
				// later hand rotation.
				Vector3 center = b[Hand].Position + fingerAxis * 0.45f;
				center += normal * (side == "l" ? 0.014f : 0.012f);
				ContactLocal = rig.Bindposes[Hand].MultiplyPoint3x4(center);
				string helper = side == "l" ? "左腕補助" : "右腕補助";
				upperBranch = Branch(Upper, helper);
				lowerBranch = Branch(Elbow, side == "l" ? "左ひじ補助" : "右ひじ補助");
				handBranch = Branch(Hand, null);
			}
			int Require(string name)
			{
				int i = rig.BoneIndex(name);
				if (i < 0) throw new InvalidOperationException("Trigger grip joint missing: " + name);
				return i;
			}
			/// <summary>
			/// Returns root plus every bone whose parent chain reaches root; the walk stops at a
			/// negative parent. Bones whose name starts with helperPrefix are added even if they
			/// are not descendants.
			/// </summary>
			int[] Branch(int root, string helperPrefix)
			{
				var indices = new List<int>();
				var b = rig.Source.Bones;
				for (int i = 0; i < b.Length; i++)
				{
					int p = i;
					while (p >= 0 && p != root) p = b[p].Parent;
					if (p == root || (helperPrefix != null && b[i].Name.StartsWith(helperPrefix, StringComparison.Ordinal))) indices.Add(i);
				}
				return indices.ToArray();
			}
			Vector3 Position(int i) { return rig.Pose(i).GetColumn(3); }
			/// <summary>
			/// Each pose is premultiplied on its own, so the order of the branch does not matter
			/// and children move rigidly with their parents.
			/// </summary>
			void Rotate(int[] branch, Vector3 pivot, Quaternion rotation)
			{
				var delta = Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(rotation) * Matrix4x4.Translate(-pivot);
				foreach (int i in branch) rig.SetPose(i, delta * rig.Pose(i));
			}
			internal void Solve(Vector3 target, Quaternion handRotation, Vector3 hint, float weight)
			{
				Vector3 shoulder = Position(Upper), elbow = Position(Elbow), hand = Position(Hand);
				var start = rig.Pose(Hand).rotation;
				// The requested weight is the whole branch influence:
				// reach, plane and palm stay at the base skeleton when it is zero.
				target = Vector3.Lerp(hand, target, weight);
				handRotation = Quaternion.Slerp(start, handRotation, weight);
				float A = upperLength * rig.Scale, B = lowerLength * rig.Scale;
				Vector3 offset = target - shoulder;
				// The lower bound, |A - B| plus a tiny margin, keeps distance nonzero; together
				// with the upper bound it keeps along and the square root below defined.
				float distance = Mathf.Clamp(offset.magnitude, Mathf.Abs(A - B) + 0.00001f, MaxReach * rig.Scale);
				Vector3 direction = offset.sqrMagnitude > 0.00000001f ? offset.normalized : Vector3.down;
				target = shoulder + direction * distance;
				// Distance from the shoulder to the elbow's foot on the shoulder-target line; with
				// A = B = 0.3 and distance = 0.5, along = 0.25 and the elbow sits about 0.166 off
				// that line.
				float along = (A * A + distance * distance - B * B) / (2f * distance);
				// The current elbow plus the plane hint defines the bend. If that
				// vanishes, fall back to forward, then to right.
				Vector3 towardHint = Vector3.ProjectOnPlane(elbow - shoulder, direction) + Vector3.ProjectOnPlane(hint, direction) * (A * 0.28f * weight);
				if (towardHint.sqrMagnitude < 0.00000001f) towardHint = Vector3.ProjectOnPlane(Vector3.forward, direction);
				if (towardHint.sqrMagnitude < 0.00000001f) towardHint = Vector3.ProjectOnPlane(Vector3.right, direction);
				Vector3 newElbow = shoulder + direction * along + towardHint.normalized * Mathf.Sqrt(Mathf.Max(0f, A * A - along * along));
				// The upper branch turns first and moves the elbow and hand, so both are read
				// again before the forearm is aimed at the target.
				Rotate(upperBranch, shoulder, Quaternion.FromToRotation(elbow - shoulder, newElbow - shoulder));
				elbow = Position(Elbow); hand = Position(Hand);
				Rotate(lowerBranch, elbow, Quaternion.FromToRotation(hand - elbow, target - elbow));
				// Twist the forearm 70 percent of the way toward the requested palm roll.
				Vector3 lowerAxis = (Position(Hand) - elbow).normalized;
				Vector3 oldForward = Vector3.ProjectOnPlane(rig.Pose(Hand).rotation * Vector3.forward, lowerAxis);
				Vector3 desiredForward = Vector3.ProjectOnPlane(handRotation * Vector3.forward, lowerAxis);
				if (oldForward.sqrMagnitude > 0.00000001f && desiredForward.sqrMagnitude > 0.00000001f)
					Rotate(lowerBranch, elbow, Quaternion.AngleAxis(Vector3.SignedAngle(oldForward, desiredForward, lowerAxis) * 0.70f, lowerAxis));
				hand = Position(Hand);
				// Set the hand and finger bones to the requested hand rotation.
				Matrix4x4 fist = Matrix4x4.TRS(hand, handRotation, Vector3.one * rig.Scale) * rig.Pose(Hand).inverse;
				foreach (int i in handBranch) rig.SetPose(i, fist * rig.Pose(i));
			}
		}
		internal RifleGrip(RigAdapter rig)
		{
			this.rig = rig; left = new Arm(rig, "l"); right = new Arm(rig, "r");
			pelvis = rig.BoneIndex("pelvis"); head = rig.BoneIndex("head");
		}
		// Up follows the body axis; when the barrel runs nearly along it, blend
		// toward the shoulder-derived up, kept on the side of the previous up.
		internal Quaternion UprightRotation(Vector3 barrel)
		{
			barrel = barrel.sqrMagnitude > 0.00000001f ? barrel.normalized : Vector3.forward;
			Vector3 bodyUp = (Position(head) - Position(pelvis)).normalized;
			Vector3 shoulders = (Position(right.Upper) - Position(left.Upper)).normalized;
			Vector3 up = Vector3.ProjectOnPlane(bodyUp, barrel);
			// A squared length of 0.09 is a length of 0.30. The blend grows from 0 at 0.30 to 1 at
			// 0.06; at 0.18 it is 0.5 before smoothing and stays 0.5 after.
			if (up.sqrMagnitude < 0.09f)
			{
				Vector3 planarShoulders = Vector3.ProjectOnPlane(shoulders, barrel);
				Vector3 candidate = Vector3.Cross(barrel, planarShoulders);
				Vector3 previous = Vector3.ProjectOnPlane(previousUp, barrel);
				// The candidate is kept on the same side as the previous up, so a barrel passing
				// along the body axis does not flip the weapon over.
				if (previous.sqrMagnitude > 0.0001f && Vector3.Dot(candidate, previous) < 0f) candidate = -candidate;
				if (candidate.sqrMagnitude > 0.00000001f)
				{
					float blend = Mathf.Clamp01((0.30f - up.magnitude) / 0.24f);
					blend = blend * blend * (3f - 2f * blend);
					up = Vector3.Lerp(up.normalized, candidate.normalized, blend);
				}
			}
			// If every projection has vanished, the previous up, then world up, then world forward
			// are tried in turn.
			if (up.sqrMagnitude < 0.00000001f) up = Vector3.ProjectOnPlane(previousUp, barrel);
			if (up.sqrMagnitude < 0.00000001f) up = Vector3.ProjectOnPlane(Vector3.up, barrel);
			if (up.sqrMagnitude < 0.00000001f) up = Vector3.ProjectOnPlane(Vector3.forward, barrel);
			previousUp = up.normalized;
			return Quaternion.LookRotation(barrel, previousUp);
		}
		internal Matrix4x4 Apply(Quaternion rotation, float gunScale, Vector3 rear, float leftWeight, bool hold)
		{
			return Apply(rotation, gunScale, rear, leftWeight, hold, SupportContact, ReloadGesture.HoldPalm);
		}
		// Pull the rear grip into reach of both shoulders, the left by its weight, then solve each arm
		// so its palm contact lands on the weapon.
		internal Matrix4x4 Apply(Quaternion rotation, float gunScale, Vector3 rear, float leftWeight, bool hold, Vector3 leftContact, Quaternion leftPalmLocal)
		{
			// Without hold, no bone is changed and the weapon is simply placed at rear.
			if (!hold) return WeaponMatrix(rear, rotation, gunScale);
			leftWeight = Mathf.Clamp01(leftWeight);
			Vector3 headVector = (Position(head) - Position(pelvis)).normalized;
			Vector3 shoulders = (Position(right.Upper) - Position(left.Upper)).normalized;
			Quaternion rightPalm = rotation * Quaternion.LookRotation(Vector3.forward, -Vector3.right);
			Quaternion leftPalm = rotation * leftPalmLocal;
			Quaternion rightHand = rightPalm * right.PalmToBone;
			Quaternion leftHand = leftPalm * left.PalmToBone;
			Vector3 rightContact = rightHand * right.ContactLocal * rig.Scale;
			Vector3 leftContactOffset = leftHand * left.ContactLocal * rig.Scale;
			// Offset from the rear grip to the left contact, scaled by gunScale and turned into
			// world space; the left hand is solved to rear plus this offset.
			Vector3 support = rotation * ((leftContact - RearContact) * gunScale);
			Vector3 rightCenter = Position(right.Upper) + rightContact;
			Vector3 leftCenter = Position(left.Upper) - support + leftContactOffset;
			// free is the rear point clamped to the right arm's reach only; the final result
			// blends between it and the point that suits both arms.
			Vector3 free = InReach(rear, rightCenter, right.MaxReach * rig.Scale);
			// Alternately projecting onto the two reach spheres moves rear toward a point inside
			// both where they overlap; the loop runs a fixed 32 passes.
			for (int n = 0; n < 32; n++)
			{
				rear = InReach(rear, rightCenter, right.MaxReach * rig.Scale);
				if (leftWeight > 0.001f) rear = InReach(rear, leftCenter, left.MaxReach * rig.Scale);
			}
			rear = Vector3.Lerp(free, rear, leftWeight);
			// The elbow hints point away from the head direction and out to each side, which
			// pushes the elbows down and apart.
			right.Solve(rear - rightContact, rightHand, -headVector + shoulders * 0.3f, 1f);
			if (leftWeight > 0.001f) left.Solve(rear + support - leftContactOffset, leftHand, -headVector - shoulders * 0.2f, leftWeight);
			return WeaponMatrix(rear, rotation, gunScale);
		}
		static Matrix4x4 WeaponMatrix(Vector3 rear, Quaternion rotation, float scale) { return Matrix4x4.TRS(rear, rotation, Vector3.one * scale) * Matrix4x4.Translate(-RearContact); }
		// Clamps a point into the sphere of the given radius around center.
		static Vector3 InReach(Vector3 point, Vector3 center, float radius)
		{
			Vector3 offset = point - center;
			if (offset.sqrMagnitude <= radius * radius) return point;
			return center + offset.normalized * radius;
		}
		Vector3 Position(int i) { return rig.Pose(i).GetColumn(3); }
	}
}
