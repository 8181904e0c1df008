// Stand-in for BepInEx's plug-in attributes and folder paths (the mod loader the game runs the mod in).
using System;
using System.IO;

namespace BepInEx;

/// <summary>A plug-in's identity, read by the chain loader when it loads the plug-in.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }

    public string Name { get; }

    public string Version { get; }
}

/// <summary>Another plug-in this one needs (hard) or can use (soft). Metadata only.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public BepInDependency(string dependencyGUID, string minimumVersion)
    {
    }

    public BepInDependency(string dependencyGUID, DependencyFlags flags)
    {
    }
}

/// <summary>BepInEx's folders. A host points them at a folder of its own; the chain loader creates them.</summary>
public static class Paths
{
    public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");

    public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
}
