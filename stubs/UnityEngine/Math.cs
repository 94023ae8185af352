// Stand-in for UnityEngine's value types: vectors, Quaternion, Matrix4x4, Bounds, Rect, Color, Mathf.
using System;
using System.Globalization;
using System.Linq;
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override bool Equals(object o) => o is Vector2 v && (x, y).Equals((v.x, v.y));
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }
    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && (x, y, z).Equals((v.x, v.y, v.z));
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
        public static bool operator ==(Vector4 a, Vector4 b) { float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z, dw = a.w - b.w; return dx * dx + dy * dy + dz * dz + dw * dw < 1e-10f; }
        public static bool operator !=(Vector4 a, Vector4 b) => !(a == b);
        public override bool Equals(object o) => o is Vector4 v && (x, y, z, w).Equals((v.x, v.y, v.z, v.w));
        public override int GetHashCode() => (x, y, z, w).GetHashCode();
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        static Quaternion Axis(float deg, int i) { float h = deg * Mathf.Deg2Rad / 2, s = Mathf.Sin(h); return new Quaternion(i == 0 ? s : 0, i == 1 ? s : 0, i == 2 ? s : 0, Mathf.Cos(h)); }
        // Unity's order: Z first, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        /// <summary>
        /// Unlike Unity, where upwards defaults to Vector3.up, this stub requires it. A zero
        /// forward gives the identity here without a message, whereas Unity also logs that the
        /// viewing vector is zero.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            if (f == Vector3.zero) return identity;
            var r = Vector3.Cross(upwards, f);
            // Up parallel to forward: any perpendicular right axis will do.
            if (r.sqrMagnitude < 1e-12f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.right, f);
            r = r.normalized;
            return FromBasis(r, Vector3.Cross(f, r), f);
        }
        // Quaternion of the rotation matrix whose columns are the orthonormal axes a, b, c.
        internal static Quaternion FromBasis(Vector3 a, Vector3 b, Vector3 c)
        {
            float t = a.x + b.y + c.z, s;
            if (t > 0) { s = Mathf.Sqrt(t + 1) * 2; return new Quaternion((b.z - c.y) / s, (c.x - a.z) / s, (a.y - b.x) / s, s / 4); }
            if (a.x > b.y && a.x > c.z) { s = Mathf.Sqrt(1 + a.x - b.y - c.z) * 2; return new Quaternion(s / 4, (b.x + a.y) / s, (c.x + a.z) / s, (b.z - c.y) / s); }
            if (b.y > c.z) { s = Mathf.Sqrt(1 + b.y - a.x - c.z) * 2; return new Quaternion((b.x + a.y) / s, s / 4, (c.y + b.z) / s, (c.x - a.z) / s); }
            s = Mathf.Sqrt(1 + c.z - a.x - b.y) * 2; return new Quaternion((c.x + a.z) / s, (c.y + b.z) / s, s / 4, (a.y - b.x) / s);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z); var t = 2 * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w > 1 - 1e-6f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && (x, y, z, w).Equals((q.x, q.y, q.z, q.w));
        public override int GetHashCode() => (x, y, z, w).GetHashCode();
    }
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
        // Row-major copy: element [r, c] at r * 4 + c.
        float[] A => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        static Matrix4x4 M(float[] a) => new Matrix4x4 { m00 = a[0], m01 = a[1], m02 = a[2], m03 = a[3], m10 = a[4], m11 = a[5], m12 = a[6], m13 = a[7], m20 = a[8], m21 = a[9], m22 = a[10], m23 = a[11], m30 = a[12], m31 = a[13], m32 = a[14], m33 = a[15] };
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 a = q * new Vector3(s.x, 0, 0), b = q * new Vector3(0, s.y, 0), c = q * new Vector3(0, 0, s.z);
            return new Matrix4x4 { m00 = a.x, m10 = a.y, m20 = a.z, m01 = b.x, m11 = b.y, m21 = b.z, m02 = c.x, m12 = c.y, m22 = c.z, m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1 };
        }
        public static Matrix4x4 operator *(Matrix4x4 p, Matrix4x4 q)
        {
            float[] a = p.A, b = q.A, r = new float[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return M(r);
        }
        // Gauss-Jordan with partial pivoting; a singular matrix gives the zero matrix, as in Unity.
        public Matrix4x4 inverse
        {
            get
            {
                float[] a = A, r = identity.A;
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c])) p = i;
                    if (a[p * 4 + c] == 0) return default;
                    for (int j = 0; j < 4; j++) { (a[c * 4 + j], a[p * 4 + j]) = (a[p * 4 + j], a[c * 4 + j]); (r[c * 4 + j], r[p * 4 + j]) = (r[p * 4 + j], r[c * 4 + j]); }
                    float d = a[c * 4 + c];
                    for (int j = 0; j < 4; j++) { a[c * 4 + j] /= d; r[c * 4 + j] /= d; }
                    for (int i = 0; i < 4; i++)
                    {
                        if (i == c) continue;
                        float f = a[i * 4 + c];
                        for (int j = 0; j < 4; j++) { a[i * 4 + j] -= f * a[c * 4 + j]; r[i * 4 + j] -= f * r[c * 4 + j]; }
                    }
                }
                return M(r);
            }
        }
        public Vector3 MultiplyPoint3x4(Vector3 v) => MultiplyVector(v) + new Vector3(m03, m13, m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        public Vector4 GetColumn(int i) { var a = A; return new Vector4(a[i], a[4 + i], a[8 + i], a[12 + i]); }
        public Quaternion rotation => Quaternion.FromBasis(((Vector3)GetColumn(0)).normalized, ((Vector3)GetColumn(1)).normalized, ((Vector3)GetColumn(2)).normalized);
        public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
    }
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        void MinMax(Vector3 lo, Vector3 hi) { extents = (hi - lo) * 0.5f; center = lo + extents; }
        public void Encapsulate(Vector3 p) => MinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) => MinMax(Vector3.Min(min, b.min), Vector3.Max(max, b.max));
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x; public float xMax => x + width; public float yMin => y; public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color red => new Color(1, 0, 0);
        public static bool operator ==(Color p, Color q) => new Vector4(p.r, p.g, p.b, p.a) == new Vector4(q.r, q.g, q.b, q.a);
        public static bool operator !=(Color p, Color q) => !(p == q);
        static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public override bool Equals(object o) => o is Color c && (r, g, b, a).Equals((c.r, c.g, c.b, c.a));
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180, Rad2Deg = 180 / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Max(params int[] v) => v.Length == 0 ? 0 : v.Max();
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }
}
