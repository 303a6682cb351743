/*
 * Stand-in for the mod loader's plugin attribute: the id and name that BasePlugin reads to name
 * the plugin's config file and log source.
 */
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
    }

    public string GUID { get; }
    public string Name { get; }
}
