namespace AlnoLio;

// The browser's own pages and search: no WPF types here, so the tests can link this file.
public partial class MainWindow
{
    /// <summary>The origin the start page, help and the other built-in pages are served from.</summary>
    internal const string StartUrl = "https://start.cyvavo/";

    /// <summary>The home page when the person hasn't chosen one: the start page.</summary>
    internal const string DefaultHomePage = StartUrl;

    /// <summary>The search engines on offer: key (kept in S.SearchEngine), name, the address
    /// the typed words are appended to, and one line on what it does with them.
    /// The first is the one used until another is chosen.</summary>
    internal static readonly (string Key, string Name, string Url, string Privacy)[] SearchEngines =
    {
        ("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q=", "doesn't keep your searches or build a profile of you"),
        ("startpage", "Startpage", "https://www.startpage.com/sp/search?query=", "Google's results without Google seeing who you are"),
        ("brave", "Brave Search", "https://search.brave.com/search?q=", "its own index, and doesn't profile you"),
        ("ecosia", "Ecosia", "https://www.ecosia.org/search?q=", "plants trees with its ad money; keeps searches for a short time"),
        ("bing", "Bing", "https://www.bing.com/search?q=", "Microsoft keeps your searches for ads and suggestions"),
        ("google", "Google", "https://www.google.com/search?q=", "Google keeps your searches to tailor results and ads"),
    };

    /// <summary>The chosen search engine; an unknown or empty choice gets the first.</summary>
    internal static (string Key, string Name, string Url, string Privacy) Engine()
    {
        foreach (var e in SearchEngines)
            if (e.Key == S.SearchEngine) return e;
        return SearchEngines[0];
    }

    /// <summary>Where typed words are searched: append them, escaped.</summary>
    internal static string SearchUrl => Engine().Url;

    /// <summary>Whether a page's address is worth keeping in history, closed tabs, the saved
    /// session, layouts and bookmarks: web pages only, never the browser's own pages, blank
    /// tabs or local files and data.</summary>
    internal static bool Recordable(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
        return !(u.GetLeftPart(UriPartial.Authority) + "/").Equals(StartUrl, StringComparison.OrdinalIgnoreCase);
    }
}
