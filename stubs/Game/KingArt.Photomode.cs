/*
 * Stand-in for the game's photo mode: whether its pictures show gore.
 */
using System.Runtime.CompilerServices;

namespace KingArt.Photomode;

public class PhotomodeManager
{
    public bool GoreVisible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleGore(bool boolValue) => GoreVisible = boolValue;
}
