/*
 * Stand-in for the mod loader's plugin base class. Its constructor reads the derived class's
 * [BepInPlugin] and opens BepInEx/config/<guid>.cfg under the working folder as Config, and a log
 * source named after the plugin as Log. The loader then calls Load.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
        Log = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();
}
