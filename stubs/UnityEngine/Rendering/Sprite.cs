// Stand-in for UnityEngine's Sprite (plain, written from the plugin's calls; not Unity's code).
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        Vector2[] verts, uvs;
        ushort[] tris;

        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Vector2[] vertices => (Vector2[])verts.Clone();
        public Vector2[] uv => (Vector2[])uvs.Clone();
        public ushort[] triangles => (ushort[])tris.Clone();

        // pivot is given as a fraction of rect and kept in pixels; the mesh is a quad over the rect (FullRect) or over its
        // non-transparent pixels (Tight, which needs a readable texture: otherwise the full rect is used).
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (rect.width <= 0f || rect.height <= 0f || rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                System.Console.WriteLine("[Error  : Unity] Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            Rect area = new Rect(0f, 0f, rect.width, rect.height);
            Rect? opaque = meshType == SpriteMeshType.Tight ? texture.OpaqueBounds(rect) : null;
            if (opaque.HasValue)
            {
                Rect o = opaque.Value;
                float x0 = Mathf.Max(0f, o.x - extrude), y0 = Mathf.Max(0f, o.y - extrude);
                area = new Rect(x0, y0, Mathf.Min(rect.width, o.xMax + extrude) - x0, Mathf.Min(rect.height, o.yMax + extrude) - y0);
            }
            var sprite = new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border,
                verts = new Vector2[4], uvs = new Vector2[4], tris = new ushort[] { 0, 1, 2, 2, 3, 0 }
            };
            // The mesh is always a four-vertex quad, even for Tight, where Unity traces a polygon
            // around the opaque pixels.
            float[] xs = { area.xMin, area.xMin, area.xMax, area.xMax }, ys = { area.yMin, area.yMax, area.yMax, area.yMin };
            for (int i = 0; i < 4; i++)
            {
                sprite.verts[i] = new Vector2((xs[i] - sprite.pivot.x) / pixelsPerUnit, (ys[i] - sprite.pivot.y) / pixelsPerUnit);
                sprite.uvs[i] = new Vector2((rect.x + xs[i]) / texture.width, (rect.y + ys[i]) / texture.height);
            }
            return sprite;
        }
    }
}
