/*
 * Stand-in for the IL2CPP interop layer's native arrays: a length and an indexer over the items.
 */
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T>
{
    private readonly T[] _items;

    protected Il2CppArrayBase(T[] items)
    {
        _items = items;
    }

    public int Length => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }
}

public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
{
    public Il2CppReferenceArray(T[] items) : base(items)
    {
    }

    public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
}

public class Il2CppStructArray<T> : Il2CppArrayBase<T>
{
    public Il2CppStructArray(int length) : base(new T[length])
    {
    }
}
