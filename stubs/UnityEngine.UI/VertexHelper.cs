// Stand-in for Unity UI's VertexHelper (plain, written from the plugin's calls; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();

        // Stand-in only: the triangle list, three indices a triangle.
        public List<int> Indices { get; } = new List<int>();
        public int currentVertCount => vertices.Count;
        public int currentIndexCount => Indices.Count;

        public void Clear()
        {
            vertices.Clear();
            Indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) =>
            vertices.Add(new UIVertex { position = position, color = color, uv0 = new Vector4(uv0.x, uv0.y, 0f, 0f) });

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            Indices.Add(idx0);
            Indices.Add(idx1);
            Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in Indices) stream.Add(vertices[i]);
        }
    }
}
