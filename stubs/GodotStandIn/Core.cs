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
    FileNotFound = 7,
    FileCantOpen = 12,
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
    public static bool IsDebugBuild() => true;
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) => StandIn.GlobalizePath(path);
}

public class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1 }

    private static Error _openError;
    private byte[] _bytes = Array.Empty<byte>();
    private int _position;
    private bool _eof;

    private FileAccess() { }

    /// <summary>Reads the whole file (the callers only read); null when it cannot be opened, as Godot.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        string physical = StandIn.GlobalizePath(path);
        if (!File.Exists(physical))
        {
            _openError = Error.FileNotFound;
            return null!;
        }
        try
        {
            var file = new FileAccess { _bytes = File.ReadAllBytes(physical) };
            _openError = Error.Ok;
            return file;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _openError = Error.FileCantOpen;
            return null!;
        }
    }

    public static Error GetOpenError() => _openError;

    public static bool FileExists(string path) => File.Exists(StandIn.GlobalizePath(path));

    /// <summary>The whole file as UTF-8 text, whatever the read position.</summary>
    public string GetAsText(bool skipCr = false)
    {
        string text = Decode(0, _bytes.Length);
        return skipCr ? text.Replace("\r", "") : text;
    }

    /// <summary>The next line without '\n' or '\r'; the end is reached once a read goes past the last byte.</summary>
    public string GetLine()
    {
        if (_position >= _bytes.Length)
        {
            _eof = true;
            return "";
        }
        int start = _position;
        int end = Array.IndexOf(_bytes, (byte)'\n', start);
        if (end < 0)
        {
            end = _bytes.Length;
            _eof = true;
        }
        _position = Math.Min(end + 1, _bytes.Length);
        return Decode(start, end - start).Replace("\r", "");
    }

    public bool EofReached() => _eof;

    public void Close()
    {
        _bytes = Array.Empty<byte>();
        _position = 0;
    }

    protected override void Dispose(bool disposing) => Close();

    private string Decode(int start, int count)
    {
        if (start == 0 && count >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF)
            (start, count) = (3, count - 3);
        return System.Text.Encoding.UTF8.GetString(_bytes, start, count);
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
