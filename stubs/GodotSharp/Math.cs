// A plain stand-in for the Godot engine's C# API: the math types (vectors, colour, basis,
// quaternion, transform, boxes) with their real math.
using System;
using System.Globalization;

namespace Godot
{
    public enum EulerOrder { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public const float Tau = MathF.PI * 2f;
        public const float Epsilon = 1e-6f;
        public static float Abs(float s) => MathF.Abs(s);
        public static int Abs(int s) => Math.Abs(s);
        public static float Acos(float s) => MathF.Acos(Math.Clamp(s, -1f, 1f));
        public static float Asin(float s) => MathF.Asin(Math.Clamp(s, -1f, 1f));
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
        public static float Ceil(float s) => MathF.Ceiling(s);
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static double Cos(double s) => Math.Cos(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static double Sin(double s) => Math.Sin(s);
        public static float Sin(float s) => MathF.Sin(s);
        public static float Tan(float s) => MathF.Tan(s);
        public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970228420089957273422f);
        public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
        public static float DegToRad(float deg) => deg * (Pi / 180f);
        public static float RadToDeg(float rad) => rad * (180f / Pi);
        public static float Floor(float s) => MathF.Floor(s);
        public static int FloorToInt(float s) => (int)MathF.Floor(s);
        public static float Round(float s) => MathF.Round(s);
        public static int RoundToInt(float s) => (int)MathF.Round(s);
        public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(1e-6f * MathF.Abs(a), 1e-6f);
        public static bool IsZeroApprox(float s) => MathF.Abs(s) < 1e-6f;
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
        public static float Log(float s) => MathF.Log(s);
        public static float Exp(float s) => MathF.Exp(s);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;
        public static float Pow(float x, float y) => MathF.Pow(x, y);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static float Sign(float s) => MathF.Sign(s);
        public static int Sign(int s) => Math.Sign(s);
        public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float MoveToward(float from, float to, float delta) => MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;
        public static float Wrap(float value, float min, float max) { float range = max - min; return range == 0 ? min : min + PosMod(value - min, range); }
        public static float SmoothStep(float from, float to, float s) { if (from == to) return from; float t = Clamp((s - from) / (to - from), 0f, 1f); return t * t * (3f - 2f * t); }
        public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);
        public static float LerpAngle(float from, float to, float weight) { float diff = (to - from) % Tau; float dist = (2f * diff) % Tau - diff; return from + dist * weight; }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new(0, 0);
        public static Vector2 One => new(1, 1);
        public static Vector2 Up => new(0, -1);
        public static Vector2 Down => new(0, 1);
        public static Vector2 Left => new(-1, 0);
        public static Vector2 Right => new(1, 0);
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public float LengthSquared() => X * X + Y * Y;
        public Vector2 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l); }
        public float DistanceTo(Vector2 o) => (this - o).Length();
        public float Dot(Vector2 o) => X * o.X + Y * o.Y;
        public float Angle() => MathF.Atan2(Y, X);
        public Vector2 Lerp(Vector2 to, float w) => new(X + (to.X - X) * w, Y + (to.Y - Y) * w);
        public Vector2 LimitLength(float length = 1f) { float l = Length(); return l > 0 && length < l ? this / l * length : this; }
        public Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
        public Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
        public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 o) => this == o;
        public override bool Equals(object obj) => obj is Vector2 o && this == o;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X, Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static Vector2I Zero => new(0, 0);
        public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
        public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
        public bool Equals(Vector2I o) => this == o;
        public override bool Equals(object obj) => obj is Vector2I o && this == o;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new(0, 0, 0);
        public static Vector3 One => new(1, 1, 1);
        public static Vector3 Up => new(0, 1, 0);
        public static Vector3 Down => new(0, -1, 0);
        public static Vector3 Left => new(-1, 0, 0);
        public static Vector3 Right => new(1, 0, 0);
        public static Vector3 Forward => new(0, 0, -1);
        public static Vector3 Back => new(0, 0, 1);
        public float this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public Vector3 Normalized() { float l = Length(); return l == 0 ? Zero : new(X / l, Y / l, Z / l); }
        public bool IsNormalized() => MathF.Abs(LengthSquared() - 1f) < 1e-5f;
        public float DistanceTo(Vector3 o) => (this - o).Length();
        public float DistanceSquaredTo(Vector3 o) => (this - o).LengthSquared();
        public float Dot(Vector3 o) => X * o.X + Y * o.Y + Z * o.Z;
        public Vector3 Cross(Vector3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public Vector3 Lerp(Vector3 to, float w) => new(X + (to.X - X) * w, Y + (to.Y - Y) * w, Z + (to.Z - Z) * w);
        public Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
        public Vector3 Floor() => new(MathF.Floor(X), MathF.Floor(Y), MathF.Floor(Z));
        public Vector3 Round() => new(MathF.Round(X), MathF.Round(Y), MathF.Round(Z));
        public Vector3 Sign() => new(MathF.Sign(X), MathF.Sign(Y), MathF.Sign(Z));
        public Vector3 Clamp(Vector3 min, Vector3 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y), Mathf.Clamp(Z, min.Z, max.Z));
        public Vector3 LimitLength(float length = 1f) { float l = Length(); return l > 0 && length < l ? this / l * length : this; }
        public Vector3 MoveToward(Vector3 to, float delta) { var d = to - this; float l = d.Length(); return l <= delta || l < 1e-6f ? to : this + d / l * delta; }
        public bool IsEqualApprox(Vector3 o) => Mathf.IsEqualApprox(X, o.X) && Mathf.IsEqualApprox(Y, o.Y) && Mathf.IsEqualApprox(Z, o.Z);
        public bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);
        public float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
        public Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
        public Vector3 Slide(Vector3 n) => this - n * Dot(n);
        public Vector3 Bounce(Vector3 n) => -Reflect(n);
        public Vector3 Reflect(Vector3 n) => n * 2f * Dot(n) - this;
        public Vector3 Project(Vector3 onNormal) => onNormal * (Dot(onNormal) / onNormal.LengthSquared());
        public Vector3 DirectionTo(Vector3 to) => (to - this).Normalized();
        public Vector3 Slerp(Vector3 to, float weight)
        {
            float startLen = Length(), endLen = to.Length();
            if (startLen == 0 || endLen == 0) return Lerp(to, weight);
            var axis = Cross(to);
            float axisLen = axis.Length();
            if (axisLen == 0) return Lerp(to, weight);
            float angle = AngleTo(to);
            return Rotated(axis / axisLen, angle * weight) * (Mathf.Lerp(startLen, endLen, weight) / startLen);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
        public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => this == o;
        public override bool Equals(object obj) => obj is Vector3 o && this == o;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({F(X)}, {F(Y)}, {F(Z)})";
        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X, Y, Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public static Vector3I Zero => new(0, 0, 0);
        public static implicit operator Vector3(Vector3I v) => new(v.X, v.Y, v.Z);
        public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3I operator *(Vector3I a, int s) => new(a.X * s, a.Y * s, a.Z * s);
        public static bool operator ==(Vector3I a, Vector3I b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3I a, Vector3I b) => !(a == b);
        public bool Equals(Vector3I o) => this == o;
        public override bool Equals(object obj) => obj is Vector3I o && this == o;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Color : IEquatable<Color>
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }
        /// <summary>Parses "#rrggbb", "#rrggbbaa", "rrggbb" or a few colour names.</summary>
        public Color(string code)
        {
            string s = code.TrimStart('#');
            if (s.Length == 6 || s.Length == 8)
            {
                R = int.Parse(s.Substring(0, 2), NumberStyles.HexNumber) / 255f;
                G = int.Parse(s.Substring(2, 2), NumberStyles.HexNumber) / 255f;
                B = int.Parse(s.Substring(4, 2), NumberStyles.HexNumber) / 255f;
                A = s.Length == 8 ? int.Parse(s.Substring(6, 2), NumberStyles.HexNumber) / 255f : 1f;
            }
            else if (s.Length == 3)
            {
                R = int.Parse(new string(s[0], 2), NumberStyles.HexNumber) / 255f;
                G = int.Parse(new string(s[1], 2), NumberStyles.HexNumber) / 255f;
                B = int.Parse(new string(s[2], 2), NumberStyles.HexNumber) / 255f;
                A = 1f;
            }
            else
            {
                var named = typeof(Colors).GetProperty(s, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
                this = named != null ? (Color)named.GetValue(null) : new Color(0, 0, 0);
            }
        }
        public static Color FromHsv(float h, float s, float v, float alpha = 1f)
        {
            h = Mathf.PosMod(h, 1f) * 6f;
            int i = (int)MathF.Floor(h) % 6;
            float f = h - MathF.Floor(h), p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            return i switch
            {
                0 => new(v, t, p, alpha), 1 => new(q, v, p, alpha), 2 => new(p, v, t, alpha),
                3 => new(p, q, v, alpha), 4 => new(t, p, v, alpha), _ => new(v, p, q, alpha),
            };
        }
        public static Color Color8(byte r, byte g, byte b, byte a = 255) => new(r / 255f, g / 255f, b / 255f, a / 255f);
        public float H { get { float max = MathF.Max(R, MathF.Max(G, B)), min = MathF.Min(R, MathF.Min(G, B)), d = max - min; if (d == 0) return 0; float h = max == R ? (G - B) / d : max == G ? 2 + (B - R) / d : 4 + (R - G) / d; h /= 6f; return h < 0 ? h + 1 : h; } }
        public float S { get { float max = MathF.Max(R, MathF.Max(G, B)), min = MathF.Min(R, MathF.Min(G, B)); return max == 0 ? 0 : (max - min) / max; } }
        public float V => MathF.Max(R, MathF.Max(G, B));
        public float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;
        public Color Lerp(Color to, float w) => new(R + (to.R - R) * w, G + (to.G - G) * w, B + (to.B - B) * w, A + (to.A - A) * w);
        public Color Lightened(float amount) => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);
        public Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);
        public Color Inverted() => new(1f - R, 1f - G, 1f - B, A);
        public string ToHtml(bool includeAlpha = true)
        {
            static string H(float c) => ((int)MathF.Round(Math.Clamp(c, 0f, 1f) * 255f)).ToString("x2");
            return H(R) + H(G) + H(B) + (includeAlpha ? H(A) : "");
        }
        public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
        public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
        public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
        public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public bool Equals(Color o) => this == o;
        public override bool Equals(object obj) => obj is Color o && this == o;
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", R, G, B, A);
    }

    public static class Colors
    {
        public static Color Black => new(0, 0, 0);
        public static Color White => new(1, 1, 1);
        public static Color Red => new(1, 0, 0);
        public static Color Green => new(0, 1, 0);
        public static Color Blue => new(0, 0, 1);
        public static Color Yellow => new(1, 1, 0);
        public static Color Cyan => new(0, 1, 1);
        public static Color Magenta => new(1, 0, 1);
        public static Color Orange => new(1, 0.647059f, 0);
        public static Color Purple => new(0.627451f, 0.12549f, 0.941176f);
        public static Color Gray => new(0.745098f, 0.745098f, 0.745098f);
        public static Color DarkGray => new(0.662745f, 0.662745f, 0.662745f);
        public static Color LightGray => new(0.827451f, 0.827451f, 0.827451f);
        public static Color Gold => new(1, 0.843137f, 0);
        public static Color Pink => new(1, 0.752941f, 0.796078f);
        public static Color Brown => new(0.647059f, 0.164706f, 0.164706f);
        public static Color Transparent => new(1, 1, 1, 0);
    }

    /// <summary>A 3x3 matrix stored by rows; X, Y and Z are its columns, as in the engine.</summary>
    public struct Basis : IEquatable<Basis>
    {
        public Vector3 Row0, Row1, Row2;
        public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
        {
            Row0 = new(column0.X, column1.X, column2.X);
            Row1 = new(column0.Y, column1.Y, column2.Y);
            Row2 = new(column0.Z, column1.Z, column2.Z);
        }
        public Basis(Vector3 axis, float angle)
        {
            axis = axis.Normalized();
            float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
            Row0 = new(t * axis.X * axis.X + c, t * axis.X * axis.Y - s * axis.Z, t * axis.X * axis.Z + s * axis.Y);
            Row1 = new(t * axis.X * axis.Y + s * axis.Z, t * axis.Y * axis.Y + c, t * axis.Y * axis.Z - s * axis.X);
            Row2 = new(t * axis.X * axis.Z - s * axis.Y, t * axis.Y * axis.Z + s * axis.X, t * axis.Z * axis.Z + c);
        }
        public Basis(Quaternion q)
        {
            float d = q.LengthSquared(), s = 2f / d;
            float xs = q.X * s, ys = q.Y * s, zs = q.Z * s, wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
            float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs, yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
            Row0 = new(1f - (yy + zz), xy - wz, xz + wy);
            Row1 = new(xy + wz, 1f - (xx + zz), yz - wx);
            Row2 = new(xz - wy, yz + wx, 1f - (xx + yy));
        }
        public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));
        public Vector3 X { get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
        public Vector3 Y { get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
        public Vector3 Z { get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }
        public Vector3 Scale
        {
            get { float sign = Determinant() < 0 ? -1 : 1; return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign; }
        }
        public float Determinant() => Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z) - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z) + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);
        public static Basis FromScale(Vector3 s) => new(new Vector3(s.X, 0, 0), new Vector3(0, s.Y, 0), new Vector3(0, 0, s.Z));
        public Basis Scaled(Vector3 s) => FromScale(s) * this;
        public Basis ScaledLocal(Vector3 s) => this * FromScale(s);
        public Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
        public Basis Orthonormalized()
        {
            Vector3 x = X.Normalized(), y = (Y - x * x.Dot(Y)).Normalized();
            Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
            return new Basis(x, y, z);
        }
        public Basis Transposed() { var b = new Basis(); b.Row0 = X; b.Row1 = Y; b.Row2 = Z; return b; }
        public Basis Inverse()
        {
            float co0 = Row1.Y * Row2.Z - Row1.Z * Row2.Y, co1 = Row1.Z * Row2.X - Row1.X * Row2.Z, co2 = Row1.X * Row2.Y - Row1.Y * Row2.X;
            float det = Row0.X * co0 + Row0.Y * co1 + Row0.Z * co2;
            if (det == 0) return Identity;
            float s = 1f / det;
            var b = new Basis();
            b.Row0 = new(co0 * s, (Row0.Z * Row2.Y - Row0.Y * Row2.Z) * s, (Row0.Y * Row1.Z - Row0.Z * Row1.Y) * s);
            b.Row1 = new(co1 * s, (Row0.X * Row2.Z - Row0.Z * Row2.X) * s, (Row0.Z * Row1.X - Row0.X * Row1.Z) * s);
            b.Row2 = new(co2 * s, (Row0.Y * Row2.X - Row0.X * Row2.Y) * s, (Row0.X * Row1.Y - Row0.Y * Row1.X) * s);
            return b;
        }
        public static Basis FromEuler(Vector3 e, EulerOrder order = EulerOrder.Yxz)
        {
            var bx = new Basis(new Vector3(1, 0, 0), e.X);
            var by = new Basis(new Vector3(0, 1, 0), e.Y);
            var bz = new Basis(new Vector3(0, 0, 1), e.Z);
            return order switch
            {
                EulerOrder.Xyz => bx * by * bz, EulerOrder.Xzy => bx * bz * by, EulerOrder.Yzx => by * bz * bx,
                EulerOrder.Zxy => bz * bx * by, EulerOrder.Zyx => bz * by * bx, _ => by * bx * bz,
            };
        }
        /// <summary>The Euler angles of the rotation in YXZ order.</summary>
        public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
        {
            var m = Orthonormalized();
            float m12 = m.Row1.Z;
            if (m12 < 1f - 1e-6f)
            {
                if (m12 > -(1f - 1e-6f))
                    return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
                return new Vector3(MathF.PI * 0.5f, MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
            }
            return new Vector3(-MathF.PI * 0.5f, -MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
        }
        public Quaternion GetRotationQuaternion()
        {
            var m = Orthonormalized();
            float trace = m.Row0.X + m.Row1.Y + m.Row2.Z;
            if (trace > 0)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m.Row2.Y - m.Row1.Z) / s, (m.Row0.Z - m.Row2.X) / s, (m.Row1.X - m.Row0.Y) / s, 0.25f * s);
            }
            if (m.Row0.X > m.Row1.Y && m.Row0.X > m.Row2.Z)
            {
                float s = MathF.Sqrt(1f + m.Row0.X - m.Row1.Y - m.Row2.Z) * 2f;
                return new Quaternion(0.25f * s, (m.Row0.Y + m.Row1.X) / s, (m.Row0.Z + m.Row2.X) / s, (m.Row2.Y - m.Row1.Z) / s);
            }
            if (m.Row1.Y > m.Row2.Z)
            {
                float s = MathF.Sqrt(1f + m.Row1.Y - m.Row0.X - m.Row2.Z) * 2f;
                return new Quaternion((m.Row0.Y + m.Row1.X) / s, 0.25f * s, (m.Row1.Z + m.Row2.Y) / s, (m.Row0.Z - m.Row2.X) / s);
            }
            float s2 = MathF.Sqrt(1f + m.Row2.Z - m.Row0.X - m.Row1.Y) * 2f;
            return new Quaternion((m.Row0.Z + m.Row2.X) / s2, (m.Row1.Z + m.Row2.Y) / s2, 0.25f * s2, (m.Row1.X - m.Row0.Y) / s2);
        }
        public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            Vector3 z = -target.Normalized();
            if (useModelFront) z = -z;
            Vector3 x = (up ?? Vector3.Up).Cross(z);
            if (x.LengthSquared() < 1e-12f) x = new Vector3(0, 0, 1).Cross(z);
            x = x.Normalized();
            Vector3 y = z.Cross(x);
            return new Basis(x, y, z);
        }
        public Basis Slerp(Basis to, float weight) => new Basis(GetRotationQuaternion().Slerp(to.GetRotationQuaternion(), weight));
        public static Basis operator *(Basis a, Basis b)
        {
            var r = new Basis();
            r.Row0 = new(a.Row0.Dot(b.X), a.Row0.Dot(b.Y), a.Row0.Dot(b.Z));
            r.Row1 = new(a.Row1.Dot(b.X), a.Row1.Dot(b.Y), a.Row1.Dot(b.Z));
            r.Row2 = new(a.Row2.Dot(b.X), a.Row2.Dot(b.Y), a.Row2.Dot(b.Z));
            return r;
        }
        public static Vector3 operator *(Basis b, Vector3 v) => new(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));
        public static bool operator ==(Basis a, Basis b) => a.Row0 == b.Row0 && a.Row1 == b.Row1 && a.Row2 == b.Row2;
        public static bool operator !=(Basis a, Basis b) => !(a == b);
        public bool Equals(Basis o) => this == o;
        public override bool Equals(object obj) => obj is Basis o && this == o;
        public override int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
        public override string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
    }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public Quaternion(Vector3 axis, float angle)
        {
            axis = axis.Normalized();
            float s = MathF.Sin(angle * 0.5f);
            X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
        }
        public Quaternion(Basis b) { this = b.GetRotationQuaternion(); }
        public static Quaternion Identity => new(0, 0, 0, 1);
        public float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
        public float Length() => MathF.Sqrt(LengthSquared());
        public Quaternion Normalized() { float l = Length(); return l == 0 ? Identity : new(X / l, Y / l, Z / l, W / l); }
        public float Dot(Quaternion q) => X * q.X + Y * q.Y + Z * q.Z + W * q.W;
        public Quaternion Inverse() => new(-X, -Y, -Z, W);
        public float AngleTo(Quaternion to) { float d = Dot(to); return MathF.Acos(Math.Clamp(d * d * 2f - 1f, -1f, 1f)); }
        public Vector3 GetEuler() => new Basis(this).GetEuler();
        public Quaternion Slerp(Quaternion to, float weight)
        {
            float cos = Dot(to);
            if (cos < 0) { cos = -cos; to = new(-to.X, -to.Y, -to.Z, -to.W); }
            float s0, s1;
            if (1f - cos > 1e-6f)
            {
                float omega = MathF.Acos(cos), sin = MathF.Sin(omega);
                s0 = MathF.Sin((1f - weight) * omega) / sin; s1 = MathF.Sin(weight * omega) / sin;
            }
            else { s0 = 1f - weight; s1 = weight; }
            return new(s0 * X + s1 * to.X, s0 * Y + s1 * to.Y, s0 * Z + s1 * to.Z, s0 * W + s1 * to.W);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
            a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.X, q.Y, q.Z);
            var uv = u.Cross(v);
            return v + ((uv * q.W) + u.Cross(uv)) * 2f;
        }
        public static bool operator ==(Quaternion a, Quaternion b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public bool Equals(Quaternion o) => this == o;
        public override bool Equals(object obj) => obj is Quaternion o && this == o;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() => $"({X}, {Y}, {Z}, {W})";
    }

    public struct Transform3D : IEquatable<Transform3D>
    {
        public Basis Basis;
        public Vector3 Origin;
        public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
        public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
        public Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, inv * -Origin); }
        public Transform3D Inverse() => AffineInverse();
        public Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
        public Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
            => new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);
        public Transform3D Scaled(Vector3 scale) => new(Basis.Scaled(scale), Origin * scale);
        public Transform3D ScaledLocal(Vector3 scale) => new(Basis * Basis.FromScale(scale), Origin);
        public Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);
        public Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);
        public Transform3D Rotated(Vector3 axis, float angle) { var r = new Basis(axis, angle); return new(r * Basis, r * Origin); }
        public Transform3D InterpolateWith(Transform3D to, float weight) => new(Basis.Slerp(to.Basis, weight), Origin.Lerp(to.Origin, weight));
        public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
        public static bool operator ==(Transform3D a, Transform3D b) => a.Basis == b.Basis && a.Origin == b.Origin;
        public static bool operator !=(Transform3D a, Transform3D b) => !(a == b);
        public bool Equals(Transform3D o) => this == o;
        public override bool Equals(object obj) => obj is Transform3D o && this == o;
        public override int GetHashCode() => HashCode.Combine(Basis, Origin);
        public override string ToString() => $"[{Basis} - O: {Origin}]";
    }

    public struct Aabb
    {
        public Vector3 Position, Size;
        public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
        public Vector3 End { get => Position + Size; set => Size = value - Position; }
        public Vector3 GetCenter() => Position + Size * 0.5f;
        public Aabb Merge(Aabb with)
        {
            var min = new Vector3(MathF.Min(Position.X, with.Position.X), MathF.Min(Position.Y, with.Position.Y), MathF.Min(Position.Z, with.Position.Z));
            var max = new Vector3(MathF.Max(End.X, with.End.X), MathF.Max(End.Y, with.End.Y), MathF.Max(End.Z, with.End.Z));
            return new Aabb(min, max - min);
        }
        public bool HasPoint(Vector3 p) => p.X >= Position.X && p.Y >= Position.Y && p.Z >= Position.Z && p.X <= End.X && p.Y <= End.Y && p.Z <= End.Z;
        public override string ToString() => $"[P: {Position}, S: {Size}]";
    }

    public struct Rect2
    {
        public Vector2 Position, Size;
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Rect2(float x, float y, float w, float h) { Position = new(x, y); Size = new(w, h); }
        public Vector2 End => Position + Size;
        public bool HasPoint(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y && p.X < End.X && p.Y < End.Y;
    }

    public struct Rect2I
    {
        public Vector2I Position, Size;
        public Rect2I(int x, int y, int w, int h) { Position = new(x, y); Size = new(w, h); }
        public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    }
}
