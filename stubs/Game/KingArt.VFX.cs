/*
 * Stand-in for the game's decal collections and the components that put their decals down. A
 * collection is an asset of named decal materials in one category; putting a decal down makes a
 * GameObject named after the decal, with an enabled projector of that material.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.HighDefinition;

namespace KingArt.VFX;

/// <summary>A category is also the index of its instance limit.</summary>
public enum DecalCategory
{
    Default,
    Blood,
    ModelGore,
}

public class DecalEffectCollection : UnityEngine.Object
{
    /// <summary>Instance limit of each category, indexed by the category.</summary>
    public static readonly uint[] Limits = new uint[Enum.GetValues<DecalCategory>().Length];
    private readonly Material[] _decals;

    public DecalEffectCollection(string name, DecalCategory category, params Material[] decals)
    {
        this.name = name;
        Category = category;
        _decals = decals;
    }

    public DecalCategory Category { get; }

    public int Count => _decals.Length;

    public Material this[int index] => _decals[index];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetLimit(DecalCategory category, uint limit) => Limits[(int)category] = limit;

    /// <summary>Puts one of the decals, picked at random, down under the parent.</summary>
    internal GameObject PutDown(Transform parent)
    {
        if (_decals.Length == 0)
            return null;
        Material decal = _decals[Random.Shared.Next(_decals.Length)];
        var go = new GameObject(decal.name);
        go.AddComponent<DecalProjector>().material = decal;
        go.transform.parent = parent;
        return go;
    }
}

public class AssetReferenceDecalEffectCollection : AssetReference
{
    public AssetReferenceDecalEffectCollection(string guid, DecalEffectCollection target) : base(guid, target)
    {
    }
}

public class DecalEffectRandomized : Behaviour
{
    public DecalEffectCollection Collection;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() => Collection?.PutDown(transform);
}

public class DecalEffectProxy : Behaviour
{
    public DecalEffectCollection _collection;

    /// <summary>Projects the proxy's decal again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() => _collection?.PutDown(transform);
}

public class DecalMaterialPropertyOverride : Behaviour
{
    public Material _template;
    public DecalProjector _decal;

    /// <summary>Applies the template to the decal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        if (_decal != null)
            _decal.material = _template;
    }
}
