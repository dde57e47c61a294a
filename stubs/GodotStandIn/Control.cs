// Stand-in for the Godot engine: Control and the widgets the game builds. Properties are plain state; no layout
// is computed, except that a control anchored FullRect under a non-Control parent takes the viewport's size.
using System;

namespace Godot;

public partial class Control : CanvasItem
{
    public enum SizeFlags : long { Fill = 1, ExpandFill = 3, ShrinkCenter = 4 }
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    public enum FocusModeEnum : long { None = 0, All = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1 }
    public enum LayoutPresetMode : long { Minsize = 0 }
    public enum CursorShape : long { Arrow = 0, PointingHand = 2, Drag = 6 }
    public enum LayoutPreset : long
    {
        TopLeft = 0, BottomLeft = 2, CenterLeft = 4, CenterTop = 5, Center = 8, TopWide = 10, RightWide = 11,
        BottomWide = 12, FullRect = 15,
    }

    public const long NotificationResized = 40;
    public const long NotificationMouseExit = 42;

    public delegate void GuiInputEventHandler(InputEvent @event);

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
    }

    private Vector2 _size;
    private Vector2 _notifiedSize;
    private Vector2 _customMinimumSize;
    private LayoutPreset? _anchors;
    private float _offsetLeft, _offsetTop, _offsetRight, _offsetBottom;

    public event GuiInputEventHandler? GuiInput;

    public Vector2 Position { get; set; }

    /// <summary>Never below CustomMinimumSize. In the tree, a change sends NotificationResized and asks for a redraw.</summary>
    public Vector2 Size
    {
        get => _size;
        set
        {
            _size = new Vector2(Math.Max(value.X, _customMinimumSize.X), Math.Max(value.Y, _customMinimumSize.Y));
            NotifyResized();
        }
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            _customMinimumSize = value;
            Size = _size;
        }
    }

    public float OffsetLeft { get => _offsetLeft; set { _offsetLeft = value; ApplyRootLayout(); } }
    public float OffsetTop { get => _offsetTop; set { _offsetTop = value; ApplyRootLayout(); } }
    public float OffsetRight { get => _offsetRight; set { _offsetRight = value; ApplyRootLayout(); } }
    public float OffsetBottom { get => _offsetBottom; set { _offsetBottom = value; ApplyRootLayout(); } }

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public bool ClipContents { get; set; }
    public string TooltipText { get; set; } = "";

    public virtual void _GuiInput(InputEvent @event) { }

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        _anchors = preset;
        ApplyRootLayout();
    }

    /// <summary>
    /// resizeMode is ignored, and margin only sets offsets for FullRect: margin 8 gives offsets (8,
    /// 8, -8, -8), so under a 1440×810 window the control sits at (8, 8) with size 1424×794. Godot
    /// applies the margin to the offsets of every preset.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        _anchors = preset;
        if (preset == LayoutPreset.FullRect)
            (_offsetLeft, _offsetTop, _offsetRight, _offsetBottom) = (margin, margin, -margin, -margin);
        ApplyRootLayout();
    }

    public void SetDefaultCursorShape(CursorShape shape) => MouseDefaultCursorShape = shape;

    public void GrabFocus()
    {
        // FocusMode is not checked here, so a control whose FocusMode is None still takes focus,
        // while Godot refuses focus to such a control.
        if (IsInsideTree()) GetViewport().FocusOwner = this;
    }

    public void ReleaseFocus()
    {
        if (IsInsideTree() && GetViewport().FocusOwner == this) GetViewport().FocusOwner = null;
    }

    /// <summary>
    /// Does nothing, where Godot marks the current input event as handled so it goes no further.
    /// </summary>
    public void AcceptEvent() { }

    // Theme overrides only change looks, which the stand-in does not render.
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }

    internal override void OnEnteredTree()
    {
        base.OnEnteredTree();
        ApplyRootLayout();
        NotifyResized();
    }

    private void NotifyResized()
    {
        if (!IsInsideTree() || _size == _notifiedSize) return;
        _notifiedSize = _size;
        _Notification((int)NotificationResized);
        QueueRedraw();
    }

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal != SignalName.GuiInput) return base.RaiseSignal(signal, args);
        GuiInput?.Invoke((InputEvent)args[0].Value!);
        return true;
    }

    private void ApplyRootLayout()
    {
        if (_anchors != LayoutPreset.FullRect || !IsInsideTree() || GetParent() is Control) return;
        Vector2I viewport = GetWindow().Size;
        Position = new Vector2(_offsetLeft, _offsetTop);
        Size = new Vector2(viewport.X - _offsetLeft + _offsetRight, viewport.Y - _offsetTop + _offsetBottom);
    }
}

public partial class Container : Control { }

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
}

public partial class VBoxContainer : BoxContainer { }
public partial class HBoxContainer : BoxContainer { }
public partial class PanelContainer : Container { }
public partial class CenterContainer : Container { }
public partial class FlowContainer : Container { }
public partial class HFlowContainer : FlowContainer { }

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2 }

    public int ScrollVertical { get; set; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get; set; } = "";
    public float VisibleRatio { get; set; } = 1f;
    public int MaxLinesVisible { get; set; } = -1;
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
}

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public event Action? Pressed;

    public bool Disabled { get; set; }

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal != SignalName.Pressed) return base.RaiseSignal(signal, args);
        Pressed?.Invoke();
        return true;
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool ClipText { get; set; }
}

public partial class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public event TextSubmittedEventHandler? TextSubmitted;

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool ClearButtonEnabled { get; set; }

    internal override bool RaiseSignal(string signal, Variant[] args)
    {
        if (signal != SignalName.TextSubmitted) return base.RaiseSignal(signal, args);
        TextSubmitted?.Invoke((string)args[0].Value!);
        return true;
    }
}

public partial class TextEdit : Control { }

public partial class Range : Control
{
    private double _value;

    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;

    /// <summary>Kept within MinValue..MaxValue, as Godot.</summary>
    public double Value
    {
        get => _value;
        // There is no Step, so a value is never rounded to a step the way Godot's Range rounds it.
        set => _value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
    }
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1f, 1f, 1f, 1f);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0 }
    public enum StretchModeEnum : long { Keep = 2, KeepAspectCentered = 5 }

    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class Separator : Control
{
    internal Separator() { }
}
public partial class HSeparator : Separator { }

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2 }
public enum VerticalAlignment : long { Top = 0, Center = 1 }

public partial class TextServer : RefCounted
{
    internal TextServer() { }

    public enum AutowrapMode : long { Off = 0, WordSmart = 3 }
    public enum OverrunBehavior : long { NoTrimming = 0, TrimEllipsis = 3 }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2 }
    public enum Direction : long { Auto = 0 }
    public enum Orientation : long { Horizontal = 0 }
}
