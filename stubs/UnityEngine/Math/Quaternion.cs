// Stand-in for UnityEngine's Quaternion (plain, written from the plugin's calls; not Unity's code).
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - 1e-6f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);

        Quaternion Scaled(float s) => new Quaternion(x * s, y * s, z * s, w * s);
        Quaternion Normalized() { float n = (float)Math.Sqrt(Dot(this, this)); return n < 1e-12f ? identity : Scaled(1f / n); }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            if (axis.sqrMagnitude < 1e-12f) return identity;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            Vector3 a = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(a.x, a.y, a.z, (float)Math.Cos(half));
        }

        // Unity's order: Z first, then X, then Y (about the fixed axes).
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward vector gives identity here without a message; Unity also logs that
            // the look rotation viewing vector is zero.
            if (forward.sqrMagnitude < 1e-10f) return identity;
            Vector3 z = forward.normalized, right = Vector3.Cross(upwards, z);
            if (right.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, z);
            Vector3 x = right.normalized;
            return FromBasis(x, Vector3.Cross(z, x), z);
        }

        // Rotation whose matrix has the orthonormal columns x, y, z.
        static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
        {
            float trace = x.x + y.y + z.z, s;
            if (trace > 0f)
            {
                s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s * 0.25f).Normalized();
            }
            if (x.x > y.y && x.x > z.z)
            {
                s = (float)Math.Sqrt(1f + x.x - y.y - z.z) * 2f;
                return new Quaternion(s * 0.25f, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s).Normalized();
            }
            if (y.y > z.z)
            {
                s = (float)Math.Sqrt(1f + y.y - x.x - z.z) * 2f;
                return new Quaternion((y.x + x.y) / s, s * 0.25f, (z.y + y.z) / s, (z.x - x.z) / s).Normalized();
            }
            s = (float)Math.Sqrt(1f + z.z - x.x - y.y) * 2f;
            return new Quaternion((z.x + x.z) / s, (z.y + y.z) / s, s * 0.25f, (x.y - y.x) / s).Normalized();
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            if (fromDirection.sqrMagnitude < 1e-12f || toDirection.sqrMagnitude < 1e-12f) return identity;
            Vector3 f = fromDirection.normalized, t = toDirection.normalized, c = Vector3.Cross(f, t);
            float d = Vector3.Dot(f, t);
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, f);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, f);
                return AngleAxis(180f, axis);
            }
            return new Quaternion(c.x, c.y, c.z, 1f + d).Normalized();
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = Dot(a, b);
            if (d < 0f) { b = b.Scaled(-1f); d = -d; }
            if (d > 0.9995f) return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).Normalized();
            float theta = (float)Math.Acos(d), sin = (float)Math.Sin(theta);
            float wa = (float)Math.Sin((1f - t) * theta) / sin, wb = (float)Math.Sin(t * theta) / sin;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).Normalized();
        }

        // Degrees in 0..360 that Euler(x, y, z) turns back into this rotation (Z first, then X, then Y).
        public Vector3 eulerAngles
        {
            // This property only has a getter here, while Unity's eulerAngles can also be set to
            // build the rotation from degrees.
            get
            {
                Quaternion q = Normalized();
                float fx = 2f * (q.x * q.z + q.y * q.w), fz = 1f - 2f * (q.x * q.x + q.y * q.y), c = (float)Math.Sqrt(fx * fx + fz * fz), y, z;
                float x = (float)Math.Atan2(2f * (q.x * q.w - q.y * q.z), c);
                if (c > 1e-4f)
                {
                    y = (float)Math.Atan2(fx, fz);
                    z = (float)Math.Atan2(2f * (q.x * q.y + q.z * q.w), 1f - 2f * (q.x * q.x + q.z * q.z));
                }
                else
                {
                    y = (float)Math.Atan2(2f * (q.y * q.w - q.x * q.z), 1f - 2f * (q.y * q.y + q.z * q.z));
                    z = 0f;
                }
                return new Vector3(Degrees(x), Degrees(y), Degrees(z));
            }
        }
        static float Degrees(float radians) => (radians * Mathf.Rad2Deg % 360f + 360f) % 360f;

        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Quaternion q = Normalized();
            angle = 2f * (float)Math.Acos(Mathf.Clamp(q.w, -1f, 1f)) * Mathf.Rad2Deg;
            float s = (float)Math.Sqrt(Math.Max(0f, 1f - q.w * q.w));
            axis = s < 1e-6f ? Vector3.right : new Vector3(q.x / s, q.y / s, q.z / s);
        }
    }
}
