using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

// Page translation's state: the manifest, downloads, the hidden translator and the page script.
public partial class MainWindow
{
    /// <summary>
    /// These fields are static, so one translator and one set of downloads serve every window in
    /// the process.
    /// </summary>
    static TrManifest? _trMan;
    /// <summary>
    /// The long timeout lets a whole language file finish. One client is reused for every request.
    /// </summary>
    static readonly HttpClient TrHttp = new() { Timeout = TimeSpan.FromMinutes(10) };   // language files are 40-90 MB
    static readonly ConcurrentDictionary<string, Task<bool>> _trDownloads = new();
    static string _trHostKey = "";
    static TaskCompletionSource? _trReady;
    static Window? _trWin;
    static Microsoft.Web.WebView2.Wpf.WebView2? _trView;
    static readonly ConcurrentDictionary<int, TaskCompletionSource<string[]>> _trWaiting = new();
    static int _trSeq;
    readonly HashSet<string> _trAskedLangs = new();   // offered once per window, not on every page

    // This window's per-language choices for the session; a language that becomes the target leaves them.
    internal readonly HashSet<string> TranslateFrom = new(), AlwaysToday = new();

    // Detects the page's language, sends its text in batches, swaps the translation in and back.
    static readonly Lazy<string> TranslatePageScript = new(() =>
        new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("translate-page.js")!).ReadToEnd());

    // Names to show before the model list has been fetched
    static readonly Dictionary<string, string> TrNamesBuiltIn = new()
    {
        ["bg"] = "Bulgarian", ["ca"] = "Catalan", ["cs"] = "Czech", ["da"] = "Danish", ["de"] = "German",
        ["el"] = "Greek", ["en"] = "English", ["es"] = "Spanish", ["et"] = "Estonian", ["fa"] = "Persian",
        ["fi"] = "Finnish", ["fr"] = "French", ["hr"] = "Croatian", ["hu"] = "Hungarian", ["id"] = "Indonesian",
        ["is"] = "Icelandic", ["it"] = "Italian", ["ja"] = "Japanese", ["ko"] = "Korean", ["lt"] = "Lithuanian",
        ["lv"] = "Latvian", ["nb"] = "Norwegian Bokmål", ["nl"] = "Dutch", ["nn"] = "Norwegian Nynorsk", ["pl"] = "Polish",
        ["pt"] = "Portuguese", ["ro"] = "Romanian", ["ru"] = "Russian", ["sk"] = "Slovak", ["sl"] = "Slovenian",
        ["sq"] = "Albanian", ["sr"] = "Serbian", ["sv"] = "Swedish", ["tr"] = "Turkish", ["uk"] = "Ukrainian",
        ["vi"] = "Vietnamese", ["zh-Hans"] = "Chinese (Simplified)",
    };

    // Language code -> name, for the Settings page's "Translate into" list.
    static IDictionary<string, string> NamesFor(string uiLang) =>
        TrManifestNow() is { languages.Count: > 0 } m ? m.languages : TrNamesBuiltIn;

    // Fetch the model list afresh, then draw the Settings list and its count (or say why not).
    async void LoadLanguages(Action render, Action label, TextBlock status)
    {
        // This method is async void, so any exception is caught here rather than reaching the
        // dispatcher.
        try
        {
            var man = await TrManifestAsync(true);
            // The list is drawn even when fetching fails. It then falls back to the built-in
            // names.
            render();
            if (man == null) { status.Text = "Couldn't load the list of languages just now. Check the internet connection."; return; }
            // The count is drawn only after the model list has loaded.
            label();
        }
        catch (Exception ex) { LogError("translate languages: " + ex.Message); }
    }
}
