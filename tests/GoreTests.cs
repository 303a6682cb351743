/*
 * Gore, corpses and dying models: gore strings, photo mode gore, fragments, whole corpses instead
 * of giblets, hidden corpses, and the visibility of dying puppets.
 */
using Assets.Code.Destruction;
using Assets.Code.Gameplay;
using Assets.Code.Gameplay.CombatDirector;
using Assets.Code.Gameplay.Puppet;
using Il2CppSystem.Collections.Generic;
using KingArt.BattleLib.Systems;
using KingArt.Data;
using KingArt.Destruction;
using KingArt.Photomode;
using UnityEngine;
using Xunit;
using static KingArt.BattleLib.Data.WeaponSharedSimulationData;
using static KingArt.Data.ModelData;
using static NoBloodNoGore.Tests.PluginRun;

namespace NoBloodNoGore.Tests;

/// <summary>
/// Tests that the plugin keeps gore strings, fragments and corpses from appearing, swaps giblet
/// corpses for whole ones and hides dying puppets. Models are built from CorpsePerDeathType entries
/// keyed by death type. Overkill lookups through GetCorpseData, GetReactionKillSet and
/// CorpseSpectacleDesc fall back to a whole corpse. Puppet visibility depends on death flags, on
/// the CombatDirector's active dying entries and on a verdict that is reused across frames until a
/// sync.
/// </summary>
public class GoreTests
{
    /// <summary>
    /// With whole false the entry has no CorpseData, which stands for a death type with no whole
    /// corpse.
    /// </summary>
    private static CorpsePerDeathType Corpse(WeaponDeathType type, bool whole = true)
        => new() { DeathType = type, CorpseData = whole ? new GameObject("Corpse_" + type) : null };

    private static ModelData Model(params CorpsePerDeathType[] corpses)
    {
        var model = new ModelData { CorpsesDic = new Dictionary<WeaponDeathType, CorpsePerDeathType>() };
        foreach (CorpsePerDeathType corpse in corpses)
            model.CorpsesDic[corpse.DeathType] = corpse;
        return model;
    }

    [Fact]
    public void GoreStrings_AreNotBuilt()
    {
        // The component is declared outside both runs, so the second run enables the same object
        // again.
        GoreStringsMesh strings;
        using (new PluginRun())
        {
            strings = new GameObject("GoreStrings").AddComponent<GoreStringsMesh>();
            strings.OnEnable();
            Assert.False(strings.gameObject.activeSelf);
            Assert.False(strings.StringsBuilt);
        }

        using (new PluginRun("[Dismemberment]", "DisableDismembermentAndFragments = false"))
        {
            // With dismemberment allowed, enabling again builds the strings.
            strings.OnEnable();
            Assert.True(strings.StringsBuilt);
        }
    }

    [Theory]
    [InlineData("true", "false", "false", false)]
    [InlineData("false", "true", "false", false)]
    [InlineData("false", "false", "true", false)]
    [InlineData("false", "false", "false", true)]
    public void PhotomodeGore_StaysOff_WhileAnyBloodOptionIsOn(string decals, string vfx, string dismemberment, bool shown)
    {
        // The theory rows show that gore stays hidden if any one of the three options is on, and
        // shows only when all three are off.
        using var run = new PluginRun("[Blood]", "DisableBloodDecals = " + decals, "DisableBloodVfx = " + vfx,
            "[Dismemberment]", "DisableDismembermentAndFragments = " + dismemberment);
        var photomode = new PhotomodeManager();
        photomode.ToggleGore(true);
        Assert.Equal(shown, photomode.GoreVisible);
    }

    [Fact]
    public void Fragments_AreNotScattered()
    {
        using var run = new PluginRun();
        var body = new GameObject("Body");
        // Asking for 3 fragments leaves the body with no children at all.
        VisualPuppetCorpseHelper.SpawnFragments(body.transform, 3);
        Assert.Single(All(body.GetComponentsInChildren<Transform>(true)));
    }

    [Fact]
    public void OverkillDeath_ShowsTheWholeCorpse()
    {
        CorpsePerDeathType normal = Corpse(WeaponDeathType.Normal), ranged = Corpse(WeaponDeathType.Ranged);
        CorpsePerDeathType giblets = Corpse(WeaponDeathType.Overkill);
        ModelData model = Model(normal, ranged, giblets);
        using var run = new PluginRun();
        // Overkill returns the Normal corpse in place of the giblets, through both GetCorpseData
        // and GetReactionKillSet.
        Assert.Same(normal.CorpseData, VisualPuppetCorpseHelper.GetCorpseData(model, WeaponDeathType.Overkill));
        VisualPuppetCorpseHelper.GetReactionKillSet(model, WeaponDeathType.Overkill, out CorpsePerDeathType killSet);
        Assert.Same(normal, killSet);
        var spectacle = new CorpseSpectacleDesc { DeathType = WeaponDeathType.Overkill, CorpseDeathTypes = model.CorpsesDic };
        // The spectacle holds the model's dictionary, so nulling the Overkill entry afterwards
        // still lets TryGetCorpseDeathType find Normal.
        model.CorpsesDic[WeaponDeathType.Overkill] = null;
        Assert.True(spectacle.TryGetCorpseDeathType(out CorpsePerDeathType spectacleCorpse));
        Assert.Same(normal, spectacleCorpse);

        // Other death types are left alone, and a model with only giblets keeps them.
        Assert.Same(ranged.CorpseData, VisualPuppetCorpseHelper.GetCorpseData(model, WeaponDeathType.Ranged));
        Assert.Same(giblets.CorpseData, VisualPuppetCorpseHelper.GetCorpseData(Model(giblets), WeaponDeathType.Overkill));
    }

    [Fact]
    public void WholeCorpse_IsPicked_NormalThenNoneThenRanged_DictionaryThenList()
    {
        using var run = new PluginRun();
        CorpsePerDeathType none = Corpse(WeaponDeathType.None), ranged = Corpse(WeaponDeathType.Ranged);
        ModelData model = Model(Corpse(WeaponDeathType.Normal, whole: false), ranged, none);
        // Normal has no whole corpse, so None is taken next, and a model with only Ranged falls to
        // Ranged.
        Assert.Same(none.CorpseData, VisualPuppetCorpseHelper.GetCorpseData(model, WeaponDeathType.Overkill));
        Assert.Same(ranged.CorpseData, VisualPuppetCorpseHelper.GetCorpseData(Model(ranged), WeaponDeathType.Overkill));

        // With an empty dictionary the list is searched, and Normal wins even though Ranged comes
        // first in it.
        var listed = new ModelData { CorpsesDic = new Dictionary<WeaponDeathType, CorpsePerDeathType>(), Corpses = new List<CorpsePerDeathType>() };
        CorpsePerDeathType normal = Corpse(WeaponDeathType.Normal);
        listed.Corpses.Add(ranged);
        listed.Corpses.Add(normal);
        VisualPuppetCorpseHelper.GetReactionKillSet(listed, WeaponDeathType.Overkill, out CorpsePerDeathType killSet);
        Assert.Same(normal, killSet);
    }

    [Fact]
    public void Corpses_AreNotPutDown()
    {
        using var run = new PluginRun();
        // TrySpawn fails, leaves its out value null and makes no clone.
        Assert.False(CorpsesManager.TrySpawn(Corpse(WeaponDeathType.Normal), out GameObject corpse));
        Assert.Null(corpse);
        Assert.False(Exists("Corpse_Normal(Clone)"));
    }

    [Fact]
    public void DyingReactionPuppet_IsHidden()
    {
        using var run = new PluginRun();
        var dying = new ReactionVisualPuppet { Type = ReactionType.DeathDown };
        var living = new ReactionVisualPuppet();
        dying.UpdateVisibility(VisibilityLOD.Full);
        living.UpdateVisibility(VisibilityLOD.Full);
        Assert.False(dying.IsVisible);
        Assert.True(living.IsVisible);
        // The type changes back to DeathDown without a visibility update, so only the sync can
        // hide the puppet again.
        dying.Type = ReactionType.Idle;
        dying.UpdateVisibility(VisibilityLOD.Full);
        dying.Type = ReactionType.DeathDown;
        dying.SyncWithSimulation();
        Assert.False(dying.IsVisible);
    }

    [Fact]
    public void DeadSyncPuppet_IsHidden()
    {
        using var run = new PluginRun();
        new CombatDirector();
        SyncPuppet[] dead =
        {
            new() { IsModel = true, IsDeadAndDown = true },
            new() { IsModel = true, _sharedState = new SyncSharedState { DeadAndPlayingDeath = true } },
            new() { IsModel = true, _sharedState = new SyncSharedState { DeadAndEmpty = true } },
        };
        foreach (SyncPuppet puppet in dead)
        {
            puppet.UpdateVisibility(VisibilityLOD.Full);
            Assert.False(puppet.IsVisible);
        }

        var living = new SyncPuppet { IsModel = true, _sharedState = new SyncSharedState() };
        living.UpdateVisibility(VisibilityLOD.Full);
        Assert.True(living.IsVisible);
    }

    [Theory]
    [InlineData(true, true, 0, false)]
    [InlineData(false, true, 0, true)]
    [InlineData(true, false, 0, true)]
    [InlineData(true, true, 1, true)]
    public void ExecutionVictim_IsHidden_WhenItsActiveEntryIsDying(bool hideVictims, bool active, int otherId, bool shown)
    {
        using var run = new PluginRun("[Dismemberment]", $"HideExecutionVictims = {hideVictims}");
        var director = new CombatDirector();
        // Entry 1 is dying with SyncId 1 + otherId. The victim has id 1, so it is hidden only when
        // the option is on, entry 1 is active and otherId is 0.
        director.States._entries.Add(new SyncPuppetState { SharedState = new SyncSharedState(), IsDying = true });
        director.States._entries.Add(new SyncPuppetState
        {
            SharedState = new SyncSharedState { SyncId = new SyncId(1 + otherId) }, IsDying = true,
        });
        director.States._isActiveEntries.Add(true);
        director.States._isActiveEntries.Add(active);
        var victim = new SyncPuppet { IsModel = true, SyncId = new SyncId(1) };
        victim.SyncWithSimulation();
        Assert.Equal(shown, victim.IsVisible);
    }

    [Fact]
    public void PuppetVerdict_IsReusedFor12Frames_AndRetakenOnSync()
    {
        using var run = new PluginRun();
        new CombatDirector();
        var puppet = new SyncPuppet { IsModel = true };
        var synced = new SyncPuppet { IsModel = true };
        // The verdict is taken at frame 1000 and reused at 1011, 11 frames later, and is taken
        // again at 1012.
        Time.frameCount = 1000;
        puppet.UpdateVisibility(VisibilityLOD.Full);
        synced.UpdateVisibility(VisibilityLOD.Full);
        puppet.IsDeadAndDown = synced.IsDeadAndDown = true;
        Time.frameCount = 1011;
        puppet.UpdateVisibility(VisibilityLOD.Full);
        Assert.True(puppet.IsVisible);
        // The sync takes a fresh verdict at once, without waiting for the frames to pass.
        synced.SyncWithSimulation();
        Assert.False(synced.IsVisible);
        Time.frameCount = 1012;
        puppet.UpdateVisibility(VisibilityLOD.Full);
        Assert.False(puppet.IsVisible);
    }
}
