/*
 * Binds the Interface/UiScale setting and, through OptionalLive, passes each value to the
 * toolkit's ModUiSize under this mod's name. Set stays silent until there is something worth
 * sending. After the toolkit once fails to take a value, Set stops for the rest of the run.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using ExiledToolkit;

namespace StorageHub.Adapters;

// Hands the mod's own UI size to Exiled's Toolkit when it is installed, through its own method, so Toolkit's API type is resolved only
// when it is needed.
internal static class OptionalUiSize
{
    public const string Mod = "StorageHub";

    // Written only when Toolkit does not answer, so the warning is said once.
    private static bool _isUnavailable;

    // Set when this mod sent a percentage itself. Once it has, 0 cannot simply stay silent any more, or turning the setting off again
    // would leave its own last size on screen.
    private static bool _hasSent;

    public static void Bind(ConfigFile config) => OptionalLive.Watch(
        config.Bind("Interface", "UiScale", 0, new ConfigDescription(
            "How big Storage Hub's own windows, panels and messages are drawn, in percent, from 75 to 200. At 0 they follow the UI size set in Exiled's Toolkit (its UiScale). Needs Exiled's Toolkit 0.11.0 or newer.\n" +
            "Storage Hub 自己的窗口、面板和提示的显示大小（百分比），范围 75 到 200。设为 0 时跟随 Exiled's Toolkit 的界面大小设置（它的 UiScale）。需要 Exiled's Toolkit 0.11.0 或更新版本。",
            new AcceptableValueRange<int>(0, 200))),
        Set);

    /// <summary>
    /// Example: a first value of 0 sends nothing. A value of 120 is sent and sets _hasSent. A later
    /// 0 is then sent as well, so the 120 does not stay on screen.
    /// </summary>
    private static void Set(int percent)
    {
        if (_isUnavailable || !OptionalLive.IsToolkitInstalled || (percent <= 0 && !_hasSent))
        {
            return;
        }
        try
        {
            // _hasSent is set only after the call returns, so a failed first send leaves 0 silent.
            SetWithToolkit(percent);
            _hasSent = true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException or InvalidOperationException)
        {
            // InvalidOperationException is what builds before 0.11.0 throw when the percentage arrives after Toolkit has finished starting.
            _isUnavailable = true;
            Log.Value.LogWarning("UiScale under Interface needs Exiled's Toolkit 0.11.0 or newer, so it does nothing: " + ex.Message);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetWithToolkit(int percent) => ModUiSize.Set(Mod, percent);

    /// <summary>
    /// The log source is created on first use, so none exists unless a warning is written.
    /// </summary>
    private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalUiSize).Assembly.GetName().Name ?? "UiSize"));
}
