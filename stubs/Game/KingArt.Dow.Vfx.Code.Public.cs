/*
 * Stand-in for the game's effect manager and its surface assignments. The manager spawns effects
 * from asset references: it loads the asset, instantiates it the first time and keeps the instance
 * in its pool, handing the same instance back, active again, on a later spawn. The assignments
 * pick the impact effect or decal of a surface.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Configs.Configurations;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.Config;
using KingArt.Dow.Pool;
using KingArt.Dow.Vfx.Code.Public.Pooling;
using KingArt.VFX;
using KingArt.VFX.Pooling;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace KingArt.Dow.Vfx.Code.Public;

public class EffectManagerBase
{
    public Il2CppStructArray<int> _decalEffectInstanceLimits;
    /// <summary>Names of decals and effects the manager never shows.</summary>
    public readonly HashSet<string> _blacklist = new();
    private readonly Dictionary<string, AbstractPooledVFX> _pool = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(GameConfiguration mainGameConfig)
    {
        int[] limits = mainGameConfig.DecalEffectInstanceLimits;
        _decalEffectInstanceLimits = new Il2CppStructArray<int>(limits.Length);
        for (int i = 0; i < limits.Length; i++)
            _decalEffectInstanceLimits[i] = limits[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SortOutBlacklistedDecal(DecalEffectCollection decalEffectCollection)
        => _blacklist.Contains(decalEffectCollection.name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlacklistContainsName(string effectName) => _blacklist.Contains(effectName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AbstractPooledVFX SpawnImpactEffect(AssetReferenceGameObject assetReference) => Spawn(assetReference);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AbstractPooledVFX SpawnVisualEffectInternal(AssetReferenceGameObject assetReference) => Spawn(assetReference);

    /// <summary>Puts a decal of the referenced collection down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AbstractPooledDecalEffect SpawnDecalEffect(AssetReferenceDecalEffectCollection decalCollectionReference)
        => DecalEffectCollectionPool.RetrieveInstance(decalCollectionReference)?.PutDown(null)
            ?.AddComponent<AbstractPooledDecalEffect>();

    private AbstractPooledVFX Spawn(AssetReferenceGameObject assetReference)
    {
        if (_pool.TryGetValue(assetReference.AssetGUID, out AbstractPooledVFX pooled))
        {
            pooled.gameObject.SetActive(true);
            return pooled;
        }

        var prefab = (assetReference.Asset ?? assetReference.LoadAsset()).TryCast<GameObject>();
        pooled = UnityEngine.Object.Instantiate(prefab).GetComponent<AbstractPooledVFX>();
        _pool[assetReference.AssetGUID] = pooled;
        return pooled;
    }
}

public class ImpactMaterialAssignment
{
    public MaterialType MaterialType;
    public AssetReferenceGameObject AssetReference;
    public Il2CppReferenceArray<AssetReferenceGameObject> RandomAssetReferences;
    public AssetReferenceDecalEffectCollection DynamicDecalReference;
}

public class ImpactVFXAssignment : UnityEngine.Object
{
    public Il2CppReferenceArray<ImpactMaterialAssignment> ImpactAssignments;

    /// <summary>The entry's effect, or one of its random ones when asked and present.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AssetReferenceGameObject GetAssetReference(MaterialType materialType, bool randomized)
    {
        ImpactMaterialAssignment entry = Find(materialType);
        Il2CppReferenceArray<AssetReferenceGameObject> random = entry?.RandomAssetReferences;
        return randomized && random is { Length: > 0 }
            ? random[System.Random.Shared.Next(random.Length)]
            : entry?.AssetReference;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AssetReferenceGameObject GetAssetReferenceNonRandom(MaterialType materialType)
        => Find(materialType)?.AssetReference;

    private ImpactMaterialAssignment Find(MaterialType materialType)
    {
        for (int i = 0; i < ImpactAssignments.Length; i++)
        {
            if (ImpactAssignments[i].MaterialType == materialType)
                return ImpactAssignments[i];
        }

        return null;
    }
}

public class DecalMaterialAssignment
{
    public MaterialTypeFlag MaterialTypeFlag;
    public AssetReferenceDecalEffectCollection DynamicDecalReference;
    public Il2CppReferenceArray<AssetReferenceDecalEffectCollection> RandomizedDecalCollections;
}

public class DecalVFXAssignment : UnityEngine.Object
{
    public Il2CppReferenceArray<DecalMaterialAssignment> DecalAssignments;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AssetReferenceDecalEffectCollection GetDecalCollection(MaterialType materialType, bool randomized)
        => Find((MaterialTypeFlag)(1 << (int)materialType), randomized);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AssetReferenceDecalEffectCollection GetDecalCollection(MaterialTypeFlag materialTypeFlag, bool randomized)
        => Find(materialTypeFlag, randomized);

    /// <summary>The decal of the first entry sharing a flag with the asked ones.</summary>
    private AssetReferenceDecalEffectCollection Find(MaterialTypeFlag flags, bool randomized)
    {
        for (int i = 0; i < DecalAssignments.Length; i++)
        {
            DecalMaterialAssignment entry = DecalAssignments[i];
            if ((entry.MaterialTypeFlag & flags) == 0)
                continue;
            Il2CppReferenceArray<AssetReferenceDecalEffectCollection> random = entry.RandomizedDecalCollections;
            return randomized && random is { Length: > 0 }
                ? random[System.Random.Shared.Next(random.Length)]
                : entry.DynamicDecalReference;
        }

        return null;
    }
}
