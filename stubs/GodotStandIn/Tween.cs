// Stand-in for the Godot engine: Tween and its tweeners, stepped by the scene tree after _Process.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class Tween : RefCounted
{
    /// <summary>
    /// Only these transition and ease types exist, with Godot's numbers, while Godot has more of
    /// each.
    /// </summary>
    public enum TransitionType : long { Linear = 0, Sine = 1 }
    public enum EaseType : long { Out = 1, InOut = 2 }

    private readonly Node _bound;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallel;
    private int _loops = 1;
    private int _loopsDone;
    private int _step;
    private double _loopTime;
    private bool _killed;

    internal Tween(Node bound) => _bound = bound;

    /// <summary>
    /// The final value must convert to float and only modulate:a and visible_ratio are accepted,
    /// while Godot tweens any animatable property with a value of any Variant type.
    /// </summary>
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property, Convert.ToSingle(finalVal.Value), duration));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public Tween SetParallel(bool parallel = true)
    {
        _parallel = parallel;
        return this;
    }

    /// <summary>0 loops forever.</summary>
    public Tween SetLoops(int loops = 0)
    {
        _loops = loops;
        return this;
    }

    public void Kill() => _killed = true;

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_parallel && _steps.Count > 0) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        return tweener;
    }

    // Advances by delta; false once finished or killed (the tree then drops it). Waits while its node is out of the tree.
    internal bool Step(double delta)
    {
        if (!_killed && !_bound.Freed && !_bound.IsInsideTree()) return true;
        while (!_killed && !_bound.Freed)
        {
            if (_step == _steps.Count)
            {
                if (_loops != 0 && ++_loopsDone >= _loops) return false;
                if (_loopTime <= 0)
                {
                    GD.PushError("Infinite loop detected. Check set_loops() description for more info.");
                    return false;
                }
                _step = 0;
                _loopTime = 0;
                foreach (List<Tweener> step in _steps)
                    foreach (Tweener tweener in step) tweener.Reset();
            }
            double left = double.MaxValue;
            foreach (Tweener tweener in _steps[_step])
                left = Math.Min(left, tweener.Run(delta));
            if (left < 0)
            {
                _loopTime += delta;
                return true;
            }
            _loopTime += delta - left;
            delta = left;
            _step++;
        }
        return false;
    }
}

public abstract partial class Tweener : RefCounted
{
    private bool _done;

    // Time left over after this tweener finished (all of it if it already had), or negative while running.
    internal double Run(double delta)
    {
        if (_done) return delta;
        double left = Advance(delta);
        _done = left >= 0;
        return left;
    }

    internal void Reset()
    {
        _done = false;
        Restart();
    }

    private protected abstract double Advance(double delta);
    private protected virtual void Restart() { }
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _object;
    private readonly string _property;
    private readonly float _final;
    private readonly double _duration;
    private double _elapsed;
    private float? _start;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease = Tween.EaseType.InOut;

    internal PropertyTweener(GodotObject @object, string property, float final, double duration)
    {
        if (property is not ("modulate:a" or "visible_ratio"))
            throw new NotSupportedException($"The stand-in tweens only modulate:a and visible_ratio, not {property}.");
        (_object, _property, _final, _duration) = (@object, property, final, duration);
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        _trans = trans;
        return this;
    }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        _ease = ease;
        return this;
    }

    private protected override double Advance(double delta)
    {
        if (_object is Node { Freed: true }) return delta;
        _start ??= Value;
        _elapsed += delta;
        double t = _duration <= 0 ? 1 : Math.Min(1, _elapsed / _duration);
        Value = _start.Value + (_final - _start.Value) * (float)Eased(t);
        return _elapsed >= _duration ? _elapsed - _duration : -1;
    }

    private protected override void Restart() => (_elapsed, _start) = (0, null);

    private double Eased(double t) => _trans == Tween.TransitionType.Linear ? t : _ease switch
    {
        Tween.EaseType.Out => Math.Sin(t * Math.PI / 2),
        _ => (1 - Math.Cos(t * Math.PI)) / 2,
    };

    private float Value
    {
        get => _property == "visible_ratio" ? ((Label)_object).VisibleRatio : ((CanvasItem)_object).Modulate.A;
        set
        {
            if (_property == "visible_ratio") ((Label)_object).VisibleRatio = value;
            else
            {
                var item = (CanvasItem)_object;
                item.Modulate = new Color(item.Modulate, value);
            }
        }
    }
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;
    private double _elapsed;

    internal IntervalTweener(double time) => _time = time;

    private protected override double Advance(double delta)
    {
        _elapsed += delta;
        return _elapsed >= _time ? _elapsed - _time : -1;
    }

    private protected override void Restart() => _elapsed = 0;
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) => _callback = callback;

    private protected override double Advance(double delta)
    {
        _callback.Call();
        return delta;
    }
}
