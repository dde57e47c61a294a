// Stand-in for the Godot engine: base objects and engine services (GD, OS, ProjectSettings, FileAccess, RandomNumberGenerator).
using System;
using System.IO;

namespace Godot;

public class GodotObject : IDisposable
{
    public class SignalName { }

    public virtual void _Notification(int what) { }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    /// <summary>Raises the C# event of the signals the stand-in knows (pressed, text_submitted, gui_input).</summary>
    public Error EmitSignal(StringName signal, params Variant[] args) =>
        RaiseSignal(signal, args) ? Error.Ok : Error.Unavailable;

    internal virtual bool RaiseSignal(string signal, Variant[] args)
    {
        GD.PushError($"The stand-in cannot emit signal '{signal}' on {GetType().Name}.");
        return false;
    }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted { }

public enum Error : long
{
    Ok = 0,
    Unavailable = 2,
}

public static partial class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
}

public static class OS
{
    public static string[] GetCmdlineUserArgs() => (string[])StandIn.UserArgs.Clone();
    /// <summary>
    /// Always true, where Godot returns false in an export built without debug.
    /// </summary>
    public static bool IsDebugBuild() => true;
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) => StandIn.GlobalizePath(path);
}

public class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1 }

    private byte[] _bytes = Array.Empty<byte>();

    private FileAccess() { }

    /// <summary>Reads the whole file (the callers only read); null when it cannot be opened, as Godot.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        string physical = StandIn.GlobalizePath(path);
        try
        {
            return new FileAccess { _bytes = File.ReadAllBytes(physical) };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null!;
        }
    }

    public static bool FileExists(string path) => File.Exists(StandIn.GlobalizePath(path));

    /// <summary>The whole file as UTF-8 text.</summary>
    public string GetAsText(bool skipCr = false)
    {
        int start = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
        string text = System.Text.Encoding.UTF8.GetString(_bytes, start, _bytes.Length - start);
        return skipCr ? text.Replace("\r", "") : text;
    }
}

public class RandomNumberGenerator : RefCounted
{
    private Random _random = new(0);
    private ulong _seed;

    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            // Seeds System.Random, so a given Seed yields other numbers than Godot's PCG32
            // generator would.
            _random = new Random(unchecked((int)(value ^ (value >> 32))));
        }
    }

    public void Randomize() => Seed = unchecked((ulong)Random.Shared.NextInt64());
    public float Randf() => _random.NextSingle();
    public float RandfRange(float from, float to) => from + (to - from) * _random.NextSingle();

    /// <summary>Inclusive of both ends, as Godot.</summary>
    public int RandiRange(int from, int to)
    {
        if (from > to) (from, to) = (to, from);
        return (int)_random.NextInt64(from, (long)to + 1);
    }
}
