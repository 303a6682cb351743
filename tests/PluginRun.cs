/*
 * Loads the plugin the way the start does, in a folder of its own whose config file holds the
 * test's options, and takes its patches off afterwards; plus builders for the game's assets.
 * The plugin's state is static and the patches are process-wide, so tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using DoW4.NoBloodNoGore;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using KingArt.Dow.Vfx.Code.Public.Pooling;
using KingArt.VFX;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NoBloodNoGore.Tests;

public sealed class PluginRun : IDisposable
{
    private readonly string _home = Directory.GetCurrentDirectory();

    /// <summary>Config lines such as "[Blood]", "DisableBloodVfx = false".</summary>
    public PluginRun(params string[] config)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllLines(ConfigPath, config);
        new Plugin().Load();
    }

    public static string ConfigPath => Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg");

    public string Log => File.ReadAllText(Path.Combine("BepInEx", "LogOutput.log"));

    public void Dispose()
    {
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        Directory.SetCurrentDirectory(_home);
    }

    /// <summary>An effect prefab: a pooled root and, per name, a child with a renderer and particles.</summary>
    public static GameObject Effect(string name, params string[] children)
    {
        var root = new GameObject(name);
        root.AddComponent<AbstractPooledVFX>();
        foreach (string child in children)
        {
            var part = new GameObject(child);
            part.AddComponent<Renderer>();
            part.AddComponent<ParticleSystem>().particleCount = 5;
            part.transform.parent = root.transform;
        }

        return root;
    }

    public static AssetReferenceGameObject Ref(string guid, GameObject prefab, bool loaded = true)
    {
        var reference = new AssetReferenceGameObject(guid, prefab);
        if (loaded)
            reference.LoadAsset();
        return reference;
    }

    public static AssetReferenceDecalEffectCollection Ref(string guid, DecalEffectCollection decals, bool loaded = true)
    {
        var reference = new AssetReferenceDecalEffectCollection(guid, decals);
        if (loaded)
            reference.LoadAsset();
        return reference;
    }

    public static DecalEffectCollection Decals(string name, DecalCategory category = DecalCategory.Default,
        string decal = "M_Decal") => new(name, category, new Material { name = decal });

    public static T[] All<T>(Il2CppArrayBase<T> items) => Enumerable.Range(0, items.Length).Select(i => items[i]).ToArray();

    /// <summary>The part of a spawned effect with that name.</summary>
    public static GameObject Part(Component effect, string name)
        => All(effect.gameObject.GetComponentsInChildren<Transform>(true)).Single(t => t.name == name).gameObject;

    public static bool Exists(string name) => All(Resources.FindObjectsOfTypeAll<GameObject>()).Any(g => g.name == name);
}
