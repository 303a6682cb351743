/*
 * Stand-in for the mod loader's log source: each message is one line with its level and source,
 * written to the console and appended to BepInEx/LogOutput.log under the working folder.
 */
using System;
using System.IO;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    private void Write(string level, object data)
    {
        string line = $"[{level,-7}:{SourceName}] {data}";
        Console.WriteLine(line);
        Directory.CreateDirectory("BepInEx");
        File.AppendAllText(Path.Combine("BepInEx", "LogOutput.log"), line + Environment.NewLine);
    }
}
