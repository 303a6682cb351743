/*
 * Stand-in for the game's own generic collections as the interop layer wraps them: a dictionary
 * and a list, with the members the plugin reads and those that fill them.
 */
namespace Il2CppSystem.Collections.Generic;

public class Dictionary<TKey, TValue>
{
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

    public bool ContainsKey(TKey key) => _items.ContainsKey(key);

    public TValue this[TKey key]
    {
        get => _items[key];
        set => _items[key] = value;
    }
}

public class List<T>
{
    private readonly System.Collections.Generic.List<T> _items = new();

    public int Count => _items.Count;

    public T this[int index] => _items[index];

    public void Add(T item) => _items.Add(item);
}
