/*
 * Stand-in for the game's gore strings: the strands of flesh drawn between a body and its severed
 * parts, built when the component is enabled.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Code.Destruction;

public class GoreStringsMesh : Behaviour
{
    public bool StringsBuilt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() => StringsBuilt = true;
}
