/*
 * The Load job: options bound from the config file, each patch applied and logged, the gates that
 * leave groups of patches off, and the rewrite of old default filter lists.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KingArt.Photomode;
using Xunit;

namespace NoBloodNoGore.Tests;

public class LoadTests
{
    /// <summary>
    /// Rest holds the keywords shared by the current blocked list and the old default. Blocked is
    /// that list with blood, bloody and gore in front, so a stored "blood,bloody,gore,gory," + Rest
    /// is expected to come back as Blocked, without "gory".
    /// </summary>
    private const string Rest = "gib,giblet,splatter,bloodsplat,bleed,bleeding,arterial,viscera,hemorrhage,dismember,sever,chunk_flesh,flesh_chunk,redmist,red_mist,flesh,meat,guts,gut_,entrail,intestin,organ_,limb_,_limb,stump,decap,impale,corpse,bodypart,body_part,ichor,spurt,squirt,wound,mince,pulp,carcass,cadaver";
    private const string Blocked = "blood,bloody,gore," + Rest;
    /// <summary>
    /// Allowed is the old default allow list. When it is stored unchanged, four entries are
    /// expected to be appended to it.
    /// </summary>
    private const string Allowed = "bloodravens,blood_raven,bloodraven,raven,heraldry,banner,badge,decal_faction";

    /// <summary>
    /// Takes the trimmed patch name after each success line in the log. Repeats are kept, so a
    /// patch logged twice counts twice.
    /// </summary>
    private static string[] Applied(PluginRun run)
        => Regex.Matches(run.Log, @"\[OK\] Патч применён: (.+)").Select(m => m.Groups[1].Value.Trim()).ToArray();

    /// <summary>
    /// Asks a fresh photomode manager to show gore and reports whether it stays visible. False
    /// means a patch held it hidden.
    /// </summary>
    private static bool GoreShown()
    {
        var photomode = new PhotomodeManager();
        photomode.ToggleGore(true);
        return photomode.GoreVisible;
    }

    [Fact]
    public void Defaults_WriteEveryOption_ApplyAll22Patches_AndChangeTheGame()
    {
        using var run = new PluginRun();
        string config = File.ReadAllText(PluginRun.ConfigPath);
        // The config starts empty, so all 15 options and 6 section headers must have been written
        // by the plugin itself with their defaults.
        Assert.Equal(15, Regex.Matches(config, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Equal(6, Regex.Matches(config, @"^\[\w+\]", RegexOptions.Multiline).Count);
        // Distinct counts each patch once even if it was logged more than once.
        Assert.Equal(22, Applied(run).Distinct().Count());
        Assert.DoesNotContain("[SKIP]", run.Log);
        Assert.Contains("v1.6.4 успешно загружен.", run.Log);
        Assert.False(GoreShown());
    }

    [Fact]
    public void Disabled_PatchesNothing()
    {
        using var run = new PluginRun("[General]", "Enabled = false");
        Assert.Contains("отключён в конфигурации.", run.Log);
        Assert.Empty(Applied(run));
        // With the plugin off, the toggle behaves as in the unmodified game.
        Assert.True(GoreShown());
    }

    [Theory]
    [InlineData("BlockCorpseFragments", "VisualPuppetCorpseHelper.SpawnFragments")]
    [InlineData("PreventOverkillGiblets", "VisualPuppetCorpseHelper.GetCorpseData",
        "VisualPuppetCorpseHelper.GetReactionKillSet", "CorpseSpectacleDesc.TryGetCorpseDeathType")]
    [InlineData("HideCorpses", "CorpsesManager.TrySpawn")]
    [InlineData("HideDyingModels", "ReactionVisualPuppet.UpdateVisibility/SyncWithSimulation",
        "SyncPuppet.UpdateVisibility/SyncWithSimulation")]
    public void GateOff_LeavesItsGroupUnpatched(string gate, params string[] group)
    {
        using var run = new PluginRun("[Dismemberment]", gate + " = false");
        string[] applied = Applied(run);
        Assert.Empty(applied.Intersect(group));
        // This counts raw log matches, not distinct names. For example, turning
        // PreventOverkillGiblets off removes three patches and expects exactly 19 success lines.
        Assert.Equal(22 - group.Length, applied.Length);
    }

    [Theory]
    [InlineData("BlockedKeywords", "blood,bloody,gore,gory," + Rest, Blocked)]
    [InlineData("BlockedKeywords", "blood,gory", "blood,gory")]
    [InlineData("AllowedKeywords", Allowed, Allowed + ",category,veg_,atlas_highland,atlas_wasteland")]
    [InlineData("AllowedKeywords", "raven", "raven")]
    public void OldDefaultLists_AreRewritten_CustomOnesKept(string key, string stored, string expected)
    {
        using var run = new PluginRun("[Filters]", $"{key} = {stored}");
        // The trailing newline makes the match cover the whole value, not just a prefix. Custom
        // lists such as "blood,gory" and "raven" must stay exactly as stored.
        Assert.Contains($"{key} = {expected}{System.Environment.NewLine}", File.ReadAllText(PluginRun.ConfigPath));
    }
}
