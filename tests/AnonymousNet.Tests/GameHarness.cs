using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

namespace AnonymousNet.Tests;

/// <summary>
/// Tests in this collection never run in parallel, since the harness changes environment and static
/// state.
/// </summary>
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection { }

/// <summary>Starts GameRoot as the host does (scene tree, root window, frames at 60 per second), with user:// in a
/// temporary XDG_DATA_HOME and a seeded simulation, and plays it the way a player does: buttons, keys, clicks.</summary>
internal sealed class GameHarness : IDisposable
{
    /// <summary>
    /// Each harness gets its own empty data directory, so no save carries over between tests unless
    /// StandIn.UserDataDir is set by the test.
    /// </summary>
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

    /// <summary>
    /// Depth-first and parent before children. The whole tree is walked on every call.
    /// </summary>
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
        // Only visible and enabled buttons count. Otherwise the press throws instead of doing
        // nothing.
        var button = Buttons(text).FirstOrDefault(value => !value.Disabled)
                     ?? throw new InvalidOperationException($"no enabled button «{text}»");
        button.EmitSignal(BaseButton.SignalName.Pressed);
        Step();
    }

    /// <summary>The visible, enabled button whose text (often a title over a detail line) starts with the prefix.</summary>
    public Button? Starting(string prefix) =>
        All<Button>().FirstOrDefault(button => button.IsVisibleInTree() && !button.Disabled &&
                                               button.Text.Trim().StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Presses that button, then lets ten frames run so the right panel (refreshed at most every 0.12 s) is rebuilt.</summary>
    public void PressStarting(string prefix)
    {
        // The error lists every visible button, marking disabled ones "(off)".
        var button = Starting(prefix) ?? throw new InvalidOperationException($"no enabled button «{prefix}…» among: " +
            string.Join(" | ", All<Button>().Where(value => value.IsVisibleInTree()).Select(value => $"{value.Text}{(value.Disabled ? " (off)" : "")}")));
        button.EmitSignal(BaseButton.SignalName.Pressed);
        Step(10);
    }

    public void Key(Key key)
    {
        // The key goes straight to _UnhandledKeyInput, bypassing any focused control.
        Game._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = key });
        Step();
    }

    /// <summary>The one visible text field (the search or the rename field).</summary>
    public LineEdit Edit() => All<LineEdit>().Single(edit => edit.IsVisibleInTree());

    /// <summary>Types into the visible text field and presses Enter there.</summary>
    public void Submit(string text)
    {
        var edit = Edit();
        edit.Text = text;
        // Setting Text does not submit, so TextSubmitted is emitted by hand.
        edit.EmitSignal(LineEdit.SignalName.TextSubmitted, text);
        Step(10);
    }

    /// <summary>A new game from the start screen, with the opening intro read through by Enter.</summary>
    public GameHarness NewGame()
    {
        Press("НОВАЯ ИГРА");
        // At most 40 Enters. An intro still active after that fails the test.
        for (int press = 0; press < 40 && Field<bool>("_introActive"); press++) Key(Godot.Key.Enter);
        if (Field<bool>("_introActive")) throw new InvalidOperationException("the intro did not end");
        Step(10);
        return this;
    }

    /// <summary>Finished commissioning (job 10), other jobs' state, through GameRoot's own QA fixture.</summary>
    public GameHarness Commission() => Qa("RunCommissioningForSmoke");

    /// <summary>The finished opening (jobs 10, 11, 15-17: three nodes and the first ring) through GameRoot's own QA fixture.</summary>
    public GameHarness CompleteOpening() => Qa("CompleteOpeningForSmoke");

    private GameHarness Qa(string fixture)
    {
        typeof(GameRoot).GetMethod(fixture, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { Network });
        Step(10);
        return this;
    }

    public IEnumerable<string> Texts() =>
        All<Label>().Where(label => label.IsVisibleInTree()).Select(label => label.Text);

    public void Dispose()
    {
        // The tree is finished before its data directory is deleted. A delete that fails with an
        // IOException is ignored.
        Tree.Finish();
        StandIn.UserArgs = Array.Empty<string>();
        try { Directory.Delete(_dataHome, true); } catch (IOException) { }
    }
}
