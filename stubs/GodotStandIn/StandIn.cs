// Stand-in for the Godot engine: the stand-in's own settings (res:// root, user:// folder, game arguments), for the host and tests.
using System;
using System.IO;

namespace Godot;

public static class StandIn
{
    /// <summary>The host's fixed frame time: 60 frames per second.</summary>
    public const double FrameDelta = 1.0 / 60.0;

    private static string? _resourceRoot;
    private static string? _userDataDir;

    /// <summary>Folder that res:// maps to: set by the host's --path or by tests; else the nearest folder
    /// holding project.godot, searching upward from the current directory. Set null to search again.</summary>
    public static string ResourceRoot
    {
        get => _resourceRoot ??= FindProjectRoot(Directory.GetCurrentDirectory()) ?? Directory.GetCurrentDirectory();
        set => _resourceRoot = value == null ? null : Path.GetFullPath(value);
    }

    /// <summary>Folder that user:// maps to. Unless set, $XDG_DATA_HOME/godot/app_userdata/&lt;project name&gt;
    /// (XDG_DATA_HOME defaults to ~/.local/share), read again at each use. Set null to go back to that.</summary>
    public static string UserDataDir
    {
        get => _userDataDir ?? Path.Combine(DataHome(), "godot", "app_userdata", SafeDirName(ProjectName()));
        set => _userDataDir = value;
    }

    /// <summary>The game's own arguments (after "--"), returned by OS.GetCmdlineUserArgs.</summary>
    public static string[] UserArgs { get; set; } = Array.Empty<string>();

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return Path.Combine(ResourceRoot, path["res://".Length..]);
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return Path.Combine(UserDataDir, path["user://".Length..]);
        return path;
    }

    private static string? FindProjectRoot(string start)
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "project.godot")))
                return dir.FullName;
        return null;
    }

    private static string DataHome()
    {
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrEmpty(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : xdg;
    }

    private static string ProjectName()
    {
        string file = Path.Combine(ResourceRoot, "project.godot");
        if (!File.Exists(file)) return "";
        foreach (string line in File.ReadLines(file))
            if (line.StartsWith("config/name=", StringComparison.Ordinal))
                return line["config/name=".Length..].Trim().Trim('"');
        return "";
    }

    // As Godot names the folder: characters invalid in folder names become '-'.
    private static string SafeDirName(string name)
    {
        name = name.Trim();
        if (name.Length == 0) return "[unnamed project]";
        foreach (string bad in new[] { ":", "*", "?", "\"", "<", ">", "|", "/", "\\" })
            name = name.Replace(bad, "-");
        return name;
    }

    /// <summary>Runs up to <paramref name="frames"/> frames (process, tweens, deferred calls, draws, frees), none once
    /// Quit was called (in _Ready or in a frame); after Quit it finishes the tree. Returns the frames run.</summary>
    public static int Step(this SceneTree tree, int frames = 1, double delta = FrameDelta)
    {
        int run = 0;
        for (; run < frames && !tree.Finished && !tree.QuitCode.HasValue; run++)
            tree.RunFrame(delta);
        if (tree.QuitCode.HasValue) tree.Finish();
        return run;
    }

    /// <summary>The code given to Quit, or null.</summary>
    public static int? ExitCode(this SceneTree tree) => tree.QuitCode;

    /// <summary>Stops the tree as the engine does on exit: every node leaves it (_ExitTree), queued nodes are freed.
    /// Runs once; Step does it itself after Quit.</summary>
    public static void Finish(this SceneTree tree) => tree.Finish();

    /// <summary>Delivers a GUI event as the engine does: the GuiInput signal first, then _GuiInput.</summary>
    public static void SendGuiInput(this Control control, InputEvent @event)
    {
        control.EmitSignal(Control.SignalName.GuiInput, @event);
        control._GuiInput(@event);
    }

    /// <summary>The host's run: adds <paramref name="main"/> to the root (its _Ready runs), then steps frames until Quit
    /// or until <paramref name="quitAfter"/> frames (0: no limit). Returns the Quit code, 0 when the frames ran out.</summary>
    public static int Run(this SceneTree tree, Node main, int quitAfter = 0)
    {
        tree.Root.AddChild(main);
        tree.Step(quitAfter > 0 ? quitAfter : int.MaxValue);
        tree.Finish();
        return tree.QuitCode ?? 0;
    }
}
