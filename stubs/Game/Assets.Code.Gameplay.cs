/*
 * Stand-in for the game's death reactions: the corpse decals a reaction system holds, the corpse
 * and fragments a dying model leaves, and a spectacle kill's corpse.
 */
using System.Runtime.CompilerServices;
using Il2CppSystem.Collections.Generic;
using KingArt.Data;
using KingArt.VFX.Pooling;
using UnityEngine;
using static KingArt.BattleLib.Data.WeaponSharedSimulationData;
using static KingArt.Data.ModelData;

namespace Assets.Code.Gameplay;

public class ReactionSystem
{
    public readonly System.Collections.Generic.List<AbstractPooledDecalEffect> _corpseDecals = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCorpseDecalsVisible(bool isVisible)
    {
        foreach (AbstractPooledDecalEffect decal in _corpseDecals)
            decal.gameObject.SetActive(isVisible);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AccumulateDecalEffect(AbstractPooledDecalEffect decalEffect) => _corpseDecals.Add(decalEffect);
}

public static class VisualPuppetCorpseHelper
{
    /// <summary>Scatters body fragments under the parent.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnFragments(Transform parent, int count)
    {
        for (int i = 0; i < count; i++)
            new GameObject("Fragment").transform.parent = parent;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject GetCorpseData(ModelData config, WeaponDeathType deathType)
        => Find(config, deathType)?.CorpseData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetReactionKillSet(ModelData config, WeaponDeathType deathType,
        out CorpsePerDeathType corpsePerDeathType)
        => corpsePerDeathType = Find(config, deathType);

    /// <summary>The entry of the death type, from the dictionary first, else from the list.</summary>
    private static CorpsePerDeathType Find(ModelData config, WeaponDeathType deathType)
    {
        if (config.CorpsesDic != null && config.CorpsesDic.ContainsKey(deathType))
            return config.CorpsesDic[deathType];
        for (int i = 0; config.Corpses != null && i < config.Corpses.Count; i++)
        {
            if (config.Corpses[i].DeathType == deathType)
                return config.Corpses[i];
        }

        return null;
    }
}

public class CorpseSpectacleDesc
{
    public WeaponDeathType DeathType;
    public Dictionary<WeaponDeathType, CorpsePerDeathType> CorpseDeathTypes;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetCorpseDeathType(out CorpsePerDeathType corpseData)
    {
        corpseData = CorpseDeathTypes.ContainsKey(DeathType) ? CorpseDeathTypes[DeathType] : null;
        return corpseData != null;
    }
}
