/*
 * Stand-in for the engine's addressable asset references: a GUID naming an asset, which is null
 * until the reference is loaded.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine.AddressableAssets;

public class AssetReference : Il2CppObjectBase
{
    private readonly Object _target;

    public AssetReference(string guid, Object target)
    {
        AssetGUID = guid;
        _target = target;
    }

    public string AssetGUID { get; }

    /// <summary>The loaded asset; null until LoadAsset.</summary>
    public Object Asset { get; private set; }

    public Object LoadAsset() => Asset = _target;
}

public class AssetReferenceGameObject : AssetReference
{
    public AssetReferenceGameObject(string guid, GameObject target) : base(guid, target)
    {
    }
}
