// Stand-in for the toolkit mod itself and its live settings, UI size and typing state.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace ExiledToolkit;

/// <summary>The toolkit as a plug-in. Until Install is called it is not among the loaded plug-ins.</summary>
[BepInPlugin(Guid, "Exiled's Toolkit", "0.15.0")]
public sealed class Toolkit : BasePlugin
{
    public const string Guid = "com.dev.survivallog.exiledtoolkit";

    /// <summary>Loads the toolkit, so other mods find its GUID among the loaded plug-ins.</summary>
    public static void Install() => IL2CPPChainloader.Instance.Load<Toolkit>();

    public override void Load()
    {
    }
}

public static class LiveSettings
{
    private static readonly ManualLogSource Log = Logger.CreateLogSource("Exiled's Toolkit");

    /// <summary>Runs apply now, and again after every change of any of the entries.</summary>
    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        Run(apply);
        foreach (ConfigEntryBase entry in entries)
        {
            entry.SettingChanged += (_, _) => Run(apply);
        }
    }

    /// <summary>A failing callback is logged, so it stops neither the caller nor other watchers.</summary>
    private static void Run(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            Log.LogError("a setting callback failed: " + ex);
        }
    }
}

/// <summary>The size each mod's own UI is drawn at, in percent (0 follows the toolkit's size).</summary>
public static class ModUiSize
{
    private static readonly Dictionary<string, int> Sizes = new();

    public static void Set(string mod, int percent) => Sizes[mod] = percent;

    /// <summary>The size last set for the mod, or 0.</summary>
    public static int Get(string mod) => Sizes.TryGetValue(mod, out int percent) ? percent : 0;
}

/// <summary>Whether the player is typing in a page or game text field; a host sets it.</summary>
public static class Typing
{
    public static bool IsActive { get; set; }
}
