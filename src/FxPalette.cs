/*
 * Recolors colors into a fixed blue-to-pale palette while keeping each color's brightness and
 * alpha, so effects keep their light and dark areas. The Color32, Gradient and particle
 * MinMaxGradient overloads all end in the float Color overload. That overload scales the color so
 * its brightest channel is 1, reads hue and saturation, and picks a point between the two palette
 * colors: saturated inputs land on blue and greyish ones on pale. The redOnly flag limits the
 * change to saturated reddish hues and returns everything else unchanged.
 */
using System;
using UnityEngine;

namespace TriggerRailgunner
{
    internal static class FxPalette
    {
        private static readonly Color Blue = new Color(0f, 0.6666667f, 1f);
        private static readonly Color Pale = new Color(0.8f, 0.94f, 1f);

        internal static Color Tint(Color c) { return Tint(c, 0f, false); }

        internal static Color Tint(Color c, float extraWhite) { return Tint(c, extraWhite, false); }

        /// <summary>
        /// Near-black input is returned as is, which also keeps the division by peak away from
        /// zero. Example: pure red (1,0,0) has saturation 1, so white is 0 and the result is Blue.
        /// Mid grey (0.5,0.5,0.5) has saturation 0, so white is 1 and the result is Pale times 0.5,
        /// about (0.4,0.47,0.5).
        /// </summary>
        internal static Color Tint(Color c, float extraWhite, bool redOnly)
        {
            float peak = Math.Max(c.r, Math.Max(c.g, c.b));
            if (peak < 0.0001f) { return c; }
            float hue, saturation, value;
            Color.RGBToHSV(new Color(c.r / peak, c.g / peak, c.b / peak), out hue, out saturation, out value);
            // With redOnly, only hues at or below 0.07 or at or above 0.84, with saturation of at
            // least 0.25, go on; greys and all other hues come back unchanged.
            if (redOnly && (saturation < 0.25f || hue > 0.07f && hue < 0.84f)) { return c; }
            float white = Mathf.Clamp01((0.85f - saturation) / 0.85f);
            // Smoothstep eases the 0..1 whiteness. extraWhite then pushes it further toward Pale,
            // and the clamp keeps it in range.
            white = white * white * (3f - 2f * white);
            white = Mathf.Clamp01(white + extraWhite);
            Color tinted = Color.Lerp(Blue, Pale, white);
            // Multiplying by peak restores the input's brightness, and the original alpha is kept.
            return new Color(tinted.r * peak, tinted.g * peak, tinted.b * peak, c.a);
        }

        /// <summary>
        /// The alpha byte is passed through directly rather than round-tripped through float.
        /// </summary>
        internal static Color32 Tint(Color32 c, bool redOnly = false)
        {
            Color tinted = Tint(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f), 0f, redOnly);
            return new Color32(ToByte(tinted.r), ToByte(tinted.g), ToByte(tinted.b), c.a);
        }

        private static byte ToByte(float x)
        {
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(x * 255f)));
        }

        internal static Gradient Tint(Gradient g, bool redOnly = false)
        {
            // The keys are tinted in a local array and set on a new Gradient, so the input
            // gradient is not changed. Earlier keys get more white: a key at time 0 gets 0.3
            // extra, at 0.5 it gets 0.15, and at 1 it gets none.
            if (g == null) { return g; }
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = Tint(keys[i].color, 0.3f * (1f - keys[i].time), redOnly);
            }
            // A single changed key is widened into two keys, whiter at the start and plain at the
            // end, so a flat gradient still fades. Reading g.colorKeys again yields the untinted
            // color.
            if (keys.Length == 1 && keys[0].color != g.colorKeys[0].color)
            {
                keys = new[]
                {
                    new GradientColorKey(Tint(g.colorKeys[0].color, 0.3f, redOnly), 0f),
                    new GradientColorKey(Tint(g.colorKeys[0].color, 0f, redOnly), 1f)
                };
            }
            Gradient result = new Gradient { mode = g.mode };
            result.SetKeys(keys, g.alphaKeys);
            return result;
        }

        internal static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, bool redOnly = false)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    // If tinting leaves the color unchanged, such as a non-red color with redOnly,
                    // the gradient is returned as is. Otherwise it becomes a two-color random pick
                    // whose minimum is 0.25 whiter.
                    if (Tint(g.color, 0f, redOnly) == g.color) { return g; }
                    return new ParticleSystem.MinMaxGradient(Tint(g.color, 0.25f, redOnly), Tint(g.color, 0f, redOnly));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Tint(g.colorMin, 0.25f, redOnly), Tint(g.colorMax, 0f, redOnly));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradient, redOnly));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin, redOnly), Tint(g.gradientMax, redOnly));
                case ParticleSystemGradientMode.RandomColor:
                    // Building from a gradient gives Gradient mode, so the mode is set back to
                    // RandomColor.
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradient, redOnly))
                    { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    return g;
            }
        }
    }
}
