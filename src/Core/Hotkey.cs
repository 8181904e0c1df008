namespace StorageHub.Core;

/// <summary>
/// The rule for opening the panel from the keyboard.
/// </summary>
internal static class Hotkey
{
    /// <remarks>
    /// The key that opens nothing.
    /// </remarks>
    public const string DefaultKey = "None";

    /// <summary>
    /// Whether a press should toggle: bound to a real key, the key down, and no text field
    /// focused.
    /// </summary>
    public static bool Fires(bool isBound, Func<bool> isPressed, Func<bool> isTyping) =>
        isBound && isPressed() && !isTyping();
}
