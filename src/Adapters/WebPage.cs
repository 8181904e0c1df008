/*
 * The one object through which the mod talks to its panel in the game's web page. Every call runs
 * a short script in the game's web view, reached through the web UI layer; the page script
 * (Page/storagehub.js, shipped in this assembly) defines window.__storagehub, draws the panel and
 * posts the player's clicks back as slmod|storagehub| lines. Now and then a probe asks the page
 * whether the script is still there, and the word table goes out again whenever the language or
 * the toggle key changed. With no layer or web view there is no page yet: nothing is run.
 */
using GameCore.HotUpdate.ReduxUI;
using StorageHub.Core;

namespace StorageHub.Adapters;

internal sealed class WebPage(Action<string> log, Func<bool> isOpen)
{
    /// <summary>How often the page is asked whether the script is still installed.</summary>
    private const float ProbeSeconds = 2f;

    /// <summary>Every call into the page is guarded, so a page without the script just skips it.</summary>
    private const string Api = "window.__storagehub&&window.__storagehub.";

    /// <summary>Posts noscript when the script is missing, which HubSession answers with Install.</summary>
    private static readonly string Probe =
        "if(!window.__storagehub&&window.vuplex)window.vuplex.postMessage("
        + HubView.Str(PageCommand.Prefix + "noscript") + ");";

    private static readonly Lazy<string> Script = new(() =>
    {
        using var stream = typeof(WebPage).Assembly.GetManifestResourceStream("StorageHub.page.js")
            ?? throw new InvalidOperationException("the page script is missing from the mod");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    private readonly Action<string> _log = log;
    private readonly Func<bool> _isOpen = isOpen;
    private readonly WordsOnce _words = new();
    private string _toggleKey = "";
    private float _nextProbeAt;

    public void UseToggleKey(string keyName) => _toggleKey = keyName;

    /// <summary>Called every frame; probes and refreshes the words every few seconds.</summary>
    public void KeepInstalled(float now)
    {
        if (now < _nextProbeAt) return;
        _nextProbeAt = now + ProbeSeconds;
        var words = _words.Pending(PageWords.Script(GameLanguage.IsChinese(), _toggleKey));
        if (Run(Probe + words) && words != "") _words.Sent(words);
    }

    /// <summary>Runs the whole page script, then the words it draws with.</summary>
    public void Install()
    {
        _words.Forget();
        var words = PageWords.Script(GameLanguage.IsChinese(), _toggleKey);
        // The words go first, so the script draws its first frame in the right language.
        if (!Run(words + Script.Value)) return;
        _words.Sent(words);
        _log("page script installed");
    }

    public bool Live(bool isWorldLoaded, string toggleKeyName) =>
        Run(Api + "live(" + (isWorldLoaded ? "true" : "false") + "," + HubView.Str(toggleKeyName) + ");");

    public void Open(string viewJson) => Run(Api + "open(" + viewJson + ");");

    public void Show(string viewJson) => Run(Api + "show(" + viewJson + ");");

    public void Close() => Run(Api + "close();");

    /// <summary>
    /// The status line, toned by its words. While the panel is closed, a line with news is shown
    /// as a short notice under the mod's name instead.
    /// </summary>
    public void Status(string text)
    {
        var tone = HubView.Str(StatusTone.Of(text));
        if (_isOpen() || text == "")
            Run(Api + "status(" + HubView.Str(text) + "," + tone + ");");
        else
            Run(Api + "notice(" + HubView.Str(Texts.Source.Pick(GameLanguage.IsChinese())) + ","
                + HubView.Str(text) + "," + tone + ");");
    }

    public void Catalog(string json) => Run(Api + "catalog(" + json + ");");

    public bool Station(string payload) => Run(Api + "station(" + payload + ");");

    public void OpenPop() => Run(Api + "openPop();");

    public void ClosePop() => Run(Api + "closePop();");

    /// <summary>False when there is no web view to run the script in.</summary>
    private static bool Run(string script)
    {
        var view = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.WebView;
        if (view is null) return false;
        view.ExecuteJavaScript(script);
        return true;
    }
}
