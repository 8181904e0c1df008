/*
 * Keeps the web UI layer's keyboard on while the player types and restores its earlier setting in
 * Release.
 */
using GameCore.HotUpdate.ReduxUI;
using GameCore.Scripts;

namespace StorageHub.Adapters;

/// <summary>
/// Turns the web interface's keyboard on while the player types, then gives it back its earlier state.
/// </summary>
internal sealed class WebKeyboard
{
    private bool? _wasEnabled;

    public bool IsClaimed => _wasEnabled is not null;

    public void Claim()
    {
        InputGate.TypingStarted();
        var layer = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer();
        // With no layer nothing is recorded, so a later Release only ends typing.
        if (layer is null) return;
        // Only the first Claim records the state, so repeated claims still restore the original
        // setting.
        if (_wasEnabled is null) _wasEnabled = layer.IsKeyboardEnabled;
        layer.SetKeyboardEnabled(true);
        ImeGuard.SetEnabled(true);
    }

    public void Release()
    {
        InputGate.TypingEnded();
        // Clearing the saved state lets the next Claim record the setting afresh.
        if (_wasEnabled is not { } wasEnabled) return;
        _wasEnabled = null;
        GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.SetKeyboardEnabled(wasEnabled);
        ImeGuard.SetEnabled(false);
    }
}
