// Stand-in for the Unity engine (UnityEngine): vectors, quaternions, matrices, bounds, rects, colours, Mathf and ColorUtility.
using System;
using System.Globalization;

namespace UnityEngine
{
public static class Mathf
{
    public const float PI = MathF.PI;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Abs(float v) => MathF.Abs(v);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Sqrt(float v) => MathF.Sqrt(v);
    public static float Sin(float v) => MathF.Sin(v);
    public static float Cos(float v) => MathF.Cos(v);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int FloorToInt(float v) => (int)MathF.Floor(v);
    public static int CeilToInt(float v) => (int)MathF.Ceiling(v);
    public static int RoundToInt(float v) => (int)MathF.Round(v);
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 ClampMagnitude(Vector2 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => a * d;
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    /// <summary>
    /// Any index other than 0 or 1 reads and writes z in this stub. Unity throws
    /// IndexOutOfRangeException for an index outside 0 to 2.
    /// </summary>
    public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    internal static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
    internal static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2 * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
    public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
    static Quaternion Axis(int i, float degrees)
    {
        float h = degrees * MathF.PI / 360f, s = MathF.Sin(h);
        return new(i == 0 ? s : 0, i == 1 ? s : 0, i == 2 ? s : 0, MathF.Cos(h));
    }
    public static Quaternion Euler(float x, float y, float z) => Axis(1, y) * Axis(0, x) * Axis(2, z);
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        var z = forward.normalized;
        if (z.sqrMagnitude < 1e-10f) return identity;
        var x = Vector3.Cross(up, z);
        if (x.sqrMagnitude < 1e-10f) x = Vector3.Cross(MathF.Abs(z.z) < .9f ? Vector3.forward : Vector3.right, z);
        x = x.normalized;
        return FromBasis(x, Vector3.Cross(z, x), z);
    }
    internal static Quaternion FromBasis(Vector3 X, Vector3 Y, Vector3 Z)
    {
        float t = X.x + Y.y + Z.z, s;
        if (t > 0) { s = MathF.Sqrt(t + 1) * 2; return new((Y.z - Z.y) / s, (Z.x - X.z) / s, (X.y - Y.x) / s, .25f * s); }
        if (X.x > Y.y && X.x > Z.z) { s = MathF.Sqrt(1 + X.x - Y.y - Z.z) * 2; return new(.25f * s, (Y.x + X.y) / s, (Z.x + X.z) / s, (Y.z - Z.y) / s); }
        if (Y.y > Z.z) { s = MathF.Sqrt(1 + Y.y - X.x - Z.z) * 2; return new((Y.x + X.y) / s, .25f * s, (Z.y + Y.z) / s, (Z.x - X.z) / s); }
        s = MathF.Sqrt(1 + Z.z - X.x - Y.y) * 2;
        return new((Z.x + X.z) / s, (Z.y + Y.z) / s, .25f * s, (X.y - Y.x) / s);
    }
}

// Fields in column-major order, so this[i] is element (i % 4, i / 4) as in Unity.
public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    /// <summary>
    /// The pointer access has no bounds check, so an index outside 0 to 15 reads or writes past the
    /// struct. Unity throws IndexOutOfRangeException instead.
    /// </summary>
    public unsafe float this[int i]
    {
        get { fixed (float* p = &m00) return p[i]; }
        set { fixed (float* p = &m00) p[i] = value; }
    }
    public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
    public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        var m = identity;
        for (int c = 0; c < 3; c++)
        {
            var axis = q * new Vector3(c == 0 ? s.x : 0, c == 1 ? s.y : 0, c == 2 ? s.z : 0);
            for (int r = 0; r < 3; r++) m[r, c] = axis[r];
            m[c, 3] = pos[c];
        }
        return m;
    }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var m = new Matrix4x4();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }
    public Matrix4x4 transpose
    {
        get { var m = new Matrix4x4(); for (int i = 0; i < 16; i++) m[i / 4, i % 4] = this[i % 4, i / 4]; return m; }
    }
    public Matrix4x4 inverse
    {
        get
        {
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return default;
                for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                double d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                    if (r != c && a[r, c] != 0) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
            }
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, c + 4];
            return m;
        }
    }
    public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
    public Vector3 MultiplyPoint3x4(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z + m03, m10 * v.x + m11 * v.y + m12 * v.z + m13, m20 * v.x + m21 * v.y + m22 * v.z + m23);
    public Vector3 MultiplyVector(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    public Vector3 lossyScale => new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
    public Quaternion rotation => Quaternion.FromBasis(((Vector3)GetColumn(0)).normalized, ((Vector3)GetColumn(1)).normalized, ((Vector3)GetColumn(2)).normalized);
}

public struct Bounds
{
    Vector3 c, e;
    public Bounds(Vector3 center, Vector3 size) { c = center; e = size * .5f; }
    public Vector3 center => c;
    public Vector3 extents => e;
    public Vector3 size => e * 2;
    public Vector3 min => c - e;
    public Vector3 max => c + e;
    public void Encapsulate(Vector3 p)
    {
        Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
        e = (hi - lo) * .5f; c = lo + e;
    }
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public Vector2 center => new(x + width / 2, y + height / 2);
    public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color black => new(0, 0, 0);
    public float grayscale => .299f * r + .587f * g + .114f * b;
    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
    public static bool operator ==(Color x, Color y)
    {
        float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
        return dr * dr + dg * dg + db * db + da * da < 1e-10f;
    }
    public static bool operator !=(Color x, Color y) => !(x == y);
    public override bool Equals(object o) => o is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);

    public static void RGBToHSV(Color c, out float H, out float S, out float V)
    {
        if (c.b > c.g && c.b > c.r) HSV(4, c.b, c.r, c.g, out H, out S, out V);
        else if (c.g > c.r) HSV(2, c.g, c.b, c.r, out H, out S, out V);
        else HSV(0, c.r, c.g, c.b, out H, out S, out V);
    }
    static void HSV(float offset, float top, float c1, float c2, out float H, out float S, out float V)
    {
        V = top;
        if (V == 0) { H = S = 0; return; }
        float diff = V - MathF.Min(c1, c2);
        S = diff != 0 ? diff / V : 0;
        H = (offset + (diff != 0 ? (c1 - c2) / diff : c1 - c2)) / 6;
        if (H < 0) H += 1;
    }
    public static Color HSVToRGB(float H, float S, float V)
    {
        if (S == 0) return new(V, V, V);
        float h = H * 6, f = h - MathF.Floor(h), p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
        switch (((int)MathF.Floor(h) % 6 + 6) % 6)
        {
            case 0: return new(V, t, p);
            case 1: return new(q, V, p);
            case 2: return new(p, V, t);
            case 3: return new(p, q, V);
            case 4: return new(t, p, V);
            default: return new(V, p, q);
        }
    }
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    static byte B(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255);
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
}

public static class ColorUtility
{
    /// <summary>
    /// This stub accepts only #RRGGBB and #RRGGBBAA. Unity also parses the short #RGB and #RGBA
    /// forms and colour names such as red or cyan, which return false here.
    /// </summary>
    public static bool TryParseHtmlString(string html, out Color color)
    {
        color = default;
        if (html == null || html.Length is not (7 or 9) || html[0] != '#'
            || !uint.TryParse(html.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
        if (html.Length == 7) v = v << 8 | 255;
        color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
    public static string ToHtmlStringRGB(Color color) { Color32 c = color; return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2"); }
}
}
