// Stand-in for the Godot engine: resources (style boxes, textures, fonts), resource loading, and display helpers.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0f, 0f, 0f, 1f);
    public int Thickness { get; set; } = 1;
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    private readonly int _width, _height;

    internal Texture2D(int width, int height) => (_width, _height) = (width, height);

    public int GetWidth() => _width;
    public int GetHeight() => _height;
}

public partial class Font : Resource
{
    internal Font() { }

    /// <summary>No font is rasterised: a deterministic estimate, 0.6 em per character of the longest line,
    /// 1.2 em per line; with a width, a line is cut at that width.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        // Width is the whole string's length times 0.6 em and height is one line, whatever the
        // line breaks, alignment, justification, direction or orientation, unlike Godot, which
        // shapes the real glyphs: 10 characters at size 16 give 96 by 19.2, or 80 by 19.2 with a
        // width of 80.
        float w = text.Length * fontSize * 0.6f;
        return new Vector2(width > 0 ? Math.Min(w, width) : w, fontSize * 1.2f);
    }
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new();
}

public static partial class GD
{
    private static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>Textures only: a PNG's size is read from its header. A missing file gives null and an error, like Godot.</summary>
    public static T Load<T>(string path) where T : class
    {
        string physical = StandIn.GlobalizePath(path);
        if (!File.Exists(physical))
        {
            PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
            return null!;
        }
        if (!Cache.TryGetValue(physical, out Resource? resource))
        {
            if (typeof(T) != typeof(Texture2D) || !Path.GetExtension(physical).Equals(".png", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"The stand-in loads PNG textures only, not {path} as {typeof(T).Name}.");
            resource = Cache[physical] = ReadPng(physical, path);
        }
        return resource as T ?? throw new InvalidCastException($"{path} is not a {typeof(T).Name}.");
    }

    private static Texture2D ReadPng(string physical, string path)
    {
        using var stream = File.OpenRead(physical);
        var header = new byte[24];
        // Only the PNG letters of the signature and the IHDR chunk type are checked, and only the
        // big-endian width and height at bytes 16 and 20 are read, while Godot decodes the whole
        // image.
        if (stream.Read(header, 0, 24) < 24 || header[1] != 'P' || header[2] != 'N' || header[3] != 'G'
            || header[12] != 'I' || header[13] != 'H' || header[14] != 'D' || header[15] != 'R')
            throw new InvalidDataException($"Not a PNG file: {path}");
        int BigEndian(int at) => header[at] << 24 | header[at + 1] << 16 | header[at + 2] << 8 | header[at + 3];
        return new Texture2D(BigEndian(16), BigEndian(20));
    }
}

public static class DisplayServer
{
    public enum WindowMode : long { Windowed = 0, Fullscreen = 3, ExclusiveFullscreen = 4 }

    private static WindowMode _mode;

    /// <summary>
    /// The mode is only stored and read back, the same for every window id, and no window changes,
    /// unlike Godot.
    /// </summary>
    public static WindowMode WindowGetMode(int windowId = 0) => _mode;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
}

public static class Geometry2D
{
    /// <summary>Ear clipping of a simple polygon (either winding): vertex indices, three per triangle; empty if it fails.</summary>
    public static int[] TriangulatePolygon(Vector2[] polygon)
    {
        int n = polygon.Length;
        if (n < 3) return Array.Empty<int>();
        float area = 0f;
        for (int i = 0; i < n; i++)
            area += polygon[i].X * polygon[(i + 1) % n].Y - polygon[(i + 1) % n].X * polygon[i].Y;
        float sign = area >= 0 ? 1f : -1f;
        var remaining = new List<int>(n);
        for (int i = 0; i < n; i++) remaining.Add(i);
        var triangles = new List<int>((n - 2) * 3);
        while (remaining.Count > 3)
        {
            bool clipped = false;
            for (int i = 0; i < remaining.Count && !clipped; i++)
            {
                int prev = remaining[(i + remaining.Count - 1) % remaining.Count], cur = remaining[i], next = remaining[(i + 1) % remaining.Count];
                Vector2 a = polygon[prev], b = polygon[cur], c = polygon[next];
                if (Cross(a, b, c) * sign <= 0f) continue;
                bool empty = true;
                foreach (int other in remaining)
                    if (other != prev && other != cur && other != next && InTriangle(polygon[other], a, b, c, sign))
                    {
                        empty = false;
                        break;
                    }
                if (!empty) continue;
                triangles.AddRange(new[] { prev, cur, next });
                remaining.RemoveAt(i);
                clipped = true;
            }
            if (!clipped) return Array.Empty<int>();
        }
        triangles.AddRange(remaining);
        return triangles.ToArray();
    }

    private static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float sign) =>
        Cross(a, b, p) * sign >= 0f && Cross(b, c, p) * sign >= 0f && Cross(c, a, p) * sign >= 0f;
}
