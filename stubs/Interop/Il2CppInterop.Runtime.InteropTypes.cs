/*
 * Stand-in for the IL2CPP interop layer's base of every wrapped native object: a native pointer,
 * unique and stable per object, and a checked cast.
 */
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _lastPointer;

    public Il2CppObjectBase()
    {
        Pointer = NextPointer();
    }

    public IntPtr Pointer { get; private set; }

    /// <summary>The object as T, or null when it is not one.</summary>
    public T TryCast<T>() where T : Il2CppObjectBase => this as T;

    /// <summary>A field-by-field copy with a native pointer of its own.</summary>
    protected Il2CppObjectBase Copy()
    {
        var copy = (Il2CppObjectBase)MemberwiseClone();
        copy.Pointer = NextPointer();
        return copy;
    }

    private static IntPtr NextPointer() => new(Interlocked.Increment(ref _lastPointer));
}
