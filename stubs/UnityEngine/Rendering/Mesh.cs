// Stand-in for UnityEngine's Mesh (plain, written from the plugin's calls; not Unity's code).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        int[] m_Triangles = new int[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        readonly List<(string name, List<(float weight, Vector3[] vertices, Vector3[] normals, Vector3[] tangents)> frames)> shapes =
            new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535)
                    throw new ArgumentException("Mesh.vertices is too large: " + value.Length + " vertices need IndexFormat.UInt32");
                m_Vertices = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = Sized(value, "normals"); }
        /// <summary>
        /// This property is read-only here, so tangents come only from RecalculateTangents; Unity's
        /// Mesh.tangents can also be set.
        /// </summary>
        public Vector4[] tangents => (Vector4[])m_Tangents.Clone();
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = Sized(value, "uv"); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_BoneWeights.Clone(); set => m_BoneWeights = Sized(value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])value.Clone(); }

        // As Unity, setting the triangles checks the indices and recalculates the bounds.
        public int[] triangles
        {
            get => (int[])m_Triangles.Clone();
            set
            {
                if (value.Length % 3 != 0) throw new ArgumentException("Mesh.triangles length must be a multiple of 3");
                foreach (int i in value)
                    if (i < 0 || i >= m_Vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                m_Triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        T[] Sized<T>(T[] value, string what)
        {
            if (value.Length != 0 && value.Length != m_Vertices.Length)
                throw new ArgumentException("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return (T[])value.Clone();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Per-vertex tangents from the triangles' uv directions, orthogonal to the normals; w is the bitangent sign.
        public void RecalculateTangents()
        {
            int n = m_Vertices.Length;
            if (m_Normals.Length != n || m_UV.Length != n) throw new InvalidOperationException("RecalculateTangents needs normals and uv on every vertex");
            var tan = new Vector3[n];
            var bitan = new Vector3[n];
            for (int t = 0; t < m_Triangles.Length; t += 3)
            {
                int a = m_Triangles[t], b = m_Triangles[t + 1], c = m_Triangles[t + 2];
                Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(r) < 1e-12f) continue;
                Vector3 s = (e1 * d2.y - e2 * d1.y) / r, u = (e2 * d1.x - e1 * d2.x) / r;
                foreach (int i in new[] { a, b, c }) { tan[i] += s; bitan[i] += u; }
            }
            m_Tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nrm = m_Normals[i], t = (tan[i] - nrm * Vector3.Dot(nrm, tan[i])).normalized;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(nrm, t), bitan[i]) < 0f ? -1f : 1f);
            }
        }

        public int blendShapeCount => shapes.Count;
        public string GetBlendShapeName(int shapeIndex) => shapes[shapeIndex].name;

        // A frame of a new name starts a shape; more frames of a shape need increasing weights.
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = m_Vertices.Length;
            if (deltaVertices == null || deltaVertices.Length != n || deltaNormals != null && deltaNormals.Length != n || deltaTangents != null && deltaTangents.Length != n)
                throw new ArgumentException("AddBlendShapeFrame: the delta arrays must match the vertex count " + n);
            int index = shapes.FindIndex(s => s.name == shapeName);
            if (index < 0) { shapes.Add((shapeName, new List<(float, Vector3[], Vector3[], Vector3[])>())); index = shapes.Count - 1; }
            var frames = shapes[index].frames;
            if (frames.Count > 0 && frameWeight <= frames[frames.Count - 1].weight)
                throw new ArgumentException("AddBlendShapeFrame: frame weights of '" + shapeName + "' must increase");
            frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        // Copies the frame's deltas into the given arrays (each null or vertexCount long); missing deltas read as zero.
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = shapes[shapeIndex].frames[frameIndex];
            Fill(frame.vertices, deltaVertices);
            Fill(frame.normals, deltaNormals);
            Fill(frame.tangents, deltaTangents);
        }

        void Fill(Vector3[] from, Vector3[] to)
        {
            if (to == null) return;
            if (to.Length != m_Vertices.Length) throw new ArgumentException("GetBlendShapeFrameVertices: arrays must be vertexCount long");
            for (int i = 0; i < to.Length; i++) to[i] = from != null ? from[i] : Vector3.zero;
        }
    }
}
