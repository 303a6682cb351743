/*
 * Blood decals hidden: gore limits, blood collections kept from being put down, learned GUIDs,
 * material overrides, corpse decals, decals by surface and the harvest of decal assignments.
 */
using Assets.Code.Gameplay;
using Configs.Configurations;
using DoW4.NoBloodNoGore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.Config;
using KingArt.Dow.Pool;
using KingArt.Dow.Vfx.Code.Public;
using KingArt.VFX;
using KingArt.VFX.Pooling;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static NoBloodNoGore.Tests.PluginRun;

namespace NoBloodNoGore.Tests;

/// <summary>
/// Tests that decals count as blood by category, name, material or learned GUID and are kept from
/// being put down, while heraldry and plain decals still appear. Each test opens a PluginRun in a
/// using block, so the plugin is active only for that body, and its config lines pick the options.
/// PutDown drives one collection through three routes: a randomized owner, a refreshed proxy and
/// the effect manager's pooled spawn. It then totals the projectors they leave enabled. The last
/// test turns DisableBloodDecals off and checks that each of those paths puts blood down again.
/// </summary>
public class DecalTests
{
    /// <summary>
    /// How many decals the game's three ways put down for the collection, and whether the proxy
    /// stays enabled.
    /// </summary>
    private static (int Decals, bool ProxyEnabled) PutDown(DecalEffectCollection decals, string guid)
    {
        // The same collection goes through three routes, a randomized component spawned on its
        // owner, a proxy refreshed from the collection and a pooled spawn through the manager, and
        // all three add to one total.
        var owner = new GameObject("Decal_Owner");
        var randomized = owner.AddComponent<DecalEffectRandomized>();
        randomized.Collection = decals;
        randomized.Spawn();
        var proxy = new GameObject("Decal_Proxy").AddComponent<DecalEffectProxy>();
        proxy._collection = decals;
        proxy.Refresh();
        // The pooled route counts only when the spawn returns an effect whose projector stays
        // enabled, so a block shows up as 0 whether the spawn returns null or disables the
        // projector.
        AbstractPooledDecalEffect spawned = new EffectManagerBase().SpawnDecalEffect(Ref(guid, decals));
        // Children are searched with inactive ones included, so a projector that was made and then
        // deactivated still adds to the total.
        return (All(owner.GetComponentsInChildren<DecalProjector>(true)).Length
                + All(proxy.gameObject.GetComponentsInChildren<DecalProjector>(true)).Length
                + (spawned != null && spawned.GetComponent<DecalProjector>().enabled ? 1 : 0), proxy.enabled);
    }

    [Fact]
    public void GoreDecalLimit_IsZero_OtherCategoriesKeepTheirs()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        // The limits are indexed by category, and only the third slot drops to 0: 5, 6, 7 becomes
        // 5, 6, 0.
        manager.Init(new GameConfiguration { DecalEffectInstanceLimits = new[] { 5, 6, 7 } });
        Assert.Equal(new[] { 5, 6, 0 }, All(manager._decalEffectInstanceLimits));
        // SetLimit is asked for 9 on both categories, but Limits[2] stays 0 and Limits[1] takes
        // the 9, so only the ModelGore slot stays pinned.
        DecalEffectCollection.SetLimit(DecalCategory.ModelGore, 9);
        DecalEffectCollection.SetLimit(DecalCategory.Blood, 9);
        Assert.Equal(new uint[] { 0, 9 }, new[] { DecalEffectCollection.Limits[2], DecalEffectCollection.Limits[1] });
    }

    [Fact]
    public void BloodCollections_AreNotPutDown_HeraldryAndPlainOnesAre()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        // There are three ways to count as blood: the Blood category, a name with Gore in it, or
        // an uncategorized collection whose decal material is named as a blood splat.
        DecalEffectCollection[] blood =
        {
            Decals("Decal_Wet", DecalCategory.Blood), Decals("Gore_Pool"), Decals("Decal_Wet", decal: "M_Bloodsplat_01"),
        };
        foreach (DecalEffectCollection decals in blood)
        {
            // Each GUID is built from the collection's Pointer, so the three checks never share a
            // GUID, and each verdict comes from the collection itself.
            Assert.Equal((0, false), PutDown(decals, "decal-blood-" + decals.Pointer));
            Assert.True(manager.SortOutBlacklistedDecal(decals));
        }

        // A Blood-category collection named for heraldry is still put down in full, with a total
        // of 3 and the proxy left on, just as a plain scorch is.
        foreach (DecalEffectCollection decals in new[] { Decals("BloodRavens_Banner", DecalCategory.Blood), Decals("Scorch_Small") })
        {
            Assert.Equal((3, true), PutDown(decals, "decal-clean-" + decals.Pointer));
            Assert.False(manager.SortOutBlacklistedDecal(decals));
        }
    }

    [Fact]
    public void RetrievedBloodCollection_BlocksItsGuid_EvenUnloaded()
    {
        using var run = new PluginRun();
        DecalEffectCollection decals = Decals("Decal_Wet", DecalCategory.Blood);
        // Retrieving the collection from the pool records its GUID, so a later unloaded reference
        // with that GUID is refused, while another GUID over the very same collection still
        // spawns.
        Assert.Same(decals, DecalEffectCollectionPool.RetrieveInstance(Ref("decal-pool", decals, loaded: false)));
        Assert.Null(new EffectManagerBase().SpawnDecalEffect(Ref("decal-pool", decals, loaded: false)));
        Assert.NotNull(new EffectManagerBase().SpawnDecalEffect(Ref("decal-pool-other", decals, loaded: false)));
    }

    [Theory]
    [InlineData("Decal_Blood_Owner", "M_Template", "M_Decal")]
    [InlineData("Decal_Owner", "M_Blood_Template", "M_Decal")]
    [InlineData("Decal_Owner", "M_Template", "M_Gore_Decal")]
    public void BloodMaterialOverride_IsNotApplied_AndItsDecalIsOff(string owner, string template, string material)
    {
        using var run = new PluginRun();
        var decal = new GameObject("Decal").AddComponent<DecalProjector>();
        decal.material = new Material { name = material };
        // This is the baseline: a clean owner copies its template onto its decal when enabled.
        var clean = new GameObject("Decal_Owner").AddComponent<DecalMaterialPropertyOverride>();
        clean._template = new Material { name = "M_Template" };
        clean._decal = new GameObject("Decal").AddComponent<DecalProjector>();
        clean.OnEnable();
        Assert.Same(clean._template, clean._decal.material);

        // Blood in the owner name, the template name or the decal's own material name each stops
        // the override, so the decal keeps its material and its projector is switched off.
        var bloody = new GameObject(owner).AddComponent<DecalMaterialPropertyOverride>();
        bloody._template = new Material { name = template };
        bloody._decal = decal;
        bloody.OnEnable();
        Assert.Equal(material, decal.material.name);
        Assert.False(decal.enabled);
    }

    [Fact]
    public void CorpseDecals_AreHidden_BloodOnesNotHeld()
    {
        using var run = new PluginRun();
        var reactions = new ReactionSystem();
        var clean = new GameObject("Decal_Scorch").AddComponent<AbstractPooledDecalEffect>();
        var blood = new GameObject("Decal_Blood_Pool").AddComponent<AbstractPooledDecalEffect>();
        // A clean decal is held in _corpseDecals, while a blood decal is not held and is
        // deactivated at once.
        reactions.AccumulateDecalEffect(clean);
        reactions.AccumulateDecalEffect(blood);
        Assert.Equal(new[] { clean }, reactions._corpseDecals);
        Assert.False(blood.gameObject.activeSelf);
        // Asking for corpse decals to be visible still leaves the held clean one inactive.
        reactions.SetCorpseDecalsVisible(true);
        Assert.False(clean.gameObject.activeSelf);
    }

    /// <summary>
    /// Each surface gets its own GUID, the prefix plus the surface, so a lookup result shows which
    /// entry answered.
    /// </summary>
    private static DecalVFXAssignment Surfaces(string prefix) => new()
    {
        DecalAssignments = new[]
        {
            new DecalMaterialAssignment { MaterialTypeFlag = MaterialTypeFlag.Flesh, DynamicDecalReference = Ref(prefix + "flesh", Decals("Decal_Flesh")) },
            new DecalMaterialAssignment { MaterialTypeFlag = MaterialTypeFlag.VehicleFlesh, DynamicDecalReference = Ref(prefix + "vehicle", Decals("Decal_Vehicle")) },
            new DecalMaterialAssignment { MaterialTypeFlag = MaterialTypeFlag.Metal, DynamicDecalReference = Ref(prefix + "metal", Decals("Decal_Metal")) },
        },
    };

    [Fact]
    public void DecalBySurface_FleshGivesNone()
    {
        // The assignment is built before either run, so both runs look up the same object.
        DecalVFXAssignment surfaces = Surfaces("surface-");
        using (new PluginRun())
        {
            // Flesh and VehicleFlesh give null through both the MaterialType and the
            // MaterialTypeFlag lookups, and a flag that mixes Flesh with Metal falls to the metal
            // entry.
            Assert.Null(surfaces.GetDecalCollection(MaterialType.Flesh, false));
            Assert.Null(surfaces.GetDecalCollection(MaterialType.VehicleFlesh, false));
            Assert.Equal("surface-metal", surfaces.GetDecalCollection(MaterialType.Metal, false).AssetGUID);
            Assert.Equal("surface-metal", surfaces.GetDecalCollection(MaterialTypeFlag.Flesh | MaterialTypeFlag.Metal, false).AssetGUID);
            Assert.Null(surfaces.GetDecalCollection(MaterialTypeFlag.Flesh, false));
        }

        // With BlockVehicleFleshDecal off, vehicle flesh returns its own entry again.
        using (new PluginRun("[Advanced]", "BlockVehicleFleshDecal = false"))
        {
            Assert.Equal("surface-vehicle", surfaces.GetDecalCollection(MaterialType.Vehicle_Flesh, false).AssetGUID);
            Assert.Equal("surface-vehicle", surfaces.GetDecalCollection(MaterialTypeFlag.VehicleFlesh, false).AssetGUID);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Harvest_BlocksRedOnlyEntriesByGuid_OthersByName(bool blockVehicleFlesh)
    {
        // The theory value is part of the GUID prefix, so GUIDs learned in one case can't decide
        // the other.
        string p = $"harvest-decal-{blockVehicleFlesh}-";
        DecalEffectCollection plain = Decals("Scorch_Harvest");
        DecalEffectCollection red = Decals("Decal_Harvest_Splat", DecalCategory.Blood);
        // The assignment is created but never kept in a variable, and HarvestLoadedAssignments has
        // to find it by itself.
        new DecalVFXAssignment
        {
            DecalAssignments = new[]
            {
                new DecalMaterialAssignment
                {
                    // The red-only entry's dynamic and random GUIDs are both blocked although
                    // their collection is plain, which shows that the block comes from the surface
                    // and not from the decal.
                    MaterialTypeFlag = MaterialTypeFlag.Vehicle_OrangeReddish, DynamicDecalReference = Ref(p + "red", plain),
                    RandomizedDecalCollections = new[] { Ref(p + "red-random", plain) },
                },
                new DecalMaterialAssignment { MaterialTypeFlag = MaterialTypeFlag.Vehicle_Flesh, DynamicDecalReference = Ref(p + "vehicle", plain) },
                new DecalMaterialAssignment
                {
                    MaterialTypeFlag = MaterialTypeFlag.Vehicle_OrangeReddish | MaterialTypeFlag.Metal,
                    DynamicDecalReference = Ref(p + "shared", plain), RandomizedDecalCollections = new[] { Ref(p + "shared-blood", red) },
                },
            },
        };
        using var run = new PluginRun("[Advanced]", $"BlockVehicleFleshDecal = {blockVehicleFlesh}");
        Plugin.HarvestLoadedAssignments();
        // Each probe uses the plain collection and an unloaded reference, so only a GUID learned
        // in the harvest can block it.
        bool Spawns(string guid) => new EffectManagerBase().SpawnDecalEffect(Ref(p + guid, plain, loaded: false)) != null;
        Assert.False(Spawns("red"));
        Assert.False(Spawns("red-random"));
        // The vehicle flesh entry follows the option: it spawns only when BlockVehicleFleshDecal
        // is false.
        Assert.Equal(!blockVehicleFlesh, Spawns("vehicle"));
        // The entry that mixes red with Metal keeps its dynamic GUID, but its random reference to
        // a Blood-category collection is blocked by that collection's category.
        Assert.True(Spawns("shared"));
        Assert.False(Spawns("shared-blood"));
    }

    [Fact]
    public void DecalsOption_Off_PutsEveryDecalDown()
    {
        using var run = new PluginRun("[Blood]", "DisableBloodDecals = false");
        // With the decal option off, a blood collection is put down on all routes and every other
        // check returns the game's own value.
        Assert.Equal((3, true), PutDown(Decals("Decal_Wet", DecalCategory.Blood), "decal-off"));
        var manager = new EffectManagerBase();
        manager.Init(new GameConfiguration { DecalEffectInstanceLimits = new[] { 5, 6, 7 } });
        // The third limit keeps its 7, and SetLimit on ModelGore then takes the 9.
        Assert.Equal(7, manager._decalEffectInstanceLimits[2]);
        DecalEffectCollection.SetLimit(DecalCategory.ModelGore, 9);
        Assert.Equal(9u, DecalEffectCollection.Limits[2]);
        Assert.False(manager.SortOutBlacklistedDecal(Decals("Decal_Wet", DecalCategory.Blood)));
        Assert.Equal("surface-off-flesh", Surfaces("surface-off-").GetDecalCollection(MaterialType.Flesh, false).AssetGUID);
        var reactions = new ReactionSystem();
        var blood = new GameObject("Decal_Blood_Pool").AddComponent<AbstractPooledDecalEffect>();
        reactions.AccumulateDecalEffect(blood);
        reactions.SetCorpseDecalsVisible(true);
        // The blood corpse decal stays active after accumulation.
        Assert.True(blood.gameObject.activeSelf);
    }
}
