// Stand-in for the Unity engine's math types (vectors, quaternions, matrices, bounds, colours, Mathf), with Unity's conventions; the engine itself is not on these machines.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public float this[int i] { get => Unsafe.Add(ref x, (uint)i < 3 ? i : throw new IndexOutOfRangeException()); set => Unsafe.Add(ref x, (uint)i < 3 ? i : throw new IndexOutOfRangeException()) = value; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public Vector3 eulerAngles
    {
        get
        {
            float n = MathF.Sqrt(x * x + y * y + z * z + w * w);
            var m = Matrix4x4.TRS(Vector3.zero, new Quaternion(x / n, y / n, z / n, w / n), Vector3.one);
            float ex = MathF.Asin(Mathf.Clamp(-m.m12, -1, 1)), ey, ez;
            if (MathF.Abs(m.m12) < 0.99999f) { ey = MathF.Atan2(m.m02, m.m22); ez = MathF.Atan2(m.m10, m.m11); }
            else { ey = MathF.Atan2(-m.m20, m.m00); ez = 0; }
            static float W(float a) { a = Mathf.Repeat(a * Mathf.Rad2Deg, 360); return a >= 360 ? 0 : a; }
            return new(W(ex), W(ey), W(ez));
        }
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
    public static Quaternion Inverse(Quaternion q)
    {
        float d = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return new(-q.x / d, -q.y / d, -q.z / d, q.w / d);
    }
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        var a = axis.normalized;
        float h = angle * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
        return new(a.x * s, a.y * s, a.z * s, MathF.Cos(h));
    }
    public static Quaternion LookRotation(Vector3 forward)
    {
        var f = forward.normalized;
        if (f.sqrMagnitude == 0) return identity;
        var r = Vector3.Cross(Vector3.up, f);
        r = r.sqrMagnitude < 1e-10f ? Vector3.right : r.normalized;
        var u = Vector3.Cross(f, r);
        return new Matrix4x4 { m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z, m33 = 1 }.rotation;
    }
}

public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    public float this[int row, int col]
    {
        get => Unsafe.Add(ref m00, Ix(row, col));
        set => Unsafe.Add(ref m00, Ix(row, col)) = value;
    }
    static int Ix(int r, int c) => (uint)r < 4 && (uint)c < 4 ? r + c * 4 : throw new IndexOutOfRangeException();
    public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
    public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
    {
        float x = q.x, y = q.y, z = q.z, w = q.w;
        return new Matrix4x4
        {
            m00 = (1 - 2 * (y * y + z * z)) * s.x, m10 = 2 * (x * y + z * w) * s.x, m20 = 2 * (x * z - y * w) * s.x,
            m01 = 2 * (x * y - z * w) * s.y, m11 = (1 - 2 * (x * x + z * z)) * s.y, m21 = 2 * (y * z + x * w) * s.y,
            m02 = 2 * (x * z + y * w) * s.z, m12 = 2 * (y * z - x * w) * s.z, m22 = (1 - 2 * (x * x + y * y)) * s.z,
            m03 = p.x, m13 = p.y, m23 = p.z, m33 = 1,
        };
    }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var m = new Matrix4x4();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }
    public Vector3 MultiplyPoint3x4(Vector3 v) => MultiplyVector(v) + new Vector3(m03, m13, m23);
    public Vector3 MultiplyVector(Vector3 v) => new(
        m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
    public Matrix4x4 inverse
    {
        get
        {
            var n = new System.Numerics.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
            var m = new Matrix4x4();
            if (!System.Numerics.Matrix4x4.Invert(n, out var i)) return m;
            for (int k = 0; k < 16; k++) m[k / 4, k % 4] = i[k / 4, k % 4];
            return m;
        }
    }
    public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
    public Quaternion rotation
    {
        get
        {
            var s = lossyScale;
            float a = m00 / s.x, b = m01 / s.y, c = m02 / s.z, d = m10 / s.x, e = m11 / s.y, f = m12 / s.z, g = m20 / s.x, h = m21 / s.y, k = m22 / s.z, t = a + e + k, r;
            if (t > 0) { r = MathF.Sqrt(t + 1) * 2; return new((h - f) / r, (c - g) / r, (d - b) / r, r / 4); }
            if (a > e && a > k) { r = MathF.Sqrt(1 + a - e - k) * 2; return new(r / 4, (b + d) / r, (c + g) / r, (h - f) / r); }
            if (e > k) { r = MathF.Sqrt(1 + e - a - k) * 2; return new((b + d) / r, r / 4, (f + h) / r, (c - g) / r); }
            r = MathF.Sqrt(1 + k - a - e) * 2; return new((c + g) / r, (f + h) / r, r / 4, (d - b) / r);
        }
    }
}

public struct Ray
{
    Vector3 dir;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; dir = direction.normalized; }
    public Vector3 origin { get; set; }
    public Vector3 direction => dir;
    public Vector3 GetPoint(float distance) => origin + dir * distance;
}

public struct Bounds
{
    Vector3 c, e;
    public Bounds(Vector3 center, Vector3 size) { c = center; e = size * 0.5f; }
    public Vector3 center => c;
    public Vector3 size => e * 2;
    public Vector3 min => c - e;
    public Vector3 max => c + e;
    public void Encapsulate(Vector3 p)
    {
        Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
        c = (lo + hi) * 0.5f; e = (hi - lo) * 0.5f;
    }
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public bool IntersectRay(Ray ray, out float distance)
    {
        float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
        Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
        distance = 0;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
            float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
            t0 = MathF.Max(t0, MathF.Min(a, b)); t1 = MathF.Min(t1, MathF.Max(a, b));
            if (t0 > t1) return false;
        }
        if (t1 < 0) return false;
        distance = MathF.Max(t0, 0);
        return true;
    }
}

public struct Rect
{
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float x { get; set; }
    public float y { get; set; }
    public float width { get; set; }
    public float height { get; set; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1) { }
    public static Color white => new(1, 1, 1, 1);
    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
    {
        float mx = MathF.Max(rgb.r, MathF.Max(rgb.g, rgb.b)), d = mx - MathF.Min(rgb.r, MathF.Min(rgb.g, rgb.b));
        V = mx; S = mx > 0 ? d / mx : 0;
        if (d <= 0) { H = 0; return; }
        H = rgb.r == mx ? (rgb.g - rgb.b) / d : rgb.g == mx ? 2 + (rgb.b - rgb.r) / d : 4 + (rgb.r - rgb.g) / d;
        H /= 6; if (H < 0) H += 1;
    }
    public static Color HSVToRGB(float H, float S, float V)
    {
        if (S <= 0) return new(V, V, V);
        float h = Mathf.Repeat(H, 1) * 6, f = h - MathF.Floor(h), p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
        return ((int)h % 6) switch { 0 => new(V, t, p), 1 => new(q, V, p), 2 => new(p, V, t), 3 => new(p, q, V), 4 => new(t, p, V), _ => new(V, p, q) };
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI * 2f / 360f, Rad2Deg = 1f / Deg2Rad;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Round(float f) => MathF.Round(f);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Sign(float f) => f >= 0 ? 1 : -1;
    /// <summary>
    /// Unity clamps the result to between 0 and length. This stub does not, so rounding can return
    /// length itself, which is why the W helper in eulerAngles turns 360 into 0.
    /// </summary>
    public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;
}
