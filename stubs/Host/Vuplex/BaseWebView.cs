// Stand-in for Vuplex's web view (the embedded browser the game draws its UI in). No browser runs
// here: each script the mod asks to run is recorded in order, and a line the page posts
// (window.vuplex.postMessage) comes in through HandleMessageEmitted, as in the real web view.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Vuplex.WebView.Internal
{
    public class BaseWebView : Il2CppObjectBase
    {
        /// <summary>Every script run in the page, oldest first.</summary>
        public List<string> Scripts { get; } = new();

        /// <summary>Raised for each script run, so a host can print it.</summary>
        public event Action<string>? ScriptRun;

        public void ExecuteJavaScript(string javaScript)
        {
            Scripts.Add(javaScript);
            ScriptRun?.Invoke(javaScript);
        }

        /// <summary>The page posts a line, as window.vuplex.postMessage does.</summary>
        public void PostMessage(string text) => HandleMessageEmitted(text);

        /// <summary>Hands a posted line to the game's own page code, which is not here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void HandleMessageEmitted(string serializedMessage)
        {
        }
    }
}
