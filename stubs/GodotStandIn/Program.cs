// Stand-in for the Godot engine: the host, which does the engine's part of starting the game.
using System;

namespace Godot;

public static class Program
{
    /// <summary>Godot's command line: engine options (--path DIR, --quit-after N) before "--", the game's after it.</summary>
    public static int Main(string[] args)
    {
        int split = Array.IndexOf(args, "--");
        string[] engine = split < 0 ? args : args[..split];
        StandIn.UserArgs = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
        int quitAfter = 0;
        for (int i = 0; i < engine.Length; i++)
        {
            if (engine[i] == "--path" && i + 1 < engine.Length)
            {
                if (!System.IO.File.Exists(System.IO.Path.Combine(engine[++i], "project.godot")))
                {
                    Console.Error.WriteLine($"Invalid project path specified: \"{engine[i]}\", aborting.");
                    return 1;
                }
                StandIn.ResourceRoot = engine[i];
            }
            else if (engine[i] == "--quit-after" && i + 1 < engine.Length && int.TryParse(engine[i + 1], out quitAfter))
                i++;
            else
            {
                Console.Error.WriteLine($"Unknown or incomplete engine option: {engine[i]}");
                return 1;
            }
        }

        System.IO.Directory.CreateDirectory(StandIn.UserDataDir);
        return new SceneTree().Run(new AnonymousNet.GameRoot(), quitAfter);
    }
}
