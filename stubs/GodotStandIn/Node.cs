// Stand-in for the Godot engine: the node tree (Node, SceneTree, Viewport, Window, CanvasItem) and call helpers.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Node : GodotObject
{
    public enum InternalMode : long { Disabled = 0 }

    public new class SignalName : GodotObject.SignalName { }

    private readonly List<Node> _children = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _readyDone;
    private bool? _processSet;

    internal bool Freed { get; private set; }
    internal SceneTree? Tree => _tree;
    internal bool ProcessEnabled =>
        _processSet ?? GetType().GetMethod(nameof(_Process), new[] { typeof(double) })!.DeclaringType != typeof(Node);

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _ExitTree() { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // A Window child is refused here, while Godot accepts one under any node;
        // forceReadableName and the internal mode are ignored.
        if (node._parent != null || node == this || node is Window)
        {
            GD.PushError("Can't add child: it already has a parent, or is this node or a window.");
            return;
        }
        _children.Add(node);
        node._parent = this;
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this)
        {
            GD.PushError("Can't remove child: it is not a child of this node.");
            return;
        }
        if (_tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Node GetParent() => _parent!;

    public bool IsInsideTree() => _tree != null;

    public SceneTree GetTree() => _tree!;

    public Viewport GetViewport() => _tree?.Root!;

    public Window GetWindow() => _tree?.Root!;

    public void SetProcess(bool enable) => _processSet = enable;

    public void QueueFree()
    {
        // With no SceneTree alive the node is freed at once, where Godot reports an error and
        // frees nothing.
        if (SceneTree.Current is { } tree) tree.QueueDelete(this);
        else FreeNow();
    }

    public Tween CreateTween()
    {
        var tween = new Tween(this);
        (_tree ?? SceneTree.Current)?.Tweens.Add(tween);
        return tween;
    }

    internal virtual void OnEnteredTree() { }

    internal void FreeNow()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        foreach (Node child in _children.ToArray()) child.FreeNow();
        Freed = true;
        Dispose();
    }

    // Pre-order, as Godot processes the tree.
    internal void CollectInTreeOrder(List<Node> into)
    {
        into.Add(this);
        foreach (Node child in _children) child.CollectInTreeOrder(into);
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        OnEnteredTree();
        foreach (Node child in _children.ToArray()) child.PropagateEnterTree(tree);
    }

    // Children first; _Ready runs once per node.
    internal void PropagateReady()
    {
        foreach (Node child in _children.ToArray())
            if (child._parent == this && child._tree != null) child.PropagateReady();
        if (_readyDone || _tree == null) return;
        _readyDone = true;
        _Ready();
    }

    // Children first, then this node, as Godot.
    internal void PropagateExitTree()
    {
        foreach (Node child in _children.ToArray()) child.PropagateExitTree();
        _ExitTree();
        _tree = null;
    }
}

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    internal static SceneTree? Current { get; private set; }

    private readonly List<Node> _freeQueue = new();
    private readonly List<Action> _deferred = new();
    internal readonly List<Tween> Tweens = new();
    internal int? QuitCode { get; private set; }

    /// <summary>A tree with a 1440×810 root window; the newest tree is the one QueueFree and deferred calls use.</summary>
    public SceneTree()
    {
        Current = this;
        Root = new Window { Size = new Vector2I(1440, 810) };
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    public Window Root { get; }

    /// <summary>
    /// Only the first exit code is kept, while in Godot a later call replaces the exit code.
    /// </summary>
    public void Quit(int exitCode = 0) => QuitCode ??= exitCode;

    internal void QueueDelete(Node node)
    {
        if (!_freeQueue.Contains(node)) _freeQueue.Add(node);
    }

    internal void Defer(Action action) => _deferred.Add(action);

    internal void RunFrame(double delta)
    {
        var nodes = new List<Node>();
        Root.CollectInTreeOrder(nodes);
        foreach (Node node in nodes)
            if (node.Tree == this && !node.Freed && node.ProcessEnabled)
                node._Process(delta);

        foreach (Tween tween in Tweens.ToArray())
            if (!tween.Step(delta)) Tweens.Remove(tween);

        FlushDeferred();

        nodes.Clear();
        Root.CollectInTreeOrder(nodes);
        foreach (Node node in nodes)
            if (node is CanvasItem item && item.Tree == this) item.RunPendingDraw();

        foreach (Node node in _freeQueue.ToArray()) node.FreeNow();
        _freeQueue.Clear();
    }

    internal void FlushDeferred()
    {
        while (_deferred.Count > 0)
        {
            Action[] batch = _deferred.ToArray();
            _deferred.Clear();
            foreach (Action action in batch) action();
        }
    }

    /// <summary>What the engine does when it stops: every node leaves the tree (_ExitTree), queued nodes are freed.</summary>
    internal bool Finished { get; private set; }

    internal void Finish()
    {
        if (Finished) return;
        Finished = true;
        foreach (Node child in Root.GetChildren()) Root.RemoveChild(child);
        foreach (Node node in _freeQueue.ToArray()) node.FreeNow();
        _freeQueue.Clear();
        Tweens.Clear();
        if (Current == this) Current = null;
    }
}

public partial class Viewport : Node
{
    internal Viewport() { }

    internal Control? FocusOwner { get; set; }

    // Input comes only from direct calls, so there is no event propagation to stop.
    public void SetInputAsHandled() { }

    public Control GuiGetFocusOwner() => FocusOwner is { Freed: false } focus && focus.IsInsideTree() ? focus : null!;
}

public partial class Window : Viewport
{
    public string Title { get; set; } = "";
    public Vector2I MinSize { get; set; }
    public Vector2I Size { get; set; }
}

public partial class CanvasItem : Node
{
    public new class SignalName : Node.SignalName { }

    internal CanvasItem() { }

    private bool _visible = true;
    private bool _redrawPending;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value) QueueRedraw();
        }
    }

    public Color Modulate { get; set; } = new(1f, 1f, 1f, 1f);

    public int ZIndex { get; set; }

    public virtual void _Draw() { }

    // No renderer: drawing calls draw nothing.
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[] uvs = null!, Texture2D texture = null!) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1f, int fontSize = 16, Color? modulate = null,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    public void QueueRedraw()
    {
        if (IsInsideTree()) _redrawPending = true;
    }

    public bool IsVisibleInTree()
    {
        for (Node? node = this; node is CanvasItem item; node = node.GetParent())
            if (!item._visible) return false;
        return true;
    }

    internal override void OnEnteredTree() => _redrawPending = true;

    internal void RunPendingDraw()
    {
        if (!_redrawPending) return;
        _redrawPending = false;
        if (IsVisibleInTree()) _Draw();
    }
}

public readonly partial struct Callable
{
    private readonly Action _action;

    private Callable(Action action) => _action = action;

    public static Callable From(Action action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(() => func());

    /// <summary>Runs in the deferred-call phase of the current frame.</summary>
    public void CallDeferred(params Variant[] args)
    {
        // args is ignored, where Godot passes the arguments to the deferred call.
        if (SceneTree.Current is { } tree) tree.Defer(_action);
        else _action();
    }

    internal void Call() => _action();
}

/// <summary>
/// Equals and == are not overridden, so two StringName objects with the same text are unequal
/// unless converted to string first; Godot's StringName compares by name.
/// </summary>
public sealed class StringName
{
    private readonly string _name;
    public StringName(string name) => _name = name;
    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from._name;
    public override string ToString() => _name;
}

public sealed class NodePath
{
    private readonly string _path;
    public NodePath(string path) => _path = path;
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from._path;
    public override string ToString() => _path;
}

public partial struct Variant
{
    internal object? Value { get; private init; }
    public static implicit operator Variant(float from) => new() { Value = from };
    public static implicit operator Variant(string from) => new() { Value = from };
    public static implicit operator Variant(GodotObject from) => new() { Value = from };
}
