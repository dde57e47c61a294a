// Stand-in for the Godot engine: input events and the input singleton (no device: nothing is ever pressed).
namespace Godot;

public partial class InputEvent : Resource
{
    internal InputEvent() { }
}

public partial class InputEventFromWindow : InputEvent
{
    internal InputEventFromWindow() { }
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    internal InputEventWithModifiers() { }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    internal InputEventMouse() { }

    public Vector2 Position { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public bool Pressed { get; set; }
    public MouseButton ButtonIndex { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse { }

public enum Key : long
{
    Space = 32, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, A = 65, D = 68, F = 70, S = 83, W = 87,
    Escape = 4194305, Tab = 4194306, Enter = 4194309, F11 = 4194342,
}

public enum MouseButton : long { None = 0, Left = 1, Middle = 3, WheelUp = 4, WheelDown = 5 }

public static class Input
{
    /// <summary>
    /// Always false whatever the key, where Godot reports whether that key is currently held down.
    /// </summary>
    public static bool IsKeyPressed(Key keycode) => false;
}
