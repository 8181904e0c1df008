// Stand-in for BepInEx.Logging: each log source writes its lines to the console.
using System;

namespace BepInEx.Logging;

/// <summary>A named source of log lines.</summary>
public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    /// <summary>Writes "[Level  :Source] text", as BepInEx's console does.</summary>
    private void Write(string level, object data)
    {
        string line = $"[{level,-7}:{SourceName}] {data}";
        Console.Out.WriteLine(line);
    }
}

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}
