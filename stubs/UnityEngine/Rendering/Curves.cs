// Stand-in for UnityEngine's Gradient and AnimationCurve (plain, written from the plugin's calls; not Unity's code).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        [field: SerializeField] public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = value.OrderBy(k => k.time).ToArray(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        internal Gradient Copy() => new Gradient { m_ColorKeys = m_ColorKeys, m_AlphaKeys = m_AlphaKeys, mode = mode };

        public Color Evaluate(float time)
        {
            Color c = Pick(m_ColorKeys, k => k.time, k => k.color, time);
            c.a = Pick(m_AlphaKeys, k => k.time, k => new Color(k.alpha, 0f, 0f), time).r;
            return c;
        }

        // Blend: interpolates between the keys around t; Fixed: the first key at or after t.
        Color Pick<T>(T[] keys, Func<T, float> time, Func<T, Color> value, float t)
        {
            int i = 0;
            while (i < keys.Length && time(keys[i]) < t) i++;
            if (i == 0) return value(keys[0]);
            if (i == keys.Length) return value(keys[i - 1]);
            if (mode == GradientMode.Fixed) return value(keys[i]);
            return Color.Lerp(value(keys[i - 1]), value(keys[i]), (t - time(keys[i - 1])) / (time(keys[i]) - time(keys[i - 1])));
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;

        public AnimationCurve() : this(new Keyframe[0]) { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = value.OrderBy(k => k.time).ToArray(); }

        /// <summary>
        /// With timeStart equal to timeEnd this stub still makes two keys; Unity makes one key at
        /// timeStart.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        // Hermite interpolation between the keys around time; clamped to the end keys outside them.
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            int i = 0;
            while (i < m_Keys.Length && m_Keys[i].time < time) i++;
            if (i == 0) return m_Keys[0].value;
            if (i == m_Keys.Length) return m_Keys[i - 1].value;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time, t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }
}
