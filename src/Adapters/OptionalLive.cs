/*
 * Runs a setting's apply callback in one of two ways. Under the toolkit's live watcher, the
 * toolkit is left to call it when the watched entries change. Otherwise, when the toolkit is
 * absent, too old or fails to attach, the callback runs once directly. Callers only use Watch, and
 * the choice and any fallback logging stay inside.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;

namespace StorageHub.Adapters;

// Watching a config value through Exiled's Toolkit when that is installed, and just applying the value once when it is not, so the mod
// works without it exactly as it did before it had watchers at all.
internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";

    public const string ToolkitVersion = ">=0.15.0";

    public const string MissingNote =
        "Exiled's Toolkit is not installed, so settings are read once at start. Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    /// <summary>
    /// Checks the BepInEx chainloader's loaded plugins for the toolkit's GUID, so nothing from the
    /// toolkit's assembly is touched by this test.
    /// </summary>
    public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    /// <summary>
    /// entry.Value is read at each call, so the callback always gets the current value rather than
    /// the one at binding time.
    /// </summary>
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
        => Watch(() => apply(entry.Value), entry);

    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // When watching is not possible, this falls back to one immediate apply, so the setting
        // still takes effect at start.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
        {
            return;
        }
        ApplyOnce(apply);
    }

    // Kept in its own method so the Toolkit types, which are resolved when that method is compiled, are reached only after the
    // IsToolkitInstalled test above has passed.
    private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException)
        {
            // An older Toolkit, whose LiveSettings has no watcher at all, would otherwise stop the mod loading at all.
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are read once at start: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// NoInlining keeps the toolkit call out of TryWatchWithToolkit's body, so a type load failure
    /// arises when this call is made and is caught there.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries)
        => LiveSettings.Watch(apply, entries);

    // The error is logged rather than let to propagate.
    private static void ApplyOnce(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            Log.Value.LogError("could not apply a setting: " + ex);
        }
    }
}
