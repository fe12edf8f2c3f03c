// Stand-in for the Unity engine's math types (Vector2, Vector3, Quaternion, Matrix4x4, Color, Mathf,
// Bounds, Rect): only the members this repository calls, computed for real.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);

        public static Vector2 one => new Vector2(1, 1);

        public float sqrMagnitude => x * x + y * y;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 one => new Vector3(1, 1, 1);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;

        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;

        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
    }

    public struct Matrix4x4
    {
        private float[] m;

        public static Matrix4x4 identity
        {
            get
            {
                var result = new Matrix4x4();
                for (int i = 0; i < 4; i++) result[i, i] = 1;
                return result;
            }
        }

        public float this[int row, int column]
        {
            get { return m == null ? 0 : m[row * 4 + column]; }
            set
            {
                if (m == null) m = new float[16];
                m[row * 4 + column] = value;
            }
        }

        public Matrix4x4 inverse
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(ToNumerics(), out var inverted);
                var result = new Matrix4x4();
                for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) result[r, c] = Element(inverted, r, c);
                return result;
            }
        }

        public static Matrix4x4 TRS(Vector3 position, Quaternion q, Vector3 scale)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            var rotation = new[,]
            {
                { 1 - 2 * (y * y + z * z), 2 * (x * y - z * w), 2 * (x * z + y * w) },
                { 2 * (x * y + z * w), 1 - 2 * (x * x + z * z), 2 * (y * z - x * w) },
                { 2 * (x * z - y * w), 2 * (y * z + x * w), 1 - 2 * (x * x + y * y) }
            };
            var result = identity;
            var s = new[] { scale.x, scale.y, scale.z };
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) result[r, c] = rotation[r, c] * s[c];
            result[0, 3] = position.x;
            result[1, 3] = position.y;
            result[2, 3] = position.z;
            return result;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var result = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++)
            {
                float sum = 0;
                for (int k = 0; k < 4; k++) sum += a[r, k] * b[k, c];
                result[r, c] = sum;
            }
            return result;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, float d)
        {
            var result = new Matrix4x4();
            for (int i = 0; i < 16; i++) result[i / 4, i % 4] = a[i / 4, i % 4] * d;
            return result;
        }

        public static Matrix4x4 operator +(Matrix4x4 a, Matrix4x4 b)
        {
            var result = new Matrix4x4();
            for (int i = 0; i < 16; i++) result[i / 4, i % 4] = a[i / 4, i % 4] + b[i / 4, i % 4];
            return result;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
                this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
                this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
        }

        public Vector3 MultiplyVector(Vector3 v)
        {
            return MultiplyPoint3x4(v) - MultiplyPoint3x4(Vector3.zero);
        }

        private System.Numerics.Matrix4x4 ToNumerics()
        {
            return new System.Numerics.Matrix4x4(
                this[0, 0], this[0, 1], this[0, 2], this[0, 3],
                this[1, 0], this[1, 1], this[1, 2], this[1, 3],
                this[2, 0], this[2, 1], this[2, 2], this[2, 3],
                this[3, 0], this[3, 1], this[3, 2], this[3, 3]);
        }

        private static float Element(System.Numerics.Matrix4x4 n, int r, int c)
        {
            var rows = new[,]
            {
                { n.M11, n.M12, n.M13, n.M14 }, { n.M21, n.M22, n.M23, n.M24 },
                { n.M31, n.M32, n.M33, n.M34 }, { n.M41, n.M42, n.M43, n.M44 }
            };
            return rows[r, c];
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1, 1, 1, 1);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public override string ToString() => "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float f) => Math.Abs(f);

        public static float Sin(float f) => (float)Math.Sin(f);

        public static float Cos(float f) => (float)Math.Cos(f);

        public static float Pow(float f, float p) => (float)Math.Pow(f, p);

        public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;

        public static float InverseLerp(float a, float b, float value) => a == b ? 0 : Clamp01((value - a) / (b - a));

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
