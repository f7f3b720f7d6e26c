using System;

namespace TriggerRailgunner
{
    /// <summary>
    /// One shared definition of "gold" for tinting interface pixels.
    /// </summary>
    internal static class UiPalette
    {
        /// <summary>
        /// Pulls a pixel toward gold while keeping its brightness. Grays and anything too dark
        /// are left as they are.
        /// </summary>
        internal static UnityEngine.Color Tint(UnityEngine.Color c, bool allColors)
        {
            // Brightness is the largest channel, so a pixel keeps its value while only its hue and
            // saturation change.
            var mx = Math.Max(c.r, Math.Max(c.g, c.b));
            var mn = Math.Min(c.r, Math.Min(c.g, c.b));
            // Near-black pixels and low-saturation ones stay as they are: (0.5, 0.45, 0.45) has a
            // spread of 0.05, under 0.5 × 0.15 = 0.075.
            if (mx < 0.04f || mx - mn < mx * 0.15f) return c;
            // Unless all colours are requested, only reddish pixels are tinted
            if (!allColors && (!(c.r > c.g * 1.08f) || c.r < c.b * 0.62f)) return c;
            // Gold at the same brightness: (0.8, 0.3, 0.2) becomes (0.8, 0.648, 0.112).
            return new UnityEngine.Color(mx, mx * 0.81f, mx * 0.14f, c.a);
        }

        internal static UnityEngine.Color32 Pixel(UnityEngine.Color32 c, bool allColors)
        {
            var t = Tint(new UnityEngine.Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f), allColors);
            // Alpha comes from the input byte, so the float round trip cannot shift it.
            return new UnityEngine.Color32(ToByte(t.r), ToByte(t.g), ToByte(t.b), c.a);
        }

        private static byte ToByte(float x)
        {
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(x * 255)));
        }
    }
}
