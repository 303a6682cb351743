/*
 * Stand-in for the mod loader's config file. The file holds [Section] blocks, each entry a
 * "## description" comment line and a "Key = value" line. A bound entry takes its value from the
 * file when the key is there, else its default, and the file is written again with every bound
 * entry on each bind and on each set of a value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string _path;
    /// <summary>Raw values read from the file, keyed by "Section.Key".</summary>
    private readonly Dictionary<string, string> _stored = new();
    private readonly List<(string Section, string Key, string Description, Func<object> Value)> _bound = new();

    public ConfigFile(string path)
    {
        _path = Path.GetFullPath(path);
        if (!File.Exists(_path))
            return;

        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(_path))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && eq > 0)
                _stored[$"{section}.{line[..eq].Trim()}"] = line[(eq + 1)..].Trim();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        T value = _stored.TryGetValue($"{section}.{key}", out string text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            : defaultValue;
        var entry = new ConfigEntry<T>(this, value);
        _bound.Add((section, key, description, () => entry.Value));
        Save();
        return entry;
    }

    internal void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _bound.GroupBy(e => e.Section))
        {
            text.Append('[').Append(section.Key).AppendLine("]");
            foreach (var e in section)
            {
                object raw = e.Value();
                string value = Convert.ToString(raw, CultureInfo.InvariantCulture);
                text.AppendLine().AppendLine("## " + e.Description)
                    .AppendLine($"{e.Key} = {(raw is bool ? value.ToLowerInvariant() : value)}");
            }

            text.AppendLine();
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, text.ToString());
    }
}

public class ConfigEntry<T>
{
    private readonly ConfigFile _file;
    private T _value;

    internal ConfigEntry(ConfigFile file, T value)
    {
        _file = file;
        _value = value;
    }

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            _file.Save();
        }
    }
}
