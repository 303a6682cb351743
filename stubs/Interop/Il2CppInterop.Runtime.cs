/*
 * Stand-in for the IL2CPP interop layer's runtime namespace, which the plugin imports but uses
 * nothing from.
 */
namespace Il2CppInterop.Runtime;

public static class IL2CPP
{
}
