/*
 * Stand-in for the game's pool of decal collections: hands out the collection a reference names,
 * loading it first when it is not loaded.
 */
using System.Runtime.CompilerServices;
using KingArt.VFX;

namespace KingArt.Dow.Pool;

public static class DecalEffectCollectionPool
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DecalEffectCollection RetrieveInstance(AssetReferenceDecalEffectCollection decalCollectionReference)
        => (decalCollectionReference.Asset ?? decalCollectionReference.LoadAsset())?.TryCast<DecalEffectCollection>();
}
