// Stand-in for the game: its hotkey handler (GameCore.HotUpdate.Battle.Show) and its IME switch
// (GameCore.Scripts). Each records what it was asked, for a host or test to read back.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Show
{
    public sealed class HotKeyManager : Il2CppObjectBase
    {
        /// <summary>How many frames the game's hotkeys were handled.</summary>
        public int UpdatesRun { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => UpdatesRun++;
    }
}

namespace GameCore.Scripts
{
    public static class ImeGuard
    {
        public static bool IsEnabled { get; private set; }

        public static void SetEnabled(bool on) => IsEnabled = on;
    }
}
