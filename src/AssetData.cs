/*
 * Reads a custom binary skinned mesh and its two PNG textures into AssetData, rejecting any count,
 * index, weight or trailing byte that does not fit the format, and turns the data into a Unity
 * Mesh with blend shapes. MenuPoseData reads a separate pose file whose bones must match the
 * loaded mesh's bones by count, order and name, and yields per-bone deformation matrices, a weapon
 * transform and the point between the feet. ItemDisplayHider and NativeModelEffects.Visibility
 * keep each component's earlier render or enabled flag in parallel lists, force those components
 * off through KeepHidden, and write the stored flags back through Restore, which then empties the
 * lists. NativeModelEffects decides what to hide by matching component paths against a snapshot of
 * the prefab taken when it is constructed.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
namespace TriggerRailgunner {
	/// <summary>
	/// Parent is an index into AssetData.Bones or -1 for a root, and Load enforces this. Position
	/// is the bind position that MenuPoseData subtracts before it applies a pose.
	/// </summary>
	sealed class SourceBone {
		internal string Name, Semantic;
		internal int Parent;
		internal byte Secondary;
		internal Vector3 Position;
	}
	sealed class AssetData {
		internal SourceBone[] Bones;
		internal Vector3[] Positions, Normals;
		internal Vector2[] UV;
		internal BoneWeight[] Weights;
		internal int[] Triangles;
		internal string[] MorphNames;
		/// <summary>
		/// MorphIndices[s] and MorphOffsets[s] are parallel and sparse: offset i moves vertex
		/// MorphIndices[s][i].
		/// </summary>
		internal int[][] MorphIndices;
		internal Vector3[][] MorphOffsets;
		internal Texture2D Diffuse, Emission;

		/// <summary>
		/// Bounds every count read from the file before an array is allocated from it, so a
		/// negative or huge value throws instead of exhausting memory.
		/// </summary>
		static int Count(BinaryReader r, int max) {
			int v = r.ReadInt32();
			if (v < 0 || v > max) throw new InvalidDataException("Invalid mesh count: " + v);
			return v;
		}
		/// <summary>
		/// ReadBytes returns fewer bytes at the end of the stream, so the length check turns a
		/// truncated string into EndOfStreamException.
		/// </summary>
		static string Text(BinaryReader r) {
			int n = Count(r, 4096);
			byte[] b = r.ReadBytes(n);
			if (b.Length != n) throw new EndOfStreamException();
			return Encoding.UTF8.GetString(b);
		}
		static Vector3 V3(BinaryReader r) {
			return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
		}
		/// <summary>
		/// Reads the file in a fixed order: magic, bone, vertex and index counts, bones, vertices,
		/// triangle indices, then morphs. Both textures are then required, and a missing file
		/// throws from the file APIs.
		/// </summary>
		internal static AssetData Load(string directory, string stem) {
			AssetData a = new AssetData();
			string mesh = Path.Combine(directory, stem + ".trgmesh");
			using (BinaryReader r = new BinaryReader(File.OpenRead(mesh))) {
				if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TRGSKN02")
					throw new InvalidDataException("Wrong mesh format");
				// tc counts triangle indices, not triangles, hence the multiple-of-three check.
				int boneCount = Count(r, 1024), vc = Count(r, 200000), tc = Count(r, 2000000);
				if (boneCount == 0 || vc == 0 || tc % 3 != 0)
					throw new InvalidDataException("Empty or invalid mesh");
				a.Bones = new SourceBone[boneCount];
				for (int i = 0; i < boneCount; i++) {
					SourceBone b = new SourceBone();
					b.Name = Text(r);
					b.Parent = r.ReadInt32();
					b.Position = V3(r);
					b.Secondary = r.ReadByte();
					b.Semantic = Text(r);
					// A parent may have a higher index than its child, so cycles cannot be ruled
					// out here and are checked in the next pass.
					if (b.Parent < -1 || b.Parent >= boneCount || b.Parent == i)
						throw new InvalidDataException("Invalid bone parent");
					a.Bones[i] = b;
				}
				// In a tree a parent chain visits at most boneCount bones, so a guard above that
				// means a cycle: with two bones each parenting the other, guard reaches 3 > 2 and
				// throws.
				for (int i = 0; i < boneCount; i++) {
					int cur = i, guard = 0;
					while (cur >= 0) {
						if (++guard > boneCount) throw new InvalidDataException("Bone cycle");
						cur = a.Bones[cur].Parent;
					}
				}
				a.Positions = new Vector3[vc]; a.Normals = new Vector3[vc];
				a.UV = new Vector2[vc]; a.Weights = new BoneWeight[vc];
				// Each vertex record is 16 four-byte values: position 3, normal 3, UV 2, four bone
				// indices and four weights.
				for (int i = 0; i < vc; i++) {
					a.Positions[i] = V3(r);
					a.Normals[i] = V3(r);
					a.UV[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
					BoneWeight w = new BoneWeight();
					w.boneIndex0 = r.ReadInt32(); w.boneIndex1 = r.ReadInt32();
					w.boneIndex2 = r.ReadInt32(); w.boneIndex3 = r.ReadInt32();
					w.weight0 = r.ReadSingle(); w.weight1 = r.ReadSingle();
					w.weight2 = r.ReadSingle(); w.weight3 = r.ReadSingle();
					// All four indices must be in range even when their weight is zero. Only the
					// sum of the weights is checked, to within 0.001 of 1, not each weight's sign.
					if (w.boneIndex0 < 0 || w.boneIndex0 >= boneCount || w.boneIndex1 < 0 || w.boneIndex1 >= boneCount
						|| w.boneIndex2 < 0 || w.boneIndex2 >= boneCount || w.boneIndex3 < 0 || w.boneIndex3 >= boneCount
						|| Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) > .001f)
						throw new InvalidDataException("Invalid bone weights");
					a.Weights[i] = w;
				}
				a.Triangles = new int[tc];
				for (int i = 0; i < tc; i++) {
					int v = r.ReadInt32();
					if (v < 0 || v >= vc) throw new InvalidDataException("Invalid triangle");
					a.Triangles[i] = v;
				}
				// Each morph stores at most vc sparse entries.
				int mc = Count(r, 256);
				a.MorphNames = new string[mc]; a.MorphIndices = new int[mc][]; a.MorphOffsets = new Vector3[mc][];
				for (int s = 0; s < mc; s++) {
					a.MorphNames[s] = Text(r);
					int len = Count(r, vc);
					a.MorphIndices[s] = new int[len]; a.MorphOffsets[s] = new Vector3[len];
					for (int i = 0; i < len; i++) {
						int v = r.ReadInt32();
						if (v < 0 || v >= vc) throw new InvalidDataException("Invalid morph vertex");
						a.MorphIndices[s][i] = v;
						a.MorphOffsets[s][i] = V3(r);
					}
				}
				// Trailing bytes after the last morph are treated as a format error.
				if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected mesh data");
			}
			a.Diffuse = LoadTexture(Path.Combine(directory, stem + ".png"));
			a.Emission = LoadTexture(Path.Combine(directory, stem + "_emission.png"));
			return a;
		}
		/// <summary>
		/// LoadImage resizes the 2x2 placeholder. Passing true as its last argument marks the
		/// texture non-readable, so pixel data cannot be read back on the CPU afterwards.
		/// </summary>
		internal static Texture2D LoadTexture(string file) {
			Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
			if (!ImageConversion.LoadImage(t, File.ReadAllBytes(file), true))
				throw new InvalidDataException("Cannot load texture " + file);
			t.name = Path.GetFileNameWithoutExtension(file);
			t.wrapMode = TextureWrapMode.Clamp; t.anisoLevel = 4;
			return t;
		}
		/// <summary>
		/// 32-bit indices are needed because vc may reach 200000, which is past the 16-bit index
		/// limit. When rigid is true, Weights is ignored and every vertex is bound fully to bone 0
		/// of the given bind poses.
		/// </summary>
		internal Mesh CreateMesh(Matrix4x4[] bind, bool rigid) {
			Mesh m = new Mesh { name = rigid ? "TriggerRifle" : "TriggerBody", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
			m.vertices = Positions; m.normals = Normals; m.uv = UV; m.triangles = Triangles; m.bindposes = bind;
			if (rigid) {
				BoneWeight[] w = new BoneWeight[Positions.Length];
				for (int i = 0; i < w.Length; i++) w[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
				m.boneWeights = w;
			} else m.boneWeights = Weights;
			// Tangent calculation uses the normals, UVs and triangles, so it must come after they
			// are assigned.
			m.RecalculateBounds(); m.RecalculateTangents();
			// Each morph becomes a one-frame blend shape at weight 100 with no normal or tangent
			// deltas. Vertices the morph does not list keep a zero delta, and a repeated vertex
			// index keeps its last offset.
			for (int s = 0; s < MorphNames.Length; s++) {
				Vector3[] delta = new Vector3[Positions.Length];
				for (int i = 0; i < MorphIndices[s].Length; i++) delta[MorphIndices[s][i]] = MorphOffsets[s][i];
				m.AddBlendShapeFrame(MorphNames[s], 100f, delta, null, null);
			}
			return m;
		}
	}
	/// <summary>
	/// Forces off every renderer and light under the model's RoR2.ItemDisplay components. The
	/// renderers and rendererFlags lists share indices, as do lights and lightFlags.
	/// </summary>
	sealed class ItemDisplayHider {
		readonly System.Collections.Generic.HashSet<RoR2.ItemDisplay> seen = new System.Collections.Generic.HashSet<RoR2.ItemDisplay>();
		readonly System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
		readonly System.Collections.Generic.List<bool> rendererFlags = new System.Collections.Generic.List<bool>();
		readonly System.Collections.Generic.List<Light> lights = new System.Collections.Generic.List<Light>();
		readonly System.Collections.Generic.List<bool> lightFlags = new System.Collections.Generic.List<bool>();
		/// <summary>
		/// Can be called again as displays appear; the seen set skips displays already handled, so
		/// their first recorded flags are not overwritten with the forced values.
		/// </summary>
		internal void Scan(Transform model) {
			foreach (RoR2.ItemDisplay d in model.GetComponentsInChildren<RoR2.ItemDisplay>(true)) {
				if (d == null || !seen.Add(d)) continue;
				foreach (Renderer r in d.GetComponentsInChildren<Renderer>(true)) {
					if (r == null) continue;
					renderers.Add(r); rendererFlags.Add(r.forceRenderingOff); r.forceRenderingOff = true;
				}
				foreach (Light l in d.GetComponentsInChildren<Light>(true)) {
					if (l == null) continue;
					lights.Add(l); lightFlags.Add(l.enabled); l.enabled = false;
				}
			}
		}
		/// <summary>
		/// Unity's implicit bool is false for destroyed objects, so those entries are skipped.
		/// </summary>
		internal void KeepHidden() {
			for (int i = 0; i < renderers.Count; i++) if (renderers[i]) renderers[i].forceRenderingOff = true;
			for (int i = 0; i < lights.Count; i++) if (lights[i]) lights[i].enabled = false;
		}
		/// <summary>
		/// Each write-back is wrapped separately so one failure does not stop the rest. Clearing
		/// seen lets a later Scan record fresh original state.
		/// </summary>
		internal void Restore() {
			for (int i = 0; i < renderers.Count; i++) {
				try { if (renderers[i]) renderers[i].forceRenderingOff = rendererFlags[i]; }
				catch (Exception e) { Plugin.Log.LogWarning("Trigger item display restore: " + e); }
			}
			for (int i = 0; i < lights.Count; i++) {
				try { if (lights[i]) lights[i].enabled = lightFlags[i]; }
				catch (Exception e) { Plugin.Log.LogWarning("Trigger item display light restore: " + e); }
			}
			renderers.Clear(); rendererFlags.Clear(); lights.Clear(); lightFlags.Clear(); seen.Clear();
		}
	}
	sealed class MenuPoseData {
		/// <summary>
		/// Deformations[i] first moves a point out of bone i's bind position, then applies the
		/// posed rotation and position. With bind (0,1,0), pose (0,2,0) and identity rotation, the
		/// point (0,1.5,0) maps to (0,2.5,0).
		/// </summary>
		internal readonly Matrix4x4[] Deformations;
		internal readonly Matrix4x4 Weapon;
		internal readonly Vector3 AnkleCenter;
		MenuPoseData(Matrix4x4[] deformations, Matrix4x4 weapon, Vector3 ankleCenter) {
			Deformations = deformations; Weapon = weapon; AnkleCenter = ankleCenter;
		}
		static float Scalar(BinaryReader reader) {
			float v = reader.ReadSingle();
			if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Non-finite menu pose value");
			return v;
		}
		static Vector3 Position(BinaryReader r) { return new Vector3(Scalar(r), Scalar(r), Scalar(r)); }
		/// <summary>
		/// The squared length must be within 0.001 of 1; the quaternion is not renormalized.
		/// </summary>
		static Quaternion Rotation(BinaryReader r) {
			Quaternion q = new Quaternion(Scalar(r), Scalar(r), Scalar(r), Scalar(r));
			if (Mathf.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1f) > .001f)
				throw new InvalidDataException("Invalid menu pose rotation");
			return q;
		}
		static string Name(BinaryReader r) {
			int n = r.ReadInt32();
			if (n < 0 || n > 4096) throw new InvalidDataException("Invalid menu pose bone name");
			byte[] b = r.ReadBytes(n);
			if (b.Length != n) throw new EndOfStreamException();
			return Encoding.UTF8.GetString(b);
		}
		/// <summary>
		/// After the bones come the weapon position, rotation and a uniform scale limited to 0.1–3.
		/// Both "foot.l" and "foot.r" semantics must exist, and the first bone carrying each one is
		/// used.
		/// </summary>
		internal static MenuPoseData Load(string file, AssetData source) {
			using (BinaryReader r = new BinaryReader(File.OpenRead(file))) {
				if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TRGPOSE1")
					throw new InvalidDataException("Wrong menu pose format");
				// The count is read without a bound, but any value other than the mesh's bone
				// count is rejected before allocation.
				int count = r.ReadInt32();
				if (count != source.Bones.Length) throw new InvalidDataException("Menu pose skeleton mismatch");
				Matrix4x4[] deform = new Matrix4x4[count];
				Vector3 leftFoot = Vector3.zero, rightFoot = Vector3.zero; bool hasLeft = false, hasRight = false;
				for (int i = 0; i < count; i++) {
					if (Name(r) != source.Bones[i].Name) throw new InvalidDataException("Menu pose bone order mismatch");
					Vector3 position = Position(r); Quaternion rotation = Rotation(r);
					deform[i] = Matrix4x4.TRS(position, rotation, Vector3.one) * Matrix4x4.Translate(-source.Bones[i].Position);
					if (!hasLeft && source.Bones[i].Semantic == "foot.l") { leftFoot = position; hasLeft = true; }
					if (!hasRight && source.Bones[i].Semantic == "foot.r") { rightFoot = position; hasRight = true; }
				}
				Vector3 weaponPosition = Position(r); Quaternion weaponRotation = Rotation(r); float scale = Scalar(r);
				if (!hasLeft || !hasRight || scale < .1f || scale > 3f)
					throw new InvalidDataException("Invalid menu pose anchors");
				if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected menu pose data");
				// AnkleCenter is the midpoint of the posed feet: (-0.1,0,0) and (0.1,0,0.2) give
				// (0,0,0.1).
				return new MenuPoseData(deform, Matrix4x4.TRS(weaponPosition, weaponRotation, Vector3.one * scale),
					(leftFoot + rightFoot) * .5f);
			}
		}
	}
	/// <summary>
	/// Records the path-and-type keys of every renderer, light and lens flare in the prefab, to
	/// recognise the same components on a spawned model.
	/// </summary>
	sealed class NativeModelEffects {
		readonly System.Collections.Generic.HashSet<string> prefabComponents =
			new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
		internal NativeModelEffects(Transform prefab) {
			foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) Remember(prefab, r);
			foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) Remember(prefab, l);
			foreach (LensFlare f in prefab.GetComponentsInChildren<LensFlare>(true)) Remember(prefab, f);
		}
		void Remember(Transform root, Component c) { if (c) prefabComponents.Add(Key(root, c)); }

		/// <summary>
		/// Only records components and their current flags; nothing is hidden until the caller
		/// invokes KeepHidden. alreadyHidden filters renderers only, not lights or flares.
		/// </summary>
		internal Visibility Capture(Transform model, bool menu, System.Collections.Generic.IEnumerable<Renderer> alreadyHidden) {
			Visibility v = new Visibility();
			System.Collections.Generic.HashSet<Renderer> hidden = new System.Collections.Generic.HashSet<Renderer>(alreadyHidden);
			foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true)) {
				if (r && !hidden.Contains(r) && ShouldHide(model, r, menu)) v.Add(r);
			}
			foreach (Light l in model.GetComponentsInChildren<Light>(true)) {
				if (l && ShouldHide(model, l, menu)) v.Add(l);
			}
			foreach (LensFlare f in model.GetComponentsInChildren<LensFlare>(true)) {
				if (f && ShouldHide(model, f, menu)) v.Add(f);
			}
			Plugin.Log.LogInfo("Trigger native model cleanup: hiding " + v.RendererCount + " additional renderers and "
				+ v.LightCount + " lights/flares on " + model.name);
			return v;
		}
		bool ShouldHide(Transform root, Component c, bool menu) {
			// Everything under the Trigger visuals is never hidden.
			for (Transform t = c.transform; t && t != root; t = t.parent) {
				if (t.name == "TriggerVisuals") return false;
			}
			// Item display renderers and lights are handled separately.
			if (c.GetComponentInParent<RoR2.ItemDisplay>()) return false;
			// In the menu every remaining component is hidden. In game a component not found in
			// the prefab is kept only when it sits under an EffectComponent.
			if (menu || prefabComponents.Contains(Key(root, c))) return true;
			return !c.GetComponentInParent<RoR2.EffectComponent>();
		}
		/// <summary>
		/// Builds a key from the transform names below root plus the type name, such as
		/// "Base/Mesh|UnityEngine.SkinnedMeshRenderer". A component on root itself gets an empty
		/// path, and siblings with the same name share one key.
		/// </summary>
		static string Key(Transform root, Component c) {
			System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
			for (Transform t = c.transform; t && t != root; t = t.parent) names.Add(t.name);
			names.Reverse();
			return string.Join("/", names.ToArray()) + "|" + c.GetType().FullName;
		}
		internal sealed class Visibility {
			readonly System.Collections.Generic.List<Renderer> renderers = new System.Collections.Generic.List<Renderer>();
			readonly System.Collections.Generic.List<bool> rendererFlags = new System.Collections.Generic.List<bool>();
			/// <summary>
			/// Holds both Light and LensFlare components, through their common Behaviour type.
			/// </summary>
			readonly System.Collections.Generic.List<Behaviour> lights = new System.Collections.Generic.List<Behaviour>();
			readonly System.Collections.Generic.List<bool> lightFlags = new System.Collections.Generic.List<bool>();
			internal int RendererCount { get { return renderers.Count; } }
			internal int LightCount { get { return lights.Count; } }
			internal void Add(Renderer r) { renderers.Add(r); rendererFlags.Add(r.forceRenderingOff); }
			internal void Add(Behaviour light) { lights.Add(light); lightFlags.Add(light.enabled); }
			/// <summary>
			/// Reasserts the hidden state, skipping destroyed components.
			/// </summary>
			internal void KeepHidden() {
				foreach (Renderer r in renderers) if (r) r.forceRenderingOff = true;
				foreach (Behaviour l in lights) if (l) l.enabled = false;
			}
			/// <summary>
			/// Writes back the flags recorded by Add, index by index, and logs a failure instead of
			/// stopping.
			/// </summary>
			internal void Restore() {
				for (int i = 0; i < renderers.Count; i++) {
					try { if (renderers[i]) renderers[i].forceRenderingOff = rendererFlags[i]; }
					catch (Exception e) { Plugin.Log.LogWarning("Trigger native renderer restore: " + e); }
				}
				for (int i = 0; i < lights.Count; i++) {
					try { if (lights[i]) lights[i].enabled = lightFlags[i]; }
					catch (Exception e) { Plugin.Log.LogWarning("Trigger native light restore: " + e); }
				}
				renderers.Clear(); rendererFlags.Clear(); lights.Clear(); lightFlags.Clear();
			}
		}
	}
}
