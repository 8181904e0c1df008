/*
 * Keeps the game's hotkeys and stray clicks away while the panel, the menu or the panel's search
 * box is in use. The page side calls the Opened/Closed and TypingStarted/Ended methods, which set
 * static flags. The HotKeyManager.Update prefix reads these flags every frame and skips the game's
 * hotkey update while any of them is set. The raycast postfix turns misses into hits while the
 * panel is open. Closing anything sets _blockedThroughFrame to the next frame, so the key that
 * closed it is not also handled by the game.
 */
using GameCore.HotUpdate.Battle.Show;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using UnityEngine;

namespace StorageHub.Adapters;

// The page keeps its keys for itself while it, the menu or its search box is in use, and while the panel is open every click that the
// game's own lookup misses goes to the panel.
internal static class InputGate
{
    /// <summary>
    /// _log is set first because Patch reports through it. Each hook is attached separately, so if
    /// one fails to attach the other still works.
    /// </summary>
    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        // After the panel closes, one extra frame's events are blocked as well.
        Patch(harmony, typeof(HotKeyManager), nameof(HotKeyManager.Update), prefix: nameof(SkipWhileBlocked),
            done: "hotkeys are blocked while the panel is open",
            consequence: "keys typed in the panel will also reach the game");
        Patch(harmony, typeof(WebUILayer), nameof(WebUILayer.ValidateRaycast), postfix: nameof(RouteClicksToPanel),
            done: "clicks go to the panel while it is open",
            consequence: "clicks on the panel may fall through to the game");
    }

    public static void PanelOpened()
    {
        _isPanelOpen = true;
    }

    public static void PanelClosed()
    {
        _isPanelOpen = false;
        // Example: closing during frame 500 stores 501, so hotkeys stay skipped through frame 501
        // and come back at 502.
        _blockedThroughFrame = Time.frameCount + 1;
    }

    public static void TypingStarted() => _isTyping = true;

    public static void TypingEnded()
    {
        // Only a real end of typing arms the extra frame, so a repeated TypingEnded does not push
        // the block forward.
        if (!_isTyping)
        {
            return;
        }
        _isTyping = false;
        _blockedThroughFrame = Time.frameCount + 1;
    }

    public static bool IsMenuOpen => _isMenuOpen;

    public static void MenuOpened() => _isMenuOpen = true;

    public static void MenuClosed()
    {
        if (!_isMenuOpen)
        {
            return;
        }
        _isMenuOpen = false;
        _blockedThroughFrame = Time.frameCount + 1;
    }

    /// <summary>
    /// A failed hook is logged together with what the player loses, then swallowed, so the mod
    /// keeps loading.
    /// </summary>
    private static void Patch(Harmony harmony, Type type, string method, string? prefix = null, string? postfix = null, string done = "", string consequence = "")
    {
        try
        {
            harmony.Patch(AccessTools.Method(type, method),
                prefix: prefix is null ? null : new HarmonyMethod(typeof(InputGate), prefix),
                postfix: postfix is null ? null : new HarmonyMethod(typeof(InputGate), postfix));
            _log(done);
        }
        catch (Exception ex)
        {
            _log($"could not hook {type.Name}.{method}, {consequence}: {ex.Message}");
        }
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips HotKeyManager.Update for that frame. Once the
    /// extra frame has passed, the marker goes back to -1 and later frames take the early return.
    /// </summary>
    private static bool SkipWhileBlocked()
    {
        if (_isPanelOpen || _isMenuOpen || _isTyping)
        {
            return false;
        }
        if (_blockedThroughFrame < 0)
        {
            return true;
        }
        if (Time.frameCount <= _blockedThroughFrame)
        {
            return false;
        }
        _blockedThroughFrame = -1;
        return true;
    }

    // A miss must never reach the game while the panel is open.
    private static void RouteClicksToPanel(ref bool __result)
    {
        // A hit the game already found is left alone, and only misses are turned into hits.
        if (!_isPanelOpen || __result)
        {
            return;
        }
        __result = true;
        if (!_hasRoutedAClick)
        {
            // This is logged once per run, which shows that routing works without writing a line
            // per click.
            _log("first click routed to the panel");
            _hasRoutedAClick = true;
        }
    }

    private static bool _isPanelOpen;
    private static bool _isMenuOpen;
    private static bool _isTyping;
    private static bool _hasRoutedAClick;
    private static int _blockedThroughFrame = -1;
    private static Action<string> _log = _ => { };
}
