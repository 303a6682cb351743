/*
 * Stand-in for the game's corpse manager: puts the corpse of a death type entry into the world.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using static KingArt.Data.ModelData;

namespace KingArt.Destruction;

public static class CorpsesManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TrySpawn(CorpsePerDeathType corpse, out GameObject corpseGameObject)
    {
        corpseGameObject = corpse?.CorpseData != null ? Object.Instantiate(corpse.CorpseData) : null;
        return corpseGameObject != null;
    }
}
