/*
 * Rasterizes a sprite mesh into a flat colour buffer. Draw walks the triangle list and treats
 * vertex positions as fractions of the output size. For each output pixel whose centre falls
 * inside a triangle, it interpolates the UVs and fills the pixel through Sample, which blends four
 * texels of the source. Channel does the per-channel blend. Pixels no triangle covers stay at the
 * default all-zero Color32, and overlapping triangles overwrite in list order.
 */
using System;
using UnityEngine;

namespace TriggerRailgunner
{
    /// <summary>
    /// Rasterizes a sprite's triangles into a pixel buffer, sampling the source texture bilinearly.
    /// </summary>
    internal static class UiSpriteRaster
    {
        internal static Color32[] Draw(int width, int height, Vector2[] positions, Vector2[] uv, ushort[] triangles,
            Color32[] source, int sourceWidth, int sourceHeight)
        {
            // Row-major, index py * width + px; it starts fully cleared, so uncovered pixels stay
            // transparent.
            var result = new Color32[width * height];
            for (var t = 0; t < triangles.Length; t += 3)
            {
                int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
                Vector2 p0 = positions[i0], p1 = positions[i1], p2 = positions[i2];
                // Twice the signed area of the triangle. Dividing by it below turns edge functions
                // into barycentric weights whatever the winding.
                var area = (p1.y - p2.y) * (p0.x - p2.x) + (p2.x - p1.x) * (p0.y - p2.y);
                // A degenerate triangle would divide by zero in the weights, so it is skipped.
                if (Math.Abs(area) < 1e-10f) continue;

                // Bounding box in pixel space, clamped to the buffer. For example, x spanning
                // 0.25..0.5 at width 8 gives columns 2..4.
                var minX = Math.Max(0, (int)Math.Floor(Math.Min(p0.x, Math.Min(p1.x, p2.x)) * width));
                var maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(p0.x, Math.Max(p1.x, p2.x)) * width));
                var minY = Math.Max(0, (int)Math.Floor(Math.Min(p0.y, Math.Min(p1.y, p2.y)) * height));
                var maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(p0.y, Math.Max(p1.y, p2.y)) * height));

                for (var py = minY; py <= maxY; py++)
                    for (var px = minX; px <= maxX; px++)
                    {
                        // Tests the pixel centre, not its corner.
                        var x = (px + 0.5f) / width;
                        var y = (py + 0.5f) / height;
                        var w0 = ((p1.y - p2.y) * (x - p2.x) + (p2.x - p1.x) * (y - p2.y)) / area;
                        var w1 = ((p2.y - p0.y) * (x - p2.x) + (p0.x - p2.x) * (y - p2.y)) / area;
                        var w2 = 1f - w0 - w1;
                        // The small negative tolerance keeps pixels that lie exactly on a shared
                        // edge, so neighbouring triangles leave no seams.
                        if (w0 < -1e-5f || w1 < -1e-5f || w2 < -1e-5f) continue;
                        var u = uv[i0].x * w0 + uv[i1].x * w1 + uv[i2].x * w2;
                        var v = uv[i0].y * w0 + uv[i1].y * w1 + uv[i2].y * w2;
                        result[py * width + px] = Sample(source, sourceWidth, sourceHeight, u, v);
                    }
            }

            return result;
        }

        private static Color32 Sample(Color32[] pixels, int width, int height, float u, float v)
        {
            // The −0.5 aligns texel centres. With u 0.5 and width 4, x is 1.5, so x0 is 1, x1 is 2
            // and fx is 0.5. Clamping repeats the edge texels instead of wrapping.
            var x = Math.Max(0f, Math.Min(width - 1f, u * width - 0.5f));
            var y = Math.Max(0f, Math.Min(height - 1f, v * height - 0.5f));
            var x0 = (int)x;
            var y0 = (int)y;
            // On the last column or row, both samples read the same texel.
            var x1 = Math.Min(width - 1, x0 + 1);
            var y1 = Math.Min(height - 1, y0 + 1);
            var fx = x - x0;
            var fy = y - y0;
            var topLeft = pixels[y0 * width + x0];
            var topRight = pixels[y0 * width + x1];
            var bottomLeft = pixels[y1 * width + x0];
            var bottomRight = pixels[y1 * width + x1];
            return new Color32(
                Channel(topLeft.r, topRight.r, bottomLeft.r, bottomRight.r, fx, fy),
                Channel(topLeft.g, topRight.g, bottomLeft.g, bottomRight.g, fx, fy),
                Channel(topLeft.b, topRight.b, bottomLeft.b, bottomRight.b, fx, fy),
                Channel(topLeft.a, topRight.a, bottomLeft.a, bottomRight.a, fx, fy));
        }

        private static byte Channel(byte a, byte b, byte c, byte d, float x, float y)
        {
            var top = a + (b - a) * x;
            var bottom = c + (d - c) * x;
            // Two lerps along x, then one along y, rounded and clamped back into byte range.
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(top * (1f - y) + bottom * y)));
        }
    }

    internal struct ScopeVertex
    {
        internal Vector2 Position;
        internal Color Color;
        internal byte Layout;
        internal byte Layer;
    }
}
