/*
 * Decides which blood and gore visuals to hide, and hides them without touching simulation state.
 * Load binds the options, builds the keyword and asset-id filters, and applies Harmony patch
 * classes one at a time, some only when certain option pairs are on. The shared static helpers
 * give a verdict per effect. Decisions are made by asset GUID first, then by the loaded asset's
 * name, then by the names of child objects and materials. Learned verdicts go into GUID and name
 * caches that RebuildFilters resets. A separate group of helpers sorts weapon death types into
 * gore and safe ones and picks a whole-corpse entry (Normal, then None, then Ranged).
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.BattleLib;
using KingArt.BattleLib.Data;
using KingArt.Config;
using KingArt.Data;
using static KingArt.Data.ModelData;
using KingArt.Dow.Vfx.Code.Public;
using KingArt.VFX;
using KingArt.VFX.Pooling;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DoW4.NoBloodNoGore;

/// <summary>
/// BepInEx entry point; all state is static so the patch classes can reach the helpers and caches
/// without an instance.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "com.dow4.nobloodnogore";
    public const string PluginName = "No Blood & No Dismemberment";
    public const string PluginVersion = "1.6.4";

    /// <summary>
    /// Assigned at the start of Load; TryPatch and LogUniqueAsset call it directly, so they must
    /// not run before Load.
    /// </summary>
    internal static new ManualLogSource Log;
    internal static ConfigEntry<bool> ModEnabled;
    internal static ConfigEntry<bool> DisableBloodDecals;
    internal static ConfigEntry<bool> DisableBloodVfx;
    internal static ConfigEntry<bool> DisableDismembermentAndFragments;
    internal static ConfigEntry<bool> BlockCorpseFragments;
    internal static ConfigEntry<bool> PreventOverkillGiblets;
    internal static ConfigEntry<bool> HideCorpses;
    internal static ConfigEntry<bool> HideDyingModels;
    internal static ConfigEntry<bool> HideExecutionVictims;
    internal static ConfigEntry<bool> BlockVehicleFleshImpact;
    internal static ConfigEntry<bool> BlockVehicleFleshDecal;
    internal static ConfigEntry<bool> LogVfxAssetNames;
    /// <summary>
    /// The three Filters entries are plain comma-separated text that ParseCsv turns into the arrays
    /// and sets below.
    /// </summary>
    internal static ConfigEntry<string> BlockedKeywordsCsv;
    internal static ConfigEntry<string> AllowedKeywordsCsv;
    internal static ConfigEntry<string> BlockedAssetGuidsCsv;

    /// <summary>
    /// Parsed from config by RebuildFilters; a name is blocked when it contains any of these,
    /// ignoring case, unless an allowed keyword also matches.
    /// </summary>
    private static string[] _blockedKeywords = Array.Empty<string>();
    private static string[] _allowedKeywords = Array.Empty<string>();
    /// <summary>
    /// GUIDs typed into the BlockedAssetGuids option; IsGuidBlocked checks them for both decals and
    /// VFX.
    /// </summary>
    private static readonly HashSet<string> _manualBlockedGuids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// GUIDs learned at run time as blocked, kept apart for VFX and decals so one asset id is
    /// judged per kind.
    /// </summary>
    private static readonly HashSet<string> _blockedVfxGuids = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _blockedDecalGuids = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys of context, GUID and name already written to the trace log, so each asset is logged
    /// once per session.
    /// </summary>
    private static readonly HashSet<string> _loggedOnce = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Integer values of the death-type enum whose names match a gore keyword, filled once by
    /// EnsureDeathTypeCache.
    /// </summary>
    private static readonly HashSet<int> _goreDeathTypeValues = new();
    /// <summary>
    /// Verdict of ShouldBlockByName per exact name; uses the default case-sensitive comparer, so
    /// names that differ only in case get separate entries.
    /// </summary>
    private static readonly Dictionary<string, bool> _nameCache = new();

    /// <summary>
    /// Root names (text before "(Clone)") of effects that carry blood keywords but also have
    /// non-blood visuals; these are never hidden whole, only their blood children are silenced.
    /// MarkMixedIfClean adds to it at run time and RebuildFilters does not clear it.
    /// </summary>
    private static readonly HashSet<string> _mixedRoots = new(StringComparer.OrdinalIgnoreCase)
    {
        "Explosion_Small_Blood",
        "Explosion_Medium_Blood",
        "Explosion_Medium_Blood_Wurrboy",
        "Explosion_Medium_Blood_Bombsquig",
        "Impact_Blood_Explosive_Small",
        "Impact_Blood_Explosive_Medium",
        "Impact_Blood_Explosive_Large",
        "Impact_Blood_Plasma_Small",
        "Impact_Blood_Plasma_Medium",
        "Impact_Blood_Plasma_Large",
        "Impact_Blood_Burst_Small",
        "Impact_Blood_Burst_Medium",
        "Impact_Blood_Burst_Large",
        "Impact_Blood_Ork_Small",
        "Impact_Blood_Ork_Medium",
        "Impact_Blood_Ork_Large",
        "Impact_Blood_Radium_Base",
        "Impact_Blood_Galvanic_Base",
        "Impact_Blood_Phosphor",
        "Impact_Blood_AdeptusMechanicus_Base",
        "Impact_Walker_Step_Blood_Small",
    };

    /// <summary>
    /// Roots found to have no clean visuals at all, so later calls can block them whole without
    /// walking their renderers again.
    /// </summary>
    private static readonly HashSet<string> _pureRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Verdicts of BlockImpactAssignment per GUID, stored only once the referenced asset was loaded
    /// when the verdict was made.
    /// </summary>
    private static readonly Dictionary<string, bool> _assignVerdict = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// GUIDs already judged harmless; ShouldBlockAssetReference returns early for them unless trace
    /// logging is on. Each set is cleared once it passes 20000 entries.
    /// </summary>
    private static readonly HashSet<string> _allowedVfxGuids = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> _allowedDecalGuids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Spawned effects, keyed by GUID or by name, that had nothing to silence, so
    /// InspectSpawnedComponent can skip them next time.
    /// </summary>
    private static readonly HashSet<string> _cleanEffects = new();
    /// <summary>
    /// Parts silenced on a specific GameObject instance, keyed by instance id, so a later spawn of
    /// the same instance can turn them off again without searching.
    /// </summary>
    private static readonly Dictionary<int, List<UnityEngine.Object>> _silencedParts = new();

    /// <summary>
    /// Substrings that mark a death-type enum name as gore; matching ignores case, so "Overkill" or
    /// "PowerSword" both count.
    /// </summary>
    private static readonly string[] _goreDeathTypeKeywords =
    {
        "overkill", "gib", "dismember", "explod", "explos", "splatter", "disintegrat",
        "vapor", "obliterat", "melt", "gore", "shred", "crush", "slash", "cut",
        "sever", "slice", "chop", "cleave", "decap", "split", "bisect", "halv",
        "rip", "tear", "maim", "mutilat", "blast", "chunk", "saw", "chain",
        "wreck", "rend", "shatter", "pulver", "brutal", "heavy", "crit", "exec",
        "plasma", "melta", "grenade", "rocket", "missile", "ordnance", "artillery",
        "cannon", "melee", "sword", "axe", "power", "bolt",
    };

    /// <summary>
    /// One-shot flags: the asset harvest and the death-type scan each run at most once per session.
    /// </summary>
    private static bool _assignmentsHarvested;
    private static bool _deathTypeInitialized;
    /// <summary>
    /// Best non-gore death type chosen by GetSafeDeathTypePriority; it falls back to the value 0
    /// when none qualifies or the scan throws.
    /// </summary>
    private static WeaponSharedSimulationData.WeaponDeathType _safeNormalDeathType;

    /// <summary>
    /// Fixed preference used by TryFindSafeCorpse when picking a whole-corpse entry. The first
    /// entry with corpse data wins.
    /// </summary>
    private static readonly WeaponSharedSimulationData.WeaponDeathType[] _safeCorpseOrder =
    {
        WeaponSharedSimulationData.WeaponDeathType.Normal,
        WeaponSharedSimulationData.WeaponDeathType.None,
        WeaponSharedSimulationData.WeaponDeathType.Ranged,
    };

    /// <summary>
    /// Binds every option, then builds the filters. When enabled, it applies patches through
    /// TryPatch, so one failing target is logged and the rest still apply.
    /// </summary>
    public override void Load()
    {
        // Must come first because TryPatch and RebuildFilters' callers log through this field.
        Log = base.Log;
        ModEnabled = Config.Bind("General", "Enabled", true,
            "Включить мод No Blood & No Dismemberment.");

        DisableBloodDecals = Config.Bind("Blood", "DisableBloodDecals", true,
            "Отключает кровавые пятна/брызги на земле, трупах и моделях (DecalCategory.Blood, SpawnDecalEffect и DecalMaterialPropertyOverride).");
        DisableBloodVfx = Config.Bind("Blood", "DisableBloodVfx", true,
            "Отключает частицы и всплески крови при попаданиях, смертях, в ближнем бою и добиваниях.");

        DisableDismembermentAndFragments = Config.Bind("Dismemberment", "DisableDismembermentAndFragments", true,
            "Отключает расчленение: кровавые нити (GoreStringsMesh), фоторежим-gore и разлёт фрагментов.");
        BlockCorpseFragments = Config.Bind("Dismemberment", "BlockCorpseFragments", true,
            "Отключает разлёт оторванных фрагментов тел в VisualPuppetCorpseHelper.SpawnFragments (целые трупы сохраняются).");
        PreventOverkillGiblets = Config.Bind("Dismemberment", "PreventOverkillGiblets", true,
            "Показывает целый труп вместо разорванного или распылённого (только визуально, симуляция не меняется, поэтому мод безопасен в мультиплеере).");
        HideCorpses = Config.Bind("Dismemberment", "HideCorpses", true,
            "Убирает тела погибших: модель исчезает после анимации смерти (только визуально, как настройка количества трупов в графике; безопасно в мультиплеере).");
        HideDyingModels = Config.Bind("Dismemberment", "HideDyingModels", true,
            "Модель исчезает в момент смерти, без анимации гибели (в том числе после добиваний в ближнем бою). Только визуально, через обычное скрытие моделей вне экрана; безопасно в мультиплеере.");
        HideExecutionVictims = Config.Bind("Dismemberment", "HideExecutionVictims", true,
            "Жертва добивания в ближнем бою исчезает в момент начала добивания, атакующий доигрывает анимацию по пустому месту. Только чтение состояния симуляции, ничего не меняется; безопасно в мультиплеере.");

        BlockVehicleFleshImpact = Config.Bind("Advanced", "BlockVehicleFleshImpact", true,
            "Убирает hit-эффекты для материала Vehicle_Flesh.");
        BlockVehicleFleshDecal = Config.Bind("Advanced", "BlockVehicleFleshDecal", true,
            "Убирает декали для материала Vehicle_Flesh.");

        LogVfxAssetNames = Config.Bind("Debug", "LogVfxAssetNames", false,
            "Логирует имена VFX и их AssetGUID в BepInEx\\LogOutput.log (включите на 1 бой, если проскочил редкий эффект).");

        BlockedKeywordsCsv = Config.Bind("Filters", "BlockedKeywords",
            "blood,bloody,gore,gib,giblet,splatter,bloodsplat,bleed,bleeding,arterial,viscera,hemorrhage,dismember,sever,chunk_flesh,flesh_chunk,redmist,red_mist,flesh,meat,guts,gut_,entrail,intestin,organ_,limb_,_limb,stump,decap,impale,corpse,bodypart,body_part,ichor,spurt,squirt,wound,mince,pulp,carcass,cadaver",
            "Ключевые слова (через запятую, без учёта регистра) для блокировки кровавых эффектов и декалей.");
        AllowedKeywordsCsv = Config.Bind("Filters", "AllowedKeywords",
            "bloodravens,blood_raven,bloodraven,raven,heraldry,banner,badge,decal_faction,category,veg_,atlas_highland,atlas_wasteland",
            "Исключения (через запятую), которые НИКОГДА не блокируются (например, геральдика Blood Ravens).");
        BlockedAssetGuidsCsv = Config.Bind("Filters", "BlockedAssetGuids", string.Empty,
            "Дополнительные AssetGUID из лога (через запятую) для точечной блокировки редких кровавых эффектов.");

        // Runs before the Enabled check, so the filter arrays are valid even when no patch is
        // applied.
        RebuildFilters();

        // With the mod off nothing is patched, and none of the helpers below get called from game
        // code.
        if (!ModEnabled.Value)
        {
            Log.LogInfo($"{PluginName} отключён в конфигурации.");
            return;
        }

        // The Harmony id equals the plugin GUID, so these patches can be told apart from those of
        // other plugins.
        Harmony harmony = new(PluginGuid);
        TryPatch(harmony, typeof(PatchDecalCollectionLimit), "DecalEffectCollection.SetLimit");
        TryPatch(harmony, typeof(PatchDecalCollectionPool), "DecalEffectCollectionPool.RetrieveInstance");
        TryPatch(harmony, typeof(PatchDecalRandomized), "DecalEffectRandomized.Spawn");
        TryPatch(harmony, typeof(PatchDecalProxyRefresh), "DecalEffectProxy.Refresh");
        TryPatch(harmony, typeof(PatchDecalPropertyOverride), "DecalMaterialPropertyOverride.OnEnable");
        TryPatch(harmony, typeof(PatchReactionSystemDecals), "ReactionSystem.SetCorpseDecalsVisible");
        TryPatch(harmony, typeof(PatchReactionAccumulateDecal), "ReactionSystem.AccumulateDecalEffect");
        TryPatch(harmony, typeof(PatchEffectManagerInit), "EffectManagerBase.Init");
        TryPatch(harmony, typeof(PatchEffectManagerBlacklist), "EffectManagerBase.Blacklist");
        TryPatch(harmony, typeof(PatchEffectManagerSpawn), "EffectManagerBase.SpawnCore");
        TryPatch(harmony, typeof(PatchEffectManagerDecalSpawn), "EffectManagerBase.SpawnDecalEffect");
        TryPatch(harmony, typeof(PatchDecalVfxAssignment), "DecalVFXAssignment");
        TryPatch(harmony, typeof(PatchImpactVfxAssignment), "ImpactVFXAssignment");
        TryPatch(harmony, typeof(PatchGoreStringsMesh), "GoreStringsMesh.OnEnable");
        TryPatch(harmony, typeof(PatchPhotomodeGore), "PhotomodeManager.ToggleGore");
        // Fragment blocking needs both the master dismemberment switch and its own switch; either
        // one off leaves fragment spawning unpatched.
        if (DisableDismembermentAndFragments.Value && BlockCorpseFragments.Value)
        {
            TryPatch(harmony, typeof(PatchCorpseHelperSpawnFragments), "VisualPuppetCorpseHelper.SpawnFragments");
        }
        // The three corpse-substitution patches are applied together, and only when both
        // dismemberment options are on.
        if (DisableDismembermentAndFragments.Value && PreventOverkillGiblets.Value)
        {
            TryPatch(harmony, typeof(PatchCorpseData), "VisualPuppetCorpseHelper.GetCorpseData");
            TryPatch(harmony, typeof(PatchReactionKillSet), "VisualPuppetCorpseHelper.GetReactionKillSet");
            TryPatch(harmony, typeof(PatchSpectacleCorpse), "CorpseSpectacleDesc.TryGetCorpseDeathType");
        }
        // Other options (blood VFX, decals, vehicle flesh, logging) are not checked here. They are
        // read at call time by the helpers, so only these conditional patches need a restart to
        // change.
        if (HideCorpses.Value)
        {
            TryPatch(harmony, typeof(PatchCorpseSpawn), "CorpsesManager.TrySpawn");
        }
        if (HideDyingModels.Value)
        {
            TryPatch(harmony, typeof(PatchReactionPuppetVisibility), "ReactionVisualPuppet.UpdateVisibility/SyncWithSimulation");
            TryPatch(harmony, typeof(PatchSyncPuppetVisibility), "SyncPuppet.UpdateVisibility/SyncWithSimulation");
        }

        Log.LogInfo($"{PluginName} v{PluginVersion} успешно загружен.");
    }

    /// <summary>
    /// Applies one patch class; on failure it logs the exception message with the label and returns
    /// normally, so Load keeps going.
    /// </summary>
    private static void TryPatch(Harmony harmony, Type patchType, string label)
    {
        try
        {
            harmony.CreateClassProcessor(patchType).Patch();
            Log.LogInfo($"[OK] Патч применён: {label}");
        }
        catch (Exception ex)
        {
            Log.LogWarning($"[SKIP] Не удалось применить {label}: {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuilds keyword arrays and clears every GUID and verdict cache so earlier results cannot
    /// outlive a filter change. _mixedRoots, _cleanEffects and _silencedParts are left as they are.
    /// </summary>
    private static void RebuildFilters()
    {
        // A stored blocked list equal to this exact text (the current default plus "gory") is
        // rewritten to the current default; any other custom list is kept untouched.
        if (BlockedKeywordsCsv.Value == "blood,bloody,gore,gory,gib,giblet,splatter,bloodsplat,bleed,bleeding,arterial,viscera,hemorrhage,dismember,sever,chunk_flesh,flesh_chunk,redmist,red_mist,flesh,meat,guts,gut_,entrail,intestin,organ_,limb_,_limb,stump,decap,impale,corpse,bodypart,body_part,ichor,spurt,squirt,wound,mince,pulp,carcass,cadaver")
        {
            BlockedKeywordsCsv.Value = "blood,bloody,gore,gib,giblet,splatter,bloodsplat,bleed,bleeding,arterial,viscera,hemorrhage,dismember,sever,chunk_flesh,flesh_chunk,redmist,red_mist,flesh,meat,guts,gut_,entrail,intestin,organ_,limb_,_limb,stump,decap,impale,corpse,bodypart,body_part,ichor,spurt,squirt,wound,mince,pulp,carcass,cadaver";
        }
        // Same idea for the allowed list: this exact shorter list is replaced by the default with
        // four more exceptions appended.
        if (AllowedKeywordsCsv.Value == "bloodravens,blood_raven,bloodraven,raven,heraldry,banner,badge,decal_faction")
        {
            AllowedKeywordsCsv.Value = "bloodravens,blood_raven,bloodraven,raven,heraldry,banner,badge,decal_faction,category,veg_,atlas_highland,atlas_wasteland";
        }

        _blockedKeywords = ParseCsv(BlockedKeywordsCsv.Value);
        _nameCache.Clear();
        _allowedKeywords = ParseCsv(AllowedKeywordsCsv.Value);
        _manualBlockedGuids.Clear();
        _blockedVfxGuids.Clear();
        _blockedDecalGuids.Clear();
        // The harvested verdicts depend on the keywords, so they must be dropped whenever the
        // keywords are re-parsed.
        _assignVerdict.Clear();
        _pureRoots.Clear();
        _allowedVfxGuids.Clear();
        _allowedDecalGuids.Clear();
        foreach (string guid in ParseCsv(BlockedAssetGuidsCsv.Value))
        {
            _manualBlockedGuids.Add(guid);
        }
    }

    /// <summary>
    /// Splits on commas, trims each piece and drops empty ones. Null or blank input gives an empty
    /// array, which means no keyword ever matches.
    /// </summary>
    private static string[] ParseCsv(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        // TrimEntries together with RemoveEmptyEntries discards blank parts; for example
        // " blood, ,gore " becomes ["blood","gore"].
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// True when the name contains any allowed keyword, ignoring case; null or empty names are
    /// never exceptions.
    /// </summary>
    internal static bool IsAllowedException(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (string keyword in _allowedKeywords)
        {
            if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Core name test: allowed keywords win over blocked ones, so "BloodRavens_Banner" stays
    /// visible though it contains "blood". Empty names are never blocked or cached.
    /// </summary>
    internal static bool ShouldBlockByName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // The cache is not cleared by a new spawn, so a name is judged once until the cache is
        // reset.
        if (_nameCache.TryGetValue(name, out bool cached))
        {
            return cached;
        }

        bool result = false;
        if (!IsAllowedException(name))
        {
            foreach (string keyword in _blockedKeywords)
            {
                if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    result = true;
                    break;
                }
            }
        }

        // The cache is dropped whole when it grows past 20000 entries instead of evicting single
        // names; the current result is then stored into the fresh cache.
        if (_nameCache.Count > 20000)
        {
            _nameCache.Clear();
        }

        _nameCache[name] = result;
        return result;
    }

    /// <summary>
    /// Strips everything from "(Clone)" on and trims, so "Impact_Blood_Ork_Small(Clone)" and
    /// "Impact_Blood_Ork_Small" map to the same root.
    /// </summary>
    private static string RootName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        // An ordinal, case-sensitive search: only the exact "(Clone)" suffix is removed.
        int cloneIndex = name.IndexOf("(Clone)", StringComparison.Ordinal);
        string root = cloneIndex >= 0 ? name.Substring(0, cloneIndex) : name;
        return root.Trim();
    }

    /// <summary>
    /// Verdict for an impact asset reference, cached by GUID. A null reference is never blocked.
    /// </summary>
    internal static bool BlockImpactAssignment(AssetReferenceGameObject reference)
    {
        if (reference is null)
        {
            return false;
        }

        string guid = string.Empty;
        try
        {
            guid = reference.AssetGUID ?? string.Empty;
        }
        catch
        {
        }

        // Cache hits return before the asset is touched; for example a GUID judged blocked earlier
        // stays blocked even if the asset has since been unloaded.
        if (guid.Length > 0 && _assignVerdict.TryGetValue(guid, out bool cached))
        {
            return cached;
        }

        // Whether the asset is loaded decides if the verdict may be cached. Without it the name is
        // empty, so the name test cannot block and only GUID rules apply.
        bool hasAsset = false;
        try
        {
            hasAsset = reference.Asset != null;
        }
        catch
        {
        }

        bool verdict = ShouldBlockAssetReference(reference, "ImpactAssign");
        // Verdicts made without a loaded asset are not stored, so the same reference is judged
        // again once its name can be read.
        if (hasAsset && guid.Length > 0)
        {
            _assignVerdict[guid] = verdict;
        }

        return verdict;
    }

    /// <summary>
    /// Exact root-name lookup, case-insensitive; "Impact_Blood_Burst_Small(Clone)" counts as mixed.
    /// </summary>
    internal static bool IsMixedRoot(string name)
    {
        return _mixedRoots.Contains(RootName(name));
    }

    /// <summary>
    /// A name-blocked effect is hidden whole only if it is not a known mixed effect.
    /// </summary>
    internal static bool ShouldBlockWhole(string name)
    {
        return ShouldBlockByName(name) && !IsMixedRoot(name);
    }

    /// <summary>
    /// True when at least one renderer below the root has no blocked name on its path up to the
    /// root and no blocked shared material. Such an effect still shows something once its blood
    /// parts are off.
    /// </summary>
    internal static bool HasCleanVisuals(GameObject go)
    {
        if (go == null)
        {
            return false;
        }

        try
        {
            Transform root = go.transform;
            Il2CppArrayBase<Renderer> renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; renderers is not null && i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                // The root's own renderer is skipped because the root name usually carries the
                // blood keyword that caused this check.
                if (r == null || r.transform == root)
                {
                    continue;
                }

                bool blocked = false;
                // Walks parents up to but not including the root, so a renderer under a child
                // named like "BloodSpray" counts as blood even if its own name is neutral.
                for (Transform t = r.transform; t != null && t != root; t = t.parent)
                {
                    if (ShouldBlockByName(t.name))
                    {
                        blocked = true;
                        break;
                    }
                }

                if (blocked)
                {
                    continue;
                }

                // Shared materials are read instead of materials, so this check does not create
                // per-renderer material copies.
                Il2CppReferenceArray<Material> materials = r.sharedMaterials;
                for (int m = 0; materials is not null && m < materials.Length; m++)
                {
                    if (materials[m] != null && ShouldBlockByName(materials[m].name))
                    {
                        blocked = true;
                        break;
                    }
                }

                // One clean renderer is enough; for example a smoke mesh beside a blood spray
                // makes the effect mixed.
                if (!blocked)
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        // Also reached when an exception is swallowed, so a failed inspection treats the effect as
        // having no clean visuals.
        return false;
    }

    /// <summary>
    /// Sorts an effect root into mixed or pure the first time it is seen and remembers the answer.
    /// Returns true for mixed, false for pure or an empty name.
    /// </summary>
    internal static bool MarkMixedIfClean(GameObject go, string name)
    {
        string root = RootName(name);
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        if (_mixedRoots.Contains(root))
        {
            return true;
        }

        // A root already known as pure is not inspected again, even if a later instance differs in
        // its children.
        if (_pureRoots.Contains(root))
        {
            return false;
        }

        // Decides from this one GameObject; every later effect with the same root gets the same
        // answer.
        if (!HasCleanVisuals(go))
        {
            _pureRoots.Add(root);
            return false;
        }

        // Added to the shared mixed set, so IsMixedRoot and ShouldBlockWhole also treat this root
        // as mixed from now on.
        _mixedRoots.Add(root);
        Log?.LogInfo($"[VFX] mixed effect, hiding only its blood parts: {root}");
        return true;
    }

    /// <summary>
    /// Records a GUID as blocked for one kind only; empty GUIDs are ignored, so unnamed references
    /// never fill the sets.
    /// </summary>
    internal static void RegisterBlockedGuid(string guid, bool isDecal)
    {
        if (string.IsNullOrEmpty(guid))
        {
            return;
        }

        if (isDecal)
        {
            _blockedDecalGuids.Add(guid);
        }
        else
        {
            _blockedVfxGuids.Add(guid);
        }
    }

    /// <summary>
    /// A GUID is blocked if the user listed it (for either kind) or if it was learned as blocked
    /// for the asked kind.
    /// </summary>
    internal static bool IsGuidBlocked(string guid, bool isDecal)
    {
        if (string.IsNullOrEmpty(guid))
        {
            return false;
        }

        return _manualBlockedGuids.Contains(guid)
               || (isDecal ? _blockedDecalGuids.Contains(guid) : _blockedVfxGuids.Contains(guid));
    }

    /// <summary>
    /// Verdict from a GUID and a name with no asset to inspect. The relevant option off means never
    /// block; a name block registers the GUID so later calls succeed on the GUID alone.
    /// </summary>
    internal static bool ShouldBlockAssetOrName(string? assetGuid, string? effectName, bool isDecal = false)
    {
        // Decals follow DisableBloodDecals and everything else follows DisableBloodVfx; the option
        // is read on every call.
        if (isDecal ? !DisableBloodDecals.Value : !DisableBloodVfx.Value)
        {
            return false;
        }

        if (IsGuidBlocked(assetGuid, isDecal))
        {
            return true;
        }

        // Uses ShouldBlockWhole, so a mixed root such as "Impact_Blood_Plasma_Small" is never
        // blocked here by name.
        if (ShouldBlockWhole(effectName))
        {
            RegisterBlockedGuid(assetGuid, isDecal);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A decal collection counts as blood by category, by its own name, or when any of its entries
    /// has a blocked name. An allowed-keyword name beats all three.
    /// </summary>
    internal static bool IsBloodCollection(DecalEffectCollection? collection)
    {
        if (collection == null)
        {
            return false;
        }

        try
        {
            string name = collection.name ?? string.Empty;
            // Checked first so a heraldry collection stays visible even if its category is Blood.
            if (IsAllowedException(name))
            {
                return false;
            }

            if (collection.Category == DecalCategory.Blood || ShouldBlockByName(name))
            {
                return true;
            }

            // Entries are cast to UnityEngine.Object only to read their names; entries that do not
            // cast are skipped.
            int count = collection.Count;
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Object? decalObj = collection[i]?.TryCast<UnityEngine.Object>();
                if (decalObj != null && ShouldBlockByName(decalObj.name))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Main verdict for an asset reference. It works through cheap GUID caches first, then the
    /// loaded asset's name, then, for VFX, whether the prefab has clean visuals. Blocked results
    /// register the GUID; harmless ones with a known name go into the allowed cache.
    /// </summary>
    internal static bool ShouldBlockAssetReference(AssetReference assetRef, string context, bool isDecal = false)
    {
        if (assetRef is null)
        {
            return false;
        }

        string guid = string.Empty;
        string name = string.Empty;
        try
        {
            guid = assetRef.AssetGUID ?? string.Empty;
        }
        catch
        {
        }

        // Picks the allowed cache by kind, so a GUID allowed as VFX is not taken as allowed when
        // used as a decal.
        HashSet<string> allowedCache = isDecal ? _allowedDecalGuids : _allowedVfxGuids;
        // With trace logging on the early exit is skipped, so every asset is still reported by
        // LogUniqueAsset below.
        if (guid.Length > 0 && !LogVfxAssetNames.Value && allowedCache.Contains(guid))
        {
            return false;
        }

        try
        {
            name = assetRef.Asset != null ? assetRef.Asset.name : string.Empty;
        }
        catch
        {
        }

        // Logging happens before the option checks, so assets are traced even when their kind of
        // filtering is turned off.
        LogUniqueAsset(context, guid, name);

        // Filtering of this kind is off, so the answer is false; nothing is cached, which lets a
        // later change of option take effect.
        if (isDecal ? !DisableBloodDecals.Value : !DisableBloodVfx.Value)
        {
            return false;
        }

        if (IsGuidBlocked(guid, isDecal))
        {
            return true;
        }

        // For decals the loaded asset is tried as a collection first, so blood by category or by
        // entry name is caught even when the asset name is neutral.
        if (isDecal)
        {
            try
            {
                if (IsBloodCollection(assetRef.Asset?.TryCast<DecalEffectCollection>()))
                {
                    RegisterBlockedGuid(guid, true);
                    return true;
                }
            }
            catch
            {
            }
        }

        if (ShouldBlockByName(name))
        {
            // Mixed handling applies only to VFX prefabs; a decal with a blocked name is always
            // blocked whole.
            if (!isDecal)
            {
                // Known mixed roots are allowed here, and the instance is filtered part by part
                // when spawned.
                if (IsMixedRoot(name))
                {
                    return Allow(allowedCache, guid);
                }

                GameObject template = null;
                try
                {
                    template = assetRef.Asset?.TryCast<GameObject>();
                }
                catch
                {
                }

                // An unknown root is inspected once through its template prefab. If clean visuals
                // exist it becomes mixed and is allowed; otherwise it becomes pure and falls
                // through to be blocked.
                if (template != null && MarkMixedIfClean(template, name))
                {
                    return Allow(allowedCache, guid);
                }
            }

            // Registering means later lookups by GUID block at once without reading the asset.
            RegisterBlockedGuid(guid, isDecal);
            return true;
        }

        // Only named assets are allowed-cached; an unloaded asset gives an empty name, and caching
        // it would skip the name test later.
        if (name.Length > 0)
        {
            Allow(allowedCache, guid);
        }

        return false;
    }

    /// <summary>
    /// Adds the GUID to the given allowed cache and always returns false, so callers can write
    /// "return Allow(...)" as a no-block result.
    /// </summary>
    private static bool Allow(HashSet<string> allowed, string guid)
    {
        if (guid.Length > 0)
        {
            // Same full-clear policy as the name cache, at 20000 entries.
            if (allowed.Count > 20000)
            {
                allowed.Clear();
            }

            allowed.Add(guid);
        }

        return false;
    }

    /// <summary>
    /// Hides a whole object tree visually. It stops and clears particles, disables renderers and
    /// decal projectors, then deactivates the object. Each step has its own try block, so a failure
    /// in one does not skip the rest.
    /// </summary>
    internal static void SilenceGameObject(GameObject? go)
    {
        if (go == null)
        {
            return;
        }

        // Stop with withChildren true and StopEmittingAndClear removes particles already in flight
        // as well as future emission.
        try
        {
            Il2CppArrayBase<ParticleSystem> systems = go.GetComponentsInChildren<ParticleSystem>(true);
            if (systems is not null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    if (systems[i] != null)
                    {
                        systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            Il2CppArrayBase<Renderer> renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers is not null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].enabled = false;
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            Il2CppArrayBase<DecalProjector> projectors = go.GetComponentsInChildren<DecalProjector>(true);
            if (projectors is not null)
            {
                for (int i = 0; i < projectors.Length; i++)
                {
                    if (projectors[i] != null)
                    {
                        projectors[i].enabled = false;
                    }
                }
            }
        }
        catch
        {
        }

        // Deactivation comes last so the components above are still reachable through
        // GetComponentsInChildren when they are turned off.
        try
        {
            go.SetActive(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Inspects an effect just after it spawns. It returns true only when the whole effect was
    /// hidden; partial silencing returns false, so the caller lets the rest of the effect play.
    /// Results are cached by GUID or name (clean) and by instance id (parts).
    /// </summary>
    internal static bool InspectSpawnedComponent(Component comp, AssetReference? assetRef, string context,
        bool isDecal = false)
    {
        if (comp == null)
        {
            return false;
        }

        GameObject go = null;
        string name = string.Empty;
        string guid = string.Empty;
        try
        {
            guid = assetRef?.AssetGUID ?? string.Empty;
        }
        catch
        {
        }

        // Early exit on a GUID known clean, skipped while logging so the spawn is still traced.
        if (guid.Length > 0 && !LogVfxAssetNames.Value && _cleanEffects.Contains(guid))
        {
            return false;
        }

        try
        {
            go = comp.gameObject;
            name = go != null ? go.name : comp.name;
        }
        catch
        {
        }

        LogUniqueAsset(context, guid, name);

        // A spawn's own parts follow its kind's option: the decal option for a decal spawn, which
        // needs only that one. A VFX spawn goes on if either option is on, since VFX prefabs can
        // carry decal children; with only the decal option on, just those are checked.
        bool maskVfx = isDecal || DisableBloodVfx.Value;
        bool maskDecals = DisableBloodDecals.Value;
        if (isDecal && !maskDecals)
        {
            return false;
        }

        if (!isDecal && !maskVfx && !maskDecals)
        {
            return false;
        }

        if (go == null)
        {
            return false;
        }

        // Effects without a GUID fall back to their GameObject name, so for example
        // "Muzzle_Smoke(Clone)" is cached under that full name.
        string cacheKey = !string.IsNullOrEmpty(guid) ? guid : name;
        if (!string.IsNullOrEmpty(cacheKey) && _cleanEffects.Contains(cacheKey))
        {
            return false;
        }

        // Instance id 0 means the id could not be read; such instances are neither looked up nor
        // recorded in _silencedParts.
        int goId = 0;
        try
        {
            goId = go.GetInstanceID();
        }
        catch
        {
        }

        // The same instance seen again only has its recorded parts turned off again; no new search
        // runs and the call reports no whole block.
        if (goId != 0 && _silencedParts.TryGetValue(goId, out List<UnityEngine.Object> known))
        {
            ReapplyParts(known);
            return false;
        }

        // Whole block requires the spawn's own option, a blocked name and a root that
        // MarkMixedIfClean judges pure; an exception here leaves the effect unblocked and falls
        // through to part filtering.
        bool wholeEffectBlocked = false;
        try
        {
            wholeEffectBlocked = maskVfx && ShouldBlockByName(name) && !MarkMixedIfClean(go, name);
        }
        catch
        {
        }

        // The GUID is registered so the next spawn of this asset can be stopped before it is
        // created by the GUID checks.
        if (wholeEffectBlocked)
        {
            RegisterBlockedGuid(guid, isDecal);
            LogUniqueAsset(context + "-BLOCKED", guid, name);
            SilenceGameObject(go);
            return true;
        }

        // Collects every silenced component or GameObject so ReapplyParts can repeat the same work
        // on reuse.
        List<UnityEngine.Object> found = new();
        string firstName;
        int hits = SilenceBloodParts(go, maskVfx, maskDecals, out firstName, found);
        // Partial hits are recorded per instance; the table is cleared whole once it passes 4096
        // instances. Neither table is written when only the decal parts were checked, so the
        // effect option turned on later still applies to this effect.
        if (hits > 0)
        {
            LogUniqueAsset(context + "-PARTS", guid, $"{name}/{firstName} x{hits}");
            if (goId != 0 && maskVfx)
            {
                if (_silencedParts.Count > 4096)
                {
                    _silencedParts.Clear();
                }

                _silencedParts[goId] = found;
            }
        }
        else if (maskVfx && !string.IsNullOrEmpty(cacheKey))
        {
            _cleanEffects.Add(cacheKey);
        }

        return false;
    }

    /// <summary>
    /// Turns recorded parts off again, choosing the action by type: GameObjects are deactivated,
    /// renderers go through SilenceRenderer, and any other Behaviour is disabled. Destroyed or
    /// failing entries are skipped.
    /// </summary>
    private static void ReapplyParts(List<UnityEngine.Object> parts)
    {
        for (int i = 0; i < parts.Count; i++)
        {
            try
            {
                UnityEngine.Object obj = parts[i];
                if (obj == null)
                {
                    continue;
                }

                // Checked before Renderer because SilenceBloodParts stores whole child GameObjects
                // for blocked transforms.
                GameObject go = obj.TryCast<GameObject>();
                if (go != null)
                {
                    if (go.activeSelf)
                    {
                        go.SetActive(false);
                    }

                    continue;
                }

                // Renderer is a Component but not a Behaviour, so it needs its own cast; the
                // Behaviour case below would miss it.
                Renderer renderer = obj.TryCast<Renderer>();
                if (renderer != null)
                {
                    if (renderer.enabled)
                    {
                        SilenceRenderer(renderer);
                    }

                    continue;
                }

                // Covers the recorded decal components; only those still enabled are touched.
                Behaviour behaviour = obj.TryCast<Behaviour>();
                if (behaviour != null && behaviour.enabled)
                {
                    behaviour.enabled = false;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Disables the renderer and clears a particle system on the same GameObject only (withChildren
    /// false), so sibling or child systems keep running.
    /// </summary>
    private static void SilenceRenderer(Renderer r)
    {
        try
        {
            r.enabled = false;
        }
        catch
        {
        }

        try
        {
            ParticleSystem ps = r.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Silences blood pieces inside one effect while leaving the rest. It checks decal components
    /// when decals are masked, and child transforms and renderers when allowVfx is on. Each
    /// hit is added to found and counted; firstName keeps the first hit for logging.
    /// </summary>
    internal static int SilenceBloodParts(GameObject go, bool allowVfx, bool allowDecals, out string firstName,
        List<UnityEngine.Object> found)
    {
        firstName = string.Empty;
        int acted = 0;

        if (go == null)
        {
            return 0;
        }

        Transform root = go.transform;

        // Three decal component types are checked: randomized decals and proxies through their
        // collection or name, projectors through their own name or material name.
        if (allowDecals)
        {
            try
            {
                Il2CppArrayBase<DecalEffectRandomized> randomized = go.GetComponentsInChildren<DecalEffectRandomized>(true);
                for (int i = 0; randomized is not null && i < randomized.Length; i++)
                {
                    DecalEffectRandomized d = randomized[i];
                    if (d == null)
                    {
                        continue;
                    }

                    if (IsBloodCollection(d.Collection) || ShouldBlockByName(d.name))
                    {
                        d.enabled = false;
                        found.Add(d);
                        // Post-increment makes the test true only for the first hit, so firstName
                        // is set once.
                        if (acted++ == 0)
                        {
                            firstName = d.Collection != null ? d.Collection.name : d.name;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                Il2CppArrayBase<DecalEffectProxy> proxies = go.GetComponentsInChildren<DecalEffectProxy>(true);
                for (int i = 0; proxies is not null && i < proxies.Length; i++)
                {
                    DecalEffectProxy p = proxies[i];
                    if (p == null)
                    {
                        continue;
                    }

                    if (IsBloodCollection(p._collection) || ShouldBlockByName(p.name))
                    {
                        p.enabled = false;
                        found.Add(p);
                        if (acted++ == 0)
                        {
                            firstName = p._collection != null ? p._collection.name : p.name;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                Il2CppArrayBase<DecalProjector> projectors = go.GetComponentsInChildren<DecalProjector>(true);
                for (int i = 0; projectors is not null && i < projectors.Length; i++)
                {
                    DecalProjector d = projectors[i];
                    if (d == null)
                    {
                        continue;
                    }

                    // A projector with no material gives an empty name, which ShouldBlockByName
                    // never blocks.
                    string decalMatName = d.material != null ? d.material.name : string.Empty;
                    if (ShouldBlockByName(d.name) || ShouldBlockByName(decalMatName))
                    {
                        d.enabled = false;
                        found.Add(d);
                        if (acted++ == 0)
                        {
                            firstName = !string.IsNullOrEmpty(decalMatName) ? decalMatName : d.name;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        // The root is excluded below, so a mixed effect whose root name holds "Blood" is not
        // hidden as a whole here.
        if (allowVfx)
        {
            try
            {
                Il2CppArrayBase<Transform> transforms = go.GetComponentsInChildren<Transform>(true);
                for (int i = 0; transforms is not null && i < transforms.Length; i++)
                {
                    Transform t = transforms[i];
                    // GetComponentsInChildren includes inactive children, so a hidden blood branch
                    // is still silenced in case it is turned on later.
                    if (t != null && t != root && ShouldBlockByName(t.name))
                    {
                        SilenceGameObject(t.gameObject);
                        found.Add(t.gameObject);
                        if (acted++ == 0)
                        {
                            firstName = t.name;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                Il2CppArrayBase<Renderer> renderers = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; renderers is not null && i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    // Renderers already disabled are skipped. This includes those just turned off
                    // by the transform pass above, so the same part is not counted twice.
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }

                    string hitName = null;
                    if (ShouldBlockByName(r.name))
                    {
                        hitName = r.name;
                    }
                    else
                    {
                        // Renderer name is tried first; otherwise the first blocked shared
                        // material names the hit, for example a neutral mesh using "M_BloodSplat".
                        Il2CppReferenceArray<Material> materials = r.sharedMaterials;
                        for (int m = 0; materials is not null && m < materials.Length; m++)
                        {
                            if (materials[m] != null && ShouldBlockByName(materials[m].name))
                            {
                                hitName = materials[m].name;
                                break;
                            }
                        }
                    }

                    if (hitName is not null)
                    {
                        SilenceRenderer(r);
                        found.Add(r);
                        if (acted++ == 0)
                        {
                            firstName = hitName;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        return acted;
    }

    /// <summary>
    /// Runs the asset harvest once per session; later calls return at once.
    /// </summary>
    internal static void EnsureAssignmentsHarvested()
    {
        if (_assignmentsHarvested)
        {
            return;
        }

        // The flag is set before harvesting, so a nested or repeated call never starts a second
        // harvest.
        _assignmentsHarvested = true;
        HarvestLoadedAssignments();
    }

    /// <summary>
    /// Pre-judges every impact and decal assignment asset that is loaded right now, filling the
    /// GUID caches before the assets are spawned.
    /// </summary>
    internal static void HarvestLoadedAssignments()
    {
        try
        {
            // FindObjectsOfTypeAll also returns inactive and asset-only objects, but only those
            // already loaded; later loads are not harvested by this call.
            Il2CppArrayBase<ImpactVFXAssignment> impacts =
                Resources.FindObjectsOfTypeAll<ImpactVFXAssignment>();
            if (impacts is not null)
            {
                for (int i = 0; i < impacts.Length; i++)
                {
                    HarvestImpactAssignment(impacts[i]);
                }
            }
        }
        catch
        {
        }

        try
        {
            Il2CppArrayBase<DecalVFXAssignment> decals =
                Resources.FindObjectsOfTypeAll<DecalVFXAssignment>();
            if (decals is not null)
            {
                for (int i = 0; i < decals.Length; i++)
                {
                    HarvestDecalAssignment(decals[i]);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs every asset reference of each impact entry through ShouldBlockAssetReference only for
    /// its caching side effects; the returned verdicts are discarded.
    /// </summary>
    private static void HarvestImpactAssignment(ImpactVFXAssignment assignment)
    {
        if (assignment == null || assignment.ImpactAssignments is null)
        {
            return;
        }

        Il2CppReferenceArray<ImpactMaterialAssignment> list = assignment.ImpactAssignments;
        for (int i = 0; i < list.Length; i++)
        {
            ImpactMaterialAssignment entry = list[i];
            if (entry is null)
            {
                continue;
            }

            // Organic surfaces, and Vehicle_Flesh when its option is on, count as flesh: their
            // dynamic decal is blocked by GUID without looking at its name.
            bool blockByGuid = entry.MaterialType == MaterialType.Organic
                               || (BlockVehicleFleshImpact.Value && entry.MaterialType == MaterialType.Vehicle_Flesh);

            // Impact VFX are always judged by name, even on flesh, so harmless sparks or dust on
            // organic targets are kept.
            if (entry.AssetReference is not null)
            {
                ShouldBlockAssetReference(entry.AssetReference, "PreloadImpact");
            }

            if (entry.RandomAssetReferences is not null)
            {
                for (int r = 0; r < entry.RandomAssetReferences.Length; r++)
                {
                    AssetReferenceGameObject rnd = entry.RandomAssetReferences[r];
                    if (rnd is not null)
                    {
                        ShouldBlockAssetReference(rnd, "PreloadImpactRnd");
                    }
                }
            }

            // Other materials get a normal name-based decal verdict, for example a scorch decal on
            // metal stays allowed.
            if (entry.DynamicDecalReference is not null)
            {
                if (blockByGuid)
                {
                    RegisterBlockedGuid(entry.DynamicDecalReference.AssetGUID, true);
                }
                else
                {
                    ShouldBlockAssetReference(entry.DynamicDecalReference, "PreloadImpactDecal", true);
                }
            }
        }
    }

    /// <summary>
    /// Same idea for decal assignments. An entry whose material flags are made only of the red
    /// vehicle flags has all its decals blocked by GUID; other entries are judged by name.
    /// </summary>
    private static void HarvestDecalAssignment(DecalVFXAssignment assignment)
    {
        if (assignment == null || assignment.DecalAssignments is null)
        {
            return;
        }

        // The red mask always includes Vehicle_OrangeReddish and adds Vehicle_Flesh only when
        // BlockVehicleFleshDecal is on.
        MaterialTypeFlag red = MaterialTypeFlag.Vehicle_OrangeReddish;
        if (BlockVehicleFleshDecal.Value)
        {
            red |= MaterialTypeFlag.Vehicle_Flesh;
        }

        Il2CppReferenceArray<DecalMaterialAssignment> list = assignment.DecalAssignments;
        for (int i = 0; i < list.Length; i++)
        {
            DecalMaterialAssignment entry = list[i];
            if (entry is null)
            {
                continue;
            }

            // Blocking by GUID needs at least one red bit and no other bit. Vehicle_OrangeReddish
            // alone is blocked so; Vehicle_OrangeReddish plus any non-red flag is not, so shared
            // decals on other surfaces survive.
            bool blockByGuid = ((entry.MaterialTypeFlag & red) != 0)
                               && ((entry.MaterialTypeFlag & ~red) == 0);

            if (entry.DynamicDecalReference is not null)
            {
                if (blockByGuid)
                {
                    RegisterBlockedGuid(entry.DynamicDecalReference.AssetGUID, true);
                }
                else
                {
                    ShouldBlockAssetReference(entry.DynamicDecalReference, "PreloadDecal", true);
                }
            }

            // Randomized collections follow the same rule as the dynamic decal of the entry.
            if (entry.RandomizedDecalCollections is not null)
            {
                for (int c = 0; c < entry.RandomizedDecalCollections.Length; c++)
                {
                    AssetReferenceDecalEffectCollection col = entry.RandomizedDecalCollections[c];
                    if (col is not null)
                    {
                        if (blockByGuid)
                        {
                            RegisterBlockedGuid(col.AssetGUID, true);
                        }
                        else
                        {
                            ShouldBlockAssetReference(col, "PreloadDecalCol", true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring match against the gore list; "PowerFist" matches through "power",
    /// "Ranged" matches nothing.
    /// </summary>
    private static bool MatchesGoreDeathTypeName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        for (int i = 0; i < _goreDeathTypeKeywords.Length; i++)
        {
            if (name.Contains(_goreDeathTypeKeywords[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ranks non-gore death type names, lower is better. Names not listed get 7, and None gets 8 so
    /// it is chosen only when nothing else is left.
    /// </summary>
    private static int GetSafeDeathTypePriority(string name)
    {
        if (name.Equals("Normal", StringComparison.OrdinalIgnoreCase)) return 1;
        if (name.Equals("Default", StringComparison.OrdinalIgnoreCase)) return 2;
        if (name.Equals("Standard", StringComparison.OrdinalIgnoreCase)) return 3;
        if (name.Equals("Bullet", StringComparison.OrdinalIgnoreCase)) return 4;
        if (name.Equals("Generic", StringComparison.OrdinalIgnoreCase)) return 5;
        if (name.Equals("Light", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Basic", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Rifle", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SmallArms", StringComparison.OrdinalIgnoreCase)) return 6;
        if (name.Equals("None", StringComparison.OrdinalIgnoreCase)) return 8;
        return 7;
    }

    /// <summary>
    /// Scans the death-type enum once. Gore-looking values go into _goreDeathTypeValues; the
    /// best-ranked remaining name becomes _safeNormalDeathType.
    /// </summary>
    private static void EnsureDeathTypeCache()
    {
        if (_deathTypeInitialized)
        {
            return;
        }

        _deathTypeInitialized = true;
        try
        {
            Type deathTypeType = typeof(WeaponSharedSimulationData.WeaponDeathType);
            // GetNames and GetValues return entries in the same order (by value), so index i
            // refers to the same member in both arrays.
            string[] names = Enum.GetNames(deathTypeType);
            Array values = Enum.GetValues(deathTypeType);

            int bestPriority = int.MaxValue;
            WeaponSharedSimulationData.WeaponDeathType best = (WeaponSharedSimulationData.WeaponDeathType)0;
            List<string> all = new(names.Length);

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                WeaponSharedSimulationData.WeaponDeathType value =
                    (WeaponSharedSimulationData.WeaponDeathType)values.GetValue(i);
                int numeric = Convert.ToInt32(value);
                bool gore = MatchesGoreDeathTypeName(name);
                all.Add($"{name}={numeric}{(gore ? "[GORE]" : string.Empty)}");

                // A gore name is never a candidate for the safe type, even if it also ranks well.
                if (gore)
                {
                    _goreDeathTypeValues.Add(numeric);
                    continue;
                }

                // For names Normal, Ranged and Overkill: Overkill is gore, Normal ranks 1 and
                // Ranged 7, so Normal is chosen; ties keep the earlier member because the test is
                // strictly less.
                int priority = GetSafeDeathTypePriority(name);
                if (priority < bestPriority)
                {
                    bestPriority = priority;
                    best = value;
                }
            }

            // When every name is gore, bestPriority stays at int.MaxValue and the value 0 is used.
            _safeNormalDeathType = bestPriority < int.MaxValue ? best : (WeaponSharedSimulationData.WeaponDeathType)0;

            if (LogVfxAssetNames.Value)
            {
                Log?.LogInfo($"[VFX-TRACE] WeaponDeathType enum: {string.Join(", ", all)} -> safe={_safeNormalDeathType}({Convert.ToInt32(_safeNormalDeathType)})");
            }
        }
        catch
        {
            // On failure the gore set keeps whatever was added before the exception; the flag
            // stays set, so the scan is not retried.
            _safeNormalDeathType = (WeaponSharedSimulationData.WeaponDeathType)0;
        }
    }

    /// <summary>
    /// Compares by integer value, so any enum member sharing a gore member's number also counts as
    /// gore.
    /// </summary>
    internal static bool IsGoreDeathType(WeaponSharedSimulationData.WeaponDeathType deathType)
    {
        EnsureDeathTypeCache();
        try
        {
            // Conversion failures are treated as not gore, which leaves the death unchanged.
            return _goreDeathTypeValues.Contains(Convert.ToInt32(deathType));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up a whole-corpse entry in the death-type dictionary in the order Normal, None,
    /// Ranged. It returns the first whose CorpseData is set; outputs stay at 0 and null when none
    /// fits.
    /// </summary>
    internal static bool TryFindSafeCorpse(
        Il2CppSystem.Collections.Generic.Dictionary<WeaponSharedSimulationData.WeaponDeathType, CorpsePerDeathType> dic,
        out WeaponSharedSimulationData.WeaponDeathType safeType,
        out CorpsePerDeathType corpse)
    {
        safeType = (WeaponSharedSimulationData.WeaponDeathType)0;
        corpse = null;
        if (dic is null)
        {
            return false;
        }

        // Keys present with empty corpse data are skipped, so Normal without data falls through to
        // None.
        foreach (WeaponSharedSimulationData.WeaponDeathType candidate in _safeCorpseOrder)
        {
            if (!dic.ContainsKey(candidate))
            {
                continue;
            }

            CorpsePerDeathType entry = dic[candidate];
            if (entry is not null && entry.CorpseData != null)
            {
                safeType = candidate;
                corpse = entry;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same search on a model's data: the dictionary first, then the plain corpse list. Exceptions
    /// from either source are swallowed, and the list is still tried after a dictionary miss or
    /// failure.
    /// </summary>
    internal static bool TryFindSafeCorpse(ModelData config, out WeaponSharedSimulationData.WeaponDeathType safeType,
        out CorpsePerDeathType corpse)
    {
        safeType = (WeaponSharedSimulationData.WeaponDeathType)0;
        corpse = null;
        if (config == null)
        {
            return false;
        }

        try
        {
            // A dictionary that throws or finds nothing does not end the search; control goes on
            // to the list.
            if (TryFindSafeCorpse(config.CorpsesDic, out safeType, out corpse))
            {
                return true;
            }
        }
        catch
        {
        }

        // A null list ends the search with false, after the dictionary has already failed.
        try
        {
            Il2CppSystem.Collections.Generic.List<CorpsePerDeathType> list = config.Corpses;
            if (list is null)
            {
                return false;
            }

            // The loop goes by preferred type first, then over the list, so for entries [Ranged,
            // Normal] Normal is returned though it comes later.
            foreach (WeaponSharedSimulationData.WeaponDeathType candidate in _safeCorpseOrder)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    CorpsePerDeathType entry = list[i];
                    if (entry is not null && entry.DeathType == candidate && entry.CorpseData != null)
                    {
                        safeType = candidate;
                        corpse = entry;
                        return true;
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Writes one trace line per distinct context, GUID and name while LogVfxAssetNames is on;
    /// calls with both GUID and name empty are ignored.
    /// </summary>
    internal static void LogUniqueAsset(string context, string guid, string name)
    {
        if (!LogVfxAssetNames.Value)
        {
            return;
        }

        if (string.IsNullOrEmpty(guid) && string.IsNullOrEmpty(name))
        {
            return;
        }

        // The context is part of the key, so the same asset is logged once per context, for
        // example once as "ImpactAssign" and once with "-BLOCKED" appended.
        string key = $"{context}|{guid}|{name}";
        if (_loggedOnce.Add(key))
        {
            Log.LogInfo($"[VFX-TRACE] {context}: Name='{name}' GUID='{guid}'");
        }
    }
}
