// Stand-in for the Godot engine: the typed array that Node.GetChildren returns.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

/// <summary>
/// Read-only here, unlike Godot's Array&lt;T&gt;, which also adds and sets items.
/// </summary>
public sealed class Array<T> : IReadOnlyList<T>
{
    private readonly List<T> _items;

    internal Array(IEnumerable<T> items) => _items = new List<T>(items);

    public int Count => _items.Count;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
