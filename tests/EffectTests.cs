/*
 * Blood effects hidden: pure effects kept from showing, mixed ones shown without their blood parts,
 * impacts by surface, the harvest of impact assignments, the blacklist, the Filters options and
 * the trace log.
 */
using System.Text.RegularExpressions;
using DoW4.NoBloodNoGore;
using KingArt.Config;
using KingArt.Dow.Vfx.Code.Public;
using KingArt.Dow.Vfx.Code.Public.Pooling;
using KingArt.VFX;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static NoBloodNoGore.Tests.PluginRun;

namespace NoBloodNoGore.Tests;

/// <summary>
/// Tests that blood effects are hidden by name, by part and by material, and that mixed effects
/// show without their blood parts. The tests spawn prefabs built by Effect through
/// EffectManagerBase with loaded or unloaded references. A loaded pure blood effect returns null,
/// while an unloaded one is first spawned and silenced, and its GUID is then refused. Lookups by
/// surface drop pure blood effects for flesh, and a harvest learns GUIDs from assignments. Options
/// under Filters, Debug and Blood change what is blocked, what is logged and whether any of it
/// applies.
/// </summary>
public class EffectTests
{
    [Fact]
    public void PureBloodEffect_IsNotShown()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        // The root and its only part are both named as blood, which makes the effect pure.
        GameObject prefab = Effect("Impact_Blood_Spray", "Blood_Mist");
        prefab.AddComponent<DecalProjector>();
        // With a loaded reference the spawn returns null before anything is made, so no clone
        // exists.
        Assert.Null(manager.SpawnImpactEffect(Ref("pure-loaded", prefab)));
        Assert.False(Exists("Impact_Blood_Spray(Clone)"));

        // An unloaded reference still yields an object, but its root is inactive, its projector
        // and its part's renderer are off and its particles are cleared.
        AbstractPooledVFX spawned = manager.SpawnVisualEffectInternal(Ref("pure-unloaded", prefab, loaded: false));
        GameObject mist = Part(spawned, "Blood_Mist");
        Assert.False(spawned.gameObject.activeSelf);
        Assert.False(spawned.GetComponent<DecalProjector>().enabled);
        Assert.False(mist.GetComponent<Renderer>().enabled);
        Assert.Equal(0, mist.GetComponent<ParticleSystem>().particleCount);
        // A second spawn of the same GUID now returns null, because the first inspection recorded
        // it.
        Assert.Null(manager.SpawnVisualEffectInternal(Ref("pure-unloaded", prefab, loaded: false)));
    }

    [Fact]
    public void KnownMixedEffect_ShowsAllButItsBloodPart_AlsoFromThePool()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        // This name counts as mixed and is not in the blacklist, so the effect shows with only its
        // blood part turned off.
        AssetReferenceGameObject reference = Ref("mixed-known", Effect("Impact_Blood_Burst_Small", "Smoke", "BloodSpray"));
        AbstractPooledVFX spawned = manager.SpawnImpactEffect(reference);
        GameObject blood = Part(spawned, "BloodSpray");
        Assert.True(spawned.gameObject.activeSelf);
        Assert.True(Part(spawned, "Smoke").GetComponent<Renderer>().enabled);
        Assert.False(blood.activeSelf);

        // Back in the pool, the effect's own reset turns its parts on again.
        spawned.gameObject.SetActive(false);
        // Turning the part back on stands for the pool's reset, so the next spawn has to hide it
        // again.
        blood.SetActive(true);
        Assert.Same(spawned, manager.SpawnImpactEffect(reference));
        Assert.False(blood.activeSelf);
    }

    [Fact]
    public void UnknownBloodEffect_WithCleanParts_IsSortedMixed_Once()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        AbstractPooledVFX spawned = manager.SpawnImpactEffect(
            Ref("mixed-new", Effect("Impact_Blood_Novel", "Sparks", "Blood_Drip"), loaded: false));
        // The new name is logged once as mixed when first inspected.
        Assert.Contains("[VFX] mixed effect, hiding only its blood parts: Impact_Blood_Novel", run.Log);
        Assert.True(spawned.gameObject.activeSelf);
        Assert.True(Part(spawned, "Sparks").activeSelf);
        Assert.False(Part(spawned, "Blood_Drip").activeSelf);

        // The verdict belongs to the root name: a later prefab of that name is not inspected again.
        AbstractPooledVFX later = manager.SpawnImpactEffect(Ref("mixed-new-2", Effect("Impact_Blood_Novel", "Blood_Drip")));
        // The later prefab has only a blood part, yet its root stays active, because the name's
        // verdict is already mixed.
        Assert.True(later.gameObject.activeSelf);
    }

    [Fact]
    public void CleanEffect_IsUntouched_ButItsBloodPartsAreSilenced()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        // A clean effect keeps each part active and rendered.
        AbstractPooledVFX smoke = manager.SpawnImpactEffect(Ref("clean-smoke", Effect("Muzzle_Smoke", "Smoke")));
        Assert.True(Part(smoke, "Smoke").activeSelf && Part(smoke, "Smoke").GetComponent<Renderer>().enabled);

        GameObject prefab = Effect("Muzzle_Flash", "Flash", "Blood_Drops", "Glow");
        // Only the Glow part's material is named as blood, so Glow stays active and its renderer
        // is switched off, while the part named Blood_Drops is deactivated outright.
        Part(prefab.transform, "Glow").GetComponent<Renderer>().sharedMaterials = new[] { new Material { name = "M_BloodSplat" } };
        AbstractPooledVFX flash = manager.SpawnImpactEffect(Ref("clean-flash", prefab));
        Assert.True(Part(flash, "Flash").GetComponent<Renderer>().enabled);
        Assert.False(Part(flash, "Blood_Drops").activeSelf);
        Assert.True(Part(flash, "Glow").activeSelf);
        Assert.False(Part(flash, "Glow").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void ImpactBySurface_DropsPureBloodForFlesh()
    {
        // Every entry gets its own GUID and the same kind of effect, so results differ only by
        // surface and by effect name.
        ImpactVFXAssignment Surfaces(string guid, string effect) => new()
        {
            ImpactAssignments = new[]
            {
                new ImpactMaterialAssignment { MaterialType = MaterialType.Flesh, AssetReference = Ref(guid + "-flesh", Effect(effect, "Blood_Mist")) },
                new ImpactMaterialAssignment { MaterialType = MaterialType.VehicleFlesh, AssetReference = Ref(guid + "-vehicle", Effect(effect, "Blood_Mist")) },
                new ImpactMaterialAssignment { MaterialType = MaterialType.Metal, AssetReference = Ref(guid + "-metal", Effect(effect, "Blood_Mist")) },
            },
        };
        ImpactVFXAssignment blood = Surfaces("impact-blood", "Impact_Blood_Surface");
        using (new PluginRun())
        {
            // Organic, Flesh and Vehicle_Flesh lookups return null for the pure blood effect, both
            // through the random and the non-random lookups.
            Assert.Null(blood.GetAssetReference(MaterialType.Organic, false));
            Assert.Null(blood.GetAssetReferenceNonRandom(MaterialType.Flesh));
            Assert.Null(blood.GetAssetReference(MaterialType.Vehicle_Flesh, false));
            // Metal keeps the blood effect, since only flesh surfaces are dropped.
            Assert.NotNull(blood.GetAssetReferenceNonRandom(MaterialType.Metal));
            // A dust effect and a known mixed effect are kept even on flesh.
            Assert.NotNull(Surfaces("impact-dust", "Impact_Dust").GetAssetReference(MaterialType.Flesh, false));
            Assert.NotNull(Surfaces("impact-mixed", "Impact_Blood_Burst_Medium").GetAssetReference(MaterialType.Flesh, false));
        }

        // With BlockVehicleFleshImpact off, vehicle flesh returns its blood effect again.
        using (new PluginRun("[Advanced]", "BlockVehicleFleshImpact = false"))
        {
            Assert.NotNull(blood.GetAssetReferenceNonRandom(MaterialType.VehicleFlesh));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Harvest_JudgesEffectsByName_FleshDecalsByGuid(bool blockVehicleFlesh)
    {
        // The theory value is part of the GUID prefix, so the two cases learn separate GUIDs.
        string p = $"harvest-impact-{blockVehicleFlesh}-";
        DecalEffectCollection scorch = Decals("Scorch_Impact");
        new ImpactVFXAssignment
        {
            ImpactAssignments = new[]
            {
                new ImpactMaterialAssignment
                {
                    // In the organic entry the blood-named main effect is blocked and the dust
                    // random one is kept, and its scorch decal is blocked by GUID although the
                    // scorch is clean.
                    MaterialType = MaterialType.Organic, AssetReference = Ref(p + "blood", Effect("Impact_Blood_Harvest", "Blood_Mist")),
                    RandomAssetReferences = new[] { Ref(p + "dust", Effect("Impact_Dust_Harvest", "Dust")) },
                    DynamicDecalReference = Ref(p + "organic", scorch),
                },
                new ImpactMaterialAssignment { MaterialType = MaterialType.Vehicle_Flesh, DynamicDecalReference = Ref(p + "vehicle", scorch) },
                new ImpactMaterialAssignment
                {
                    MaterialType = MaterialType.Metal, DynamicDecalReference = Ref(p + "metal", scorch),
                    RandomAssetReferences = new[] { Ref(p + "metal-blood", Effect("Impact_Blood_Harvest_Metal", "Blood_Mist")) },
                },
            },
        };
        using var run = new PluginRun("[Advanced]", $"BlockVehicleFleshImpact = {blockVehicleFlesh}");
        Plugin.HarvestLoadedAssignments();
        var manager = new EffectManagerBase();
        // The probes use a clean name and unloaded references, so only a GUID learned in the
        // harvest can refuse them.
        bool Shows(string guid) => manager.SpawnImpactEffect(Ref(p + guid, Effect("Impact_Harvest_Probe"), loaded: false)) != null;
        bool PutsDown(string guid) => manager.SpawnDecalEffect(Ref(p + guid, scorch, loaded: false)) != null;
        Assert.False(Shows("blood"));
        Assert.True(Shows("dust"));
        // On metal the decal is kept, but the random effect with a blood name is still blocked.
        Assert.False(Shows("metal-blood"));
        Assert.False(PutsDown("organic"));
        // The vehicle flesh decal follows the option: it spawns only when BlockVehicleFleshImpact
        // is false.
        Assert.Equal(!blockVehicleFlesh, PutsDown("vehicle"));
        Assert.True(PutsDown("metal"));
    }

    [Fact]
    public void Blacklist_HoldsBloodNamesThatAreNotMixed()
    {
        using var run = new PluginRun();
        var manager = new EffectManagerBase();
        // A pure blood name is blacklisted, while a mixed blood name and a clean name are not.
        Assert.True(manager.BlacklistContainsName("Impact_Blood_Spray"));
        Assert.False(manager.BlacklistContainsName("Impact_Blood_Burst_Small"));
        Assert.False(manager.BlacklistContainsName("Muzzle_Smoke"));
    }

    [Fact]
    public void Filters_ChangeWhatCountsAsBlood()
    {
        // The keywords are set from config: ectoplasm blocks, ravens lets a blood name through,
        // and a GUID is blocked outright.
        using var run = new PluginRun("[Filters]", "BlockedKeywords = blood,ectoplasm", "AllowedKeywords = ravens",
            "BlockedAssetGuids = filter-guid");
        var manager = new EffectManagerBase();
        Assert.Null(manager.SpawnImpactEffect(Ref("filter-ecto", Effect("Impact_Ectoplasm"))));
        Assert.NotNull(manager.SpawnImpactEffect(Ref("filter-ravens", Effect("BloodRavens_Sigil"))));
        // The GUID matches in a different case, and the same blocked GUID also refuses a decal.
        Assert.Null(manager.SpawnImpactEffect(Ref("FILTER-GUID", Effect("Muzzle_Filter"))));
        Assert.Null(manager.SpawnDecalEffect(Ref("filter-guid", Decals("Scorch_Filter"))));
    }

    [Fact]
    public void TraceLog_NamesEachAssetOncePerContext()
    {
        using (var run = new PluginRun("[Debug]", "LogVfxAssetNames = true"))
        {
            var manager = new EffectManagerBase();
            AssetReferenceGameObject clean = Ref("trace-clean", Effect("Muzzle_Trace"));
            // The clean effect is spawned twice but traced once.
            manager.SpawnImpactEffect(clean);
            manager.SpawnImpactEffect(clean);
            manager.SpawnImpactEffect(Ref("trace-pure", Effect("Impact_Blood_Trace", "Blood_Mist"), loaded: false));
            manager.SpawnImpactEffect(Ref("trace-mixed", Effect("Impact_Blood_Burst_Large", "Smoke", "BloodSpray")));
            string log = run.Log;
            Assert.Single(Regex.Matches(log, Regex.Escape("[VFX-TRACE] Impact: Name='Muzzle_Trace' GUID='trace-clean'")));
            // Blocked and parts traces give the clone's name, and a parts trace adds the part path
            // and how many parts were hidden.
            Assert.Contains("[VFX-TRACE] Impact-BLOCKED: Name='Impact_Blood_Trace(Clone)' GUID='trace-pure'", log);
            Assert.Contains("[VFX-TRACE] Impact-PARTS: Name='Impact_Blood_Burst_Large(Clone)/BloodSpray x1' GUID='trace-mixed'", log);
        }

        // With the default options no trace lines are written at all.
        using (var run = new PluginRun())
        {
            new EffectManagerBase().SpawnImpactEffect(Ref("trace-off", Effect("Impact_Blood_Trace_Off")));
            Assert.DoesNotContain("[VFX-TRACE]", run.Log);
        }
    }

    [Fact]
    public void BloodOptionsOff_SpawnEveryEffectUntouched()
    {
        // With both blood options off, a pure blood effect spawns active with its blood part
        // rendered.
        using (new PluginRun("[Blood]", "DisableBloodDecals = false", "DisableBloodVfx = false"))
        {
            AbstractPooledVFX spawned = new EffectManagerBase().SpawnImpactEffect(
                Ref("off-pure", Effect("Impact_Blood_Spray_Off", "Blood_Mist")));
            Assert.True(spawned.gameObject.activeSelf);
            Assert.True(Part(spawned, "Blood_Mist").GetComponent<Renderer>().enabled);
        }

        // With the effect option off, a pure blood effect shows and only its decal is off; turned
        // on at run time, the option hides it from the next spawn on.
        using (new PluginRun("[Blood]", "DisableBloodVfx = false"))
        {
            var manager = new EffectManagerBase();
            GameObject prefab = Effect("Impact_Blood_Spray_Decal", "Blood_Mist");
            prefab.AddComponent<DecalProjector>();
            AbstractPooledVFX spawned = manager.SpawnImpactEffect(Ref("vfx-off-pure", prefab, loaded: false));
            Assert.True(spawned.gameObject.activeSelf);
            Assert.True(Part(spawned, "Blood_Mist").GetComponent<Renderer>().enabled);
            Assert.False(spawned.GetComponent<DecalProjector>().enabled);

            // The option's value is changed while the run is open, and the old effect is
            // deactivated so the pool can hand it out again.
            Plugin.DisableBloodVfx.Value = true;
            spawned.gameObject.SetActive(false);
            Assert.False(manager.SpawnImpactEffect(Ref("vfx-off-pure", prefab, loaded: false)).gameObject.activeSelf);
        }
    }
}
