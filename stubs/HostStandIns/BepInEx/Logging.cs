// Stands in for BepInEx.Logging (BepInEx's log sources): a ManualLogSource writes each line to standard output.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
}
