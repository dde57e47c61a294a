// Stand-in for the Godot engine: maths value types (Mathf, Vector2, Vector2I, Rect2, Color, Colors).
using System;
using System.Linq;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Log(float s) => MathF.Log(s);
    public static double Log(double s) => Math.Log(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static int RoundToInt(double s) => (int)Math.Round(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static double PosMod(double a, double b) { double c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(1e-6f, MathF.Abs(a) * 1e-6f);
    public static bool IsEqualApprox(double a, double b) => a == b || Math.Abs(a - b) < Math.Max(1e-14, Math.Abs(a) * 1e-14);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
    public readonly Vector2 Min(Vector2 with) => new(MathF.Min(X, with.X), MathF.Min(Y, with.Y));
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public readonly Vector2 Normalized()
    {
        float length = LengthSquared();
        return length == 0f ? this : this / MathF.Sqrt(length);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
    public override readonly bool Equals(object? obj) => obj is Vector2I other && Equals(other);
    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 Position { readonly get => _position; set => _position = value; }
    public Vector2 Size { readonly get => _size; set => _size = value; }
    public Vector2 End { readonly get => _position + _size; set => _size = value - _position; }

    public readonly Vector2 GetCenter() => _position + _size * 0.5f;
    public readonly Rect2 Grow(float by) => new(_position.X - by, _position.Y - by, _size.X + by * 2f, _size.Y + by * 2f);

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return _position.X <= b._position.X + b._size.X && _position.X + _size.X >= b._position.X
                && _position.Y <= b._position.Y + b._size.Y && _position.Y + _size.Y >= b._position.Y;
        return _position.X < b._position.X + b._size.X && _position.X + _size.X > b._position.X
            && _position.Y < b._position.Y + b._size.Y && _position.Y + _size.Y > b._position.Y;
    }

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }
    /// <summary>
    /// Only hex codes are read: a color name such as "red" throws here, while Godot's string
    /// constructor also accepts named colors.
    /// </summary>
    public Color(string code) => this = FromHtml(code);
    public Color(string code, float alpha) { this = FromHtml(code); A = alpha; }

    // "#rgb", "#rgba", "#rrggbb", "#rrggbbaa", with or without "#".
    private static Color FromHtml(string code)
    {
        string hex = code.StartsWith('#') ? code[1..] : code;
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => $"{c}{c}"));
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out _))
            throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
        float Part(int i) => Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f;
        return new Color(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : 1f);
    }

    public readonly Color Lerp(Color to, float weight) =>
        new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly bool IsEqualApprox(Color other) =>
        Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color Transparent => new(1f, 1f, 1f, 0f);
    public static Color White => new(1f, 1f, 1f, 1f);
}
