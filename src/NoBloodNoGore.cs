/*
 * Harmony patches hook the game's decal, effect, gore-string, corpse, photo mode and puppet
 * visibility code, and read the Plugin configuration entries on every call rather than caching
 * them. Prefixes either rewrite arguments before the game method runs or return false to skip it,
 * setting the result themselves. Postfixes overwrite results after the fact. Blocking decisions go
 * through shared Plugin helpers such as IsBloodCollection, ShouldBlockByName,
 * ShouldBlockAssetReference and TryFindSafeCorpse. Almost every hook swallows exceptions so the
 * game falls back to its own behaviour, and the SyncPuppet hooks share one verdict cache keyed by
 * native pointer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Configs.Configurations;
using Assets.Code.Destruction;
using Assets.Code.Gameplay;
using Assets.Code.Gameplay.CombatDirector;
using Assets.Code.Gameplay.Puppet;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib.Data;
using KingArt.BattleLib.Systems;
using KingArt.Config;
using KingArt.Data;
using KingArt.Destruction;
using KingArt.Dow.Pool;
using KingArt.Dow.Vfx.Code.Public;
using KingArt.Dow.Vfx.Code.Public.Pooling;
using KingArt.Photomode;
using KingArt.VFX;
using KingArt.VFX.Pooling;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace DoW4.NoBloodNoGore;

[HarmonyPatch(typeof(DecalEffectCollection), "SetLimit")]
internal static class PatchDecalCollectionLimit
{
    /// <summary>
    /// Rewrites the argument before the game stores it, so any request to set a limit for the
    /// ModelGore category becomes zero while other categories pass through unchanged.
    /// </summary>
    private static void Prefix(DecalCategory category, ref uint limit)
    {
        if (Plugin.DisableBloodDecals.Value && category == DecalCategory.ModelGore)
            limit = 0;
    }
}

[HarmonyPatch(typeof(DecalEffectCollectionPool), "RetrieveInstance")]
internal static class PatchDecalCollectionPool
{
    private static void Postfix(AssetReferenceDecalEffectCollection decalCollectionReference, DecalEffectCollection __result)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value || __result == null)
                return;

            // A null reference falls back to an empty string, so logging and registration still
            // run without throwing.
            string guid = decalCollectionReference?.AssetGUID ?? string.Empty;
            Plugin.LogUniqueAsset("DecalPool", guid, __result.name);
            if (Plugin.IsBloodCollection(__result))
            {
                // Only collections that IsBloodCollection accepts are registered; every retrieved
                // collection is still logged first.
                Plugin.RegisterBlockedGuid(guid, true);
            }
        }
        catch { }
    }
}

[HarmonyPatch(typeof(DecalEffectRandomized), "Spawn")]
internal static class PatchDecalRandomized
{
    private static bool Prefix(DecalEffectRandomized __instance)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value || __instance == null)
                return true;
            // Either test is enough: a blood collection behind a harmless name, or a matching name
            // on an unknown collection, both skip Spawn.
            if (Plugin.IsBloodCollection(__instance.Collection) ||
                Plugin.ShouldBlockByName(__instance.name))
                return false;
        }
        catch { }
        return true;
    }
}

[HarmonyPatch(typeof(DecalEffectProxy), "Refresh")]
internal static class PatchDecalProxyRefresh
{
    private static bool Prefix(DecalEffectProxy __instance)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value || __instance == null)
                return true;
            if (Plugin.IsBloodCollection(__instance._collection) ||
                Plugin.ShouldBlockByName(__instance.name))
            {
                // Besides skipping this Refresh, the proxy component itself is disabled.
                __instance.enabled = false;
                return false;
            }
        }
        catch { }
        return true;
    }
}

[HarmonyPatch(typeof(DecalMaterialPropertyOverride), "OnEnable")]
internal static class PatchDecalPropertyOverride
{
    private static bool Prefix(DecalMaterialPropertyOverride __instance)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value || __instance == null)
                return true;

            // Each of the three names falls back to empty when its object is missing, so the
            // combined log entry always has the owner/template/material shape.
            string owner = __instance.gameObject != null ? __instance.gameObject.name : string.Empty;
            string template = __instance._template != null ? __instance._template.name : string.Empty;
            string material = __instance._decal != null && __instance._decal.material != null
                ? __instance._decal.material.name : string.Empty;
            Plugin.LogUniqueAsset("DecalOverride", string.Empty, $"{owner}/{template}/{material}");

            // A match on any one of the three names blocks the override.
            if (Plugin.ShouldBlockByName(owner) || Plugin.ShouldBlockByName(template) ||
                Plugin.ShouldBlockByName(material))
            {
                try
                {
                    // The decal renderer is switched off separately and inside its own try, so a
                    // failure here still lets the prefix return false.
                    if (__instance._decal != null)
                        __instance._decal.enabled = false;
                }
                catch { }
                return false;
            }
        }
        catch { }
        return true;
    }
}

[HarmonyPatch(typeof(Assets.Code.Gameplay.ReactionSystem), "SetCorpseDecalsVisible")]
internal static class PatchReactionSystemDecals
{
    /// <summary>
    /// Forces hiding whenever decals are disabled, so requests to show corpse decals are also
    /// turned into hide requests.
    /// </summary>
    private static void Prefix(ref bool isVisible)
    {
        if (Plugin.DisableBloodDecals.Value)
            isVisible = false;
    }
}

[HarmonyPatch(typeof(Assets.Code.Gameplay.ReactionSystem), "AccumulateDecalEffect")]
internal static class PatchReactionAccumulateDecal
{
    private static bool Prefix(AbstractPooledDecalEffect decalEffect)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value || decalEffect == null)
                return true;
            // The return value decides: true from InspectSpawnedComponent skips accumulation,
            // false lets the game proceed. No asset reference is available here, so null is
            // passed.
            if (Plugin.InspectSpawnedComponent(decalEffect, null, "CorpseDecal", true))
                return false;
        }
        catch { }
        return true;
    }
}

[HarmonyPatch(typeof(EffectManagerBase), "Init")]
internal static class PatchEffectManagerInit
{
    private static void Postfix(EffectManagerBase __instance, GameConfiguration mainGameConfig)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value)
                return;

            var limits = __instance?._decalEffectInstanceLimits;
            // The bounds check keeps the ModelGore enum value usable as an index into the limits
            // array.
            if (limits != null && (int)DecalCategory.ModelGore >= 0 &&
                (int)DecalCategory.ModelGore < limits.Length)
            {
                // Builds a new Il2Cpp array, copies every limit, zeroes only the ModelGore slot
                // and assigns it back, so the array object that was read is never written to.
                var copy = new Il2CppStructArray<int>(limits.Length);
                for (int i = 0; i < limits.Length; i++)
                    copy[i] = limits[i];
                copy[(int)DecalCategory.ModelGore] = 0;
                __instance._decalEffectInstanceLimits = copy;
            }

            // Also applies the static limit; this call passes through PatchDecalCollectionLimit as
            // well, and any failure is ignored.
            try { DecalEffectCollection.SetLimit(DecalCategory.ModelGore, 0); }
            catch { }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning($"EffectManagerBase.Init postfix warning: {ex.Message}");
        }
    }
}

[HarmonyPatch(typeof(EffectManagerBase))]
internal static class PatchEffectManagerBlacklist
{
    /// <summary>Makes every blood decal collection count as blacklisted.</summary>
    [HarmonyPatch("SortOutBlacklistedDecal")]
    [HarmonyPostfix]
    private static void SortOutBlacklistedDecalPostfix(DecalEffectCollection decalEffectCollection, ref bool __result)
    {
        try
        {
            if (!Plugin.DisableBloodDecals.Value || decalEffectCollection == null)
                return;
            if (Plugin.IsBloodCollection(decalEffectCollection))
                __result = true;
        }
        catch { }
    }

    /// <summary>Treat every blood effect name as blacklisted.</summary>
    [HarmonyPatch("BlacklistContainsName")]
    [HarmonyPostfix]
    private static void BlacklistContainsNamePostfix(string effectName, ref bool __result)
    {
        try
        {
            if (Plugin.DisableBloodVfx.Value && Plugin.ShouldBlockWhole(effectName))
                __result = true;
        }
        catch { }
    }
}

/// <summary>Drops blood impact effects chosen for flesh materials.</summary>
[HarmonyPatch(typeof(ImpactVFXAssignment))]
internal static class PatchImpactVfxAssignment
{
    /// <summary>
    /// Flesh always qualifies once blood effects are disabled, while VehicleFlesh needs the extra
    /// BlockVehicleFleshImpact option.
    /// </summary>
    private static bool Applies(MaterialType materialType)
    {
        if (!Plugin.DisableBloodVfx.Value)
            return false;
        return materialType == MaterialType.Flesh ||
               (Plugin.BlockVehicleFleshImpact.Value && materialType == MaterialType.VehicleFlesh);
    }

    [HarmonyPatch("GetAssetReference", new System.Type[] { typeof(MaterialType), typeof(bool) })]
    [HarmonyPostfix]
    private static void GetAssetReferencePostfix(MaterialType materialType, ref AssetReferenceGameObject __result)
    {
        try
        {
            if (__result == null || !Applies(materialType))
                return;
            // Clearing the result means the caller gets no asset reference for this material.
            if (Plugin.BlockImpactAssignment(__result))
                __result = null;
        }
        catch { }
    }

    [HarmonyPatch("GetAssetReferenceNonRandom", new System.Type[] { typeof(MaterialType) })]
    [HarmonyPostfix]
    private static void GetAssetReferenceNonRandomPostfix(MaterialType materialType, ref AssetReferenceGameObject __result)
    {
        try
        {
            if (__result == null || !Applies(materialType))
                return;
            if (Plugin.BlockImpactAssignment(__result))
                __result = null;
        }
        catch { }
    }
}

/// <summary>VFX spawns can be intercepted before they reach an asset.</summary>
[HarmonyPatch(typeof(EffectManagerBase))]
internal static class PatchEffectManagerSpawn
{
    [HarmonyPatch("SpawnImpactEffect")]
    [HarmonyPrefix]
    private static bool SpawnImpactPrefix(AssetReferenceGameObject assetReference,
        ref AbstractPooledVFX __result)
    {
        try
        {
            // Harvesting is triggered before every block check, so the first spawn runs it before
            // ShouldBlockAssetReference is consulted.
            Plugin.EnsureAssignmentsHarvested();
            if (Plugin.ShouldBlockAssetReference(assetReference, "Impact", false))
            {
                // Skipping the original with a null result means the caller receives no pooled
                // effect, as if nothing was spawned.
                __result = null;
                return false;
            }
        }
        catch { }
        return true;
    }

    [HarmonyPatch("SpawnImpactEffect")]
    [HarmonyPostfix]
    private static void SpawnImpactPostfix(AssetReferenceGameObject assetReference, AbstractPooledVFX __result)
    {
        try
        {
            // Effects that passed the prefix are still checked once they exist, using the spawned
            // component; the result of the inspection is ignored here.
            if (__result != null)
                Plugin.InspectSpawnedComponent(__result.TryCast<Component>(), assetReference, "Impact", false);
        }
        catch { }
    }

    [HarmonyPatch("SpawnVisualEffectInternal")]
    [HarmonyPrefix]
    private static bool SpawnVfxInternalPrefix(AssetReferenceGameObject assetReference,
        ref AbstractPooledVFX __result)
    {
        try
        {
            Plugin.EnsureAssignmentsHarvested();
            // Same flow as the impact prefix, tagged "VisualEffect" for the shared helper.
            if (Plugin.ShouldBlockAssetReference(assetReference, "VisualEffect", false))
            {
                __result = null;
                return false;
            }
        }
        catch { }
        return true;
    }

    [HarmonyPatch("SpawnVisualEffectInternal")]
    [HarmonyPostfix]
    private static void SpawnVfxInternalPostfix(AssetReferenceGameObject assetReference, AbstractPooledVFX __result)
    {
        try
        {
            if (__result != null)
                Plugin.InspectSpawnedComponent(__result.TryCast<Component>(), assetReference, "VisualEffect", false);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(EffectManagerBase), "SpawnDecalEffect")]
internal static class PatchEffectManagerDecalSpawn
{
    private static bool Prefix(AssetReferenceDecalEffectCollection decalCollectionReference)
    {
        try
        {
            Plugin.EnsureAssignmentsHarvested();
            // Decal references pass true as the last argument, while the two VFX paths pass false.
            if (Plugin.ShouldBlockAssetReference(decalCollectionReference, "Decal", true))
                return false;
        }
        catch { }
        return true;
    }
}

[HarmonyPatch(typeof(DecalVFXAssignment))]
internal static class PatchDecalVfxAssignment
{
    [HarmonyPatch("GetDecalCollection", new System.Type[] { typeof(MaterialType), typeof(bool) })]
    [HarmonyPrefix]
    private static bool GetByMaterialPrefix(MaterialType materialType,
        ref AssetReferenceDecalEffectCollection __result)
    {
        if (!Plugin.DisableBloodDecals.Value)
            return true;
        // Flesh is always blocked while decals are disabled, and VehicleFlesh only with
        // BlockVehicleFleshDecal; the caller then gets a null collection.
        if (materialType == MaterialType.Flesh ||
            (Plugin.BlockVehicleFleshDecal.Value && materialType == MaterialType.VehicleFlesh))
        {
            __result = null;
            return false;
        }
        return true;
    }

    [HarmonyPatch("GetDecalCollection", new System.Type[] { typeof(MaterialTypeFlag), typeof(bool) })]
    [HarmonyPrefix]
    private static bool GetByFlagPrefix(ref MaterialTypeFlag materialTypeFlag,
        ref AssetReferenceDecalEffectCollection __result)
    {
        if (!Plugin.DisableBloodDecals.Value)
            return true;
        // Strips flesh bits from the flag and lets the original run on what remains. Example:
        // Flesh plus another flag leaves only the other flag. Flesh alone becomes 0, so the lookup
        // is skipped and null is returned.
        materialTypeFlag &= ~MaterialTypeFlag.Flesh;
        if (Plugin.BlockVehicleFleshDecal.Value)
            materialTypeFlag &= ~MaterialTypeFlag.VehicleFlesh;
        if (materialTypeFlag == 0)
        {
            __result = null;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(GoreStringsMesh), "OnEnable")]
internal static class PatchGoreStringsMesh
{
    private static bool Prefix(GoreStringsMesh __instance)
    {
        try
        {
            // Deactivating the whole GameObject and skipping OnEnable keeps the gore strings from
            // initialising. On an exception the original runs instead.
            if (!Plugin.DisableDismembermentAndFragments.Value || __instance == null)
                return true;
            if (__instance.gameObject != null)
                __instance.gameObject.SetActive(false);
            return false;
        }
        catch { return true; }
    }
}

/// <summary>
/// Keeps the photo mode gore toggle switched off while any gore suppression is enabled.
/// </summary>
[HarmonyPatch(typeof(PhotomodeManager), "ToggleGore")]
internal static class PatchPhotomodeGore
{
    private static void Prefix(ref bool boolValue)
    {
        // Any one of the three suppression options forces the toggle off, whatever value the
        // caller asked for.
        if (Plugin.DisableBloodDecals.Value || Plugin.DisableBloodVfx.Value ||
            Plugin.DisableDismembermentAndFragments.Value)
            boolValue = false;
    }
}

[HarmonyPatch(typeof(VisualPuppetCorpseHelper), "SpawnFragments")]
internal static class PatchCorpseHelperSpawnFragments
{
    private static bool Prefix()
    {
        // Fragments are skipped only when both DisableDismembermentAndFragments and
        // BlockCorpseFragments are on.
        return !Plugin.DisableDismembermentAndFragments.Value || !Plugin.BlockCorpseFragments.Value;
    }
}

[HarmonyPatch(typeof(VisualPuppetCorpseHelper), "GetCorpseData")]
internal static class PatchCorpseData
{
    private static void Prefix(ModelData config, ref WeaponSharedSimulationData.WeaponDeathType deathType)
    {
        try
        {
            // Runs before the lookup, so the game itself resolves corpse data for the substituted
            // non-gore death type. The death type stays unchanged when no safe corpse is found.
            if (!Plugin.IsGoreDeathType(deathType))
                return;
            if (Plugin.TryFindSafeCorpse(config, out var replacement, out _))
                deathType = replacement;
        }
        catch { }
    }
}

[HarmonyPatch(typeof(VisualPuppetCorpseHelper), "GetReactionKillSet")]
internal static class PatchReactionKillSet
{
    private static void Postfix(ModelData config, WeaponSharedSimulationData.WeaponDeathType deathType,
        ref ModelData.CorpsePerDeathType corpsePerDeathType)
    {
        try
        {
            if (!Plugin.IsGoreDeathType(deathType))
                return;
            // Uses the second output of TryFindSafeCorpse (the corpse entry), whereas
            // GetCorpseData uses the first (the death type).
            if (Plugin.TryFindSafeCorpse(config, out _, out var replacement))
                corpsePerDeathType = replacement;
        }
        catch { }
    }
}

[HarmonyPatch(typeof(CorpseSpectacleDesc), "TryGetCorpseDeathType")]
internal static class PatchSpectacleCorpse
{
    private static void Postfix(CorpseSpectacleDesc __instance,
        ref ModelData.CorpsePerDeathType corpseData, ref bool __result)
    {
        try
        {
            if (__instance == null || !Plugin.IsGoreDeathType(__instance.DeathType))
                return;
            // Setting __result to true reports success even when the original lookup failed, as
            // long as a replacement entry was found.
            if (Plugin.TryFindSafeCorpse(__instance.CorpseDeathTypes, out _, out var replacement))
            {
                corpseData = replacement;
                __result = true;
            }
        }
        catch { }
    }
}

[HarmonyPatch(typeof(CorpsesManager), "TrySpawn")]
internal static class PatchCorpseSpawn
{
    private static bool Prefix(ref GameObject corpseGameObject, ref bool __result)
    {
        if (!Plugin.HideCorpses.Value)
            return true;

        // Skips spawning entirely, returning false with a null object to the caller.
        corpseGameObject = null;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(ReactionVisualPuppet))]
internal static class PatchReactionPuppetVisibility
{
    private static bool Dying(ReactionVisualPuppet p)
    {
        // Any exception while reading Type counts as not dying. No configuration value is
        // consulted in this class, so DeathDown puppets are hidden regardless of the options.
        try { return p != null && p.Type == ReactionType.DeathDown; } catch { return false; }
    }

    [HarmonyPatch("UpdateVisibility")]
    [HarmonyPrefix]
    private static void UpdateVisibilityPrefix(ReactionVisualPuppet __instance, ref VisibilityLOD lod)
    {
        if (lod != VisibilityLOD.Hidden && Dying(__instance))
            lod = VisibilityLOD.Hidden;
    }

    [HarmonyPatch("SyncWithSimulation")]
    [HarmonyPostfix]
    private static void SyncPostfix(ReactionVisualPuppet __instance)
    {
        try
        {
            if (!Dying(__instance) || !__instance.IsVisible)
                return;
            // Hides right after a simulation sync instead of waiting for the next visibility pass;
            // the nested UpdateVisibility call enters the prefix with Hidden already set and is
            // left alone.
            __instance.UpdateVisibility(VisibilityLOD.Hidden);
        }
        catch { }
    }
}

/// <summary>
/// Hides dying puppets. Verdicts are cached per native object and only recomputed every
/// few frames on the per-frame visibility path.
/// </summary>
[HarmonyPatch(typeof(SyncPuppet))]
internal static class PatchSyncPuppetVisibility
{
    /// <summary>
    /// Each value packs the frame of the last check shifted left by one, with bit 0 holding the
    /// verdict. Example: frame 1000 and dying gives 2001.
    /// </summary>
    private static readonly Dictionary<IntPtr, int> _verdicts = new();
    private const int RecheckFrames = 12;

    private static bool CachedDying(SyncPuppet p, bool fresh)
    {
        IntPtr ptr = p.Pointer;
        int frame = Time.frameCount;
        // Reuses the cached verdict while fewer than RecheckFrames frames have passed. Example:
        // stored at frame 1000, a check at 1011 (difference 11) reads bit 0, while one at 1012
        // recomputes.
        if (!fresh && _verdicts.TryGetValue(ptr, out int packed) &&
            frame - (packed >> 1) < RecheckFrames)
            return (packed & 1) != 0;

        bool dying = Dying(p);
        // Past 8192 entries the whole cache is dropped, which bounds memory at the cost of
        // recomputing every puppet.
        if (_verdicts.Count > 8192)
            _verdicts.Clear();
        _verdicts[ptr] = (frame << 1) | (dying ? 1 : 0);
        return dying;
    }

    private static bool Dying(SyncPuppet p)
    {
        try
        {
            if (p == null || !p.IsModel)
                return false;
            // Cheap local flags are checked first; the simulation lookup runs only when they are
            // all false and HideExecutionVictims is on.
            if (p.IsDeadAndDown)
                return true;

            SyncSharedState s = p._sharedState;
            if (s != null && (s.DeadAndPlayingDeath || s.DeadAndEmpty))
                return true;

            return Plugin.HideExecutionVictims.Value && SimSaysDying(p);
        }
        catch { return false; }
    }

    /// <summary>
    /// Asks the simulation state for this puppet's sync id whether it is dying, provided the
    /// entry is active and its shared state still carries the same sync id.
    /// </summary>
    private static bool SimSaysDying(SyncPuppet p)
    {
        try
        {
            CombatDirector director = CombatDirector.Instance;
            if (director == null)
                return false;

            var states = director.States;
            if (states == null)
                return false;
            var entries = states._entries;
            if (entries == null)
                return false;

            SyncId id = p.SyncId;
            // The sync id doubles as an index into the state entries, so out-of-range ids are
            // treated as not dying.
            int index = (int)id;
            if (index < 0 || index >= entries.Count)
                return false;
            var active = states._isActiveEntries;
            // Inactive slots count as not dying. When the active list is missing or shorter than
            // the index, the entry is assumed active.
            if (active != null && index < active.Count && !active[index])
                return false;

            SyncPuppetState s = entries[index];
            if (s == null)
                return false;
            SyncSharedState shared = s.SharedState;
            // A shared state carrying a different sync id means the entry does not describe this
            // puppet, so it is ignored.
            if (shared != null && shared.SyncId != id)
                return false;
            return s.IsDying;
        }
        catch { return false; }
    }

    [HarmonyPatch("UpdateVisibility")]
    [HarmonyPrefix]
    private static void UpdateVisibilityPrefix(SyncPuppet __instance, ref VisibilityLOD lod)
    {
        // Requests that are already Hidden need no verdict, which keeps cache work off the common
        // path.
        if (lod == VisibilityLOD.Hidden || __instance == null)
            return;
        try
        {
            if (CachedDying(__instance, false))
                lod = VisibilityLOD.Hidden;
        }
        catch { }
    }

    [HarmonyPatch("SyncWithSimulation")]
    [HarmonyPostfix]
    private static void SyncPostfix(SyncPuppet __instance)
    {
        try
        {
            // Passes fresh as true, so every simulation sync recomputes and restamps the verdict
            // that the per-frame prefix then reuses.
            if (__instance == null || !CachedDying(__instance, true) || !__instance.IsVisible)
                return;
            __instance.UpdateVisibility(VisibilityLOD.Hidden);
        }
        catch { }
    }
}
