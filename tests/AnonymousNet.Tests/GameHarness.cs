using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

namespace AnonymousNet.Tests;

[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>Starts GameRoot as the host does (scene tree, root window, frames at 60 per second), with user:// in a
/// temporary XDG_DATA_HOME and a seeded simulation, and plays it the way a player does: buttons, keys, clicks.</summary>
internal sealed class GameHarness : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("anonnet-").FullName;

    public SceneTree Tree { get; } = new();
    public GameRoot Game { get; } = new();

    public GameHarness(params string[] userArgs)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        StandIn.UserArgs = userArgs;
        Directory.CreateDirectory(StandIn.UserDataDir);
        Tree.Root.AddChild(Game);
        ((RandomNumberGenerator)typeof(NetworkSimulation).GetField("_rng", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(Network)!).Seed = 20261210;
        Step();
    }

    public NetworkSimulation Network => Field<NetworkSimulation>("_network");

    public T Field<T>(string name) =>
        (T)typeof(GameRoot).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Game)!;

    public void Step(int frames = 2) => Tree.Step(frames);

    public IEnumerable<T> All<T>(Node? from = null) where T : Node
    {
        foreach (Node child in (from ?? Tree.Root).GetChildren())
        {
            if (child is T match) yield return match;
            foreach (T inner in All<T>(child)) yield return inner;
        }
    }

    public IEnumerable<Button> Buttons(string text) =>
        All<Button>().Where(button => button.IsVisibleInTree() && button.Text.Trim() == text);

    /// <summary>Presses the visible, enabled button with this text, then lets two frames run.</summary>
    public void Press(string text)
    {
        var button = Buttons(text).FirstOrDefault(value => !value.Disabled)
                     ?? throw new InvalidOperationException($"no enabled button «{text}»");
        button.EmitSignal(BaseButton.SignalName.Pressed);
        Step();
    }

    public void Key(Key key)
    {
        Game._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = key });
        Step();
    }

    public IEnumerable<string> Texts() =>
        All<Label>().Where(label => label.IsVisibleInTree()).Select(label => label.Text);

    public void Dispose()
    {
        Tree.Finish();
        StandIn.UserArgs = Array.Empty<string>();
        try { Directory.Delete(_dataHome, true); } catch (IOException) { }
    }
}
