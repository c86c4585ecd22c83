using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

// History: each visit recorded with its title, kept in the data folder for as long as S.HistoryKeep says,
// the history window, and "delete everything now".
public partial class MainWindow
{
    static List<Visit>? _historyList;
    static DispatcherTimer? _historySave;
    static readonly DateTime _startedAt = DateTime.Now;   // "delete when I close" keeps this run's own visits

    static string HistoryFile => Path.Combine(DataDir, "history.json");

    /// <summary>Every visit, oldest first; read from the data folder on first use.</summary>
    static List<Visit> Visits => _historyList ??= ReadHistory();

    static List<Visit> ReadHistory()
    {
        // A file holding JSON null also gives an empty list rather than null.
        try { return JsonSerializer.Deserialize<List<Visit>>(File.ReadAllText(HistoryFile)) ?? new(); }
        catch { return new(); }   // none yet, or damaged: start a new one rather than fail
    }

    /// <summary>Writes the history now. With "delete when I close" nothing is left on disk.</summary>
    static void SaveHistoryNow()
    {
        _historySave?.Stop();
        if (_historyList == null) return;   // never read, so never changed
        try
        {
            // Under "close" every save deletes the file, so this run's visits stay only in memory.
            if (S.HistoryKeep == "close") { File.Delete(HistoryFile); return; }
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(HistoryFile, JsonSerializer.Serialize(_historyList));
        }
        catch (Exception ex) { LogError("History: " + ex.Message); }
    }

    /// <summary>Saves a few seconds after the last change, so a burst of page loads writes once.</summary>
    static void SaveHistorySoon()
    {
        if (_historySave == null)
        {
            _historySave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _historySave.Tick += (_, _) => SaveHistoryNow();
        }
        // Stopping and starting again restarts the 5-second wait, so the write comes 5 s after the
        // last change, not the first.
        _historySave.Stop();
        _historySave.Start();
    }

    /// <summary>A page finished loading in a tab: one visit, unless the tab is private or the page isn't worth keeping.</summary>
    void RecordVisit(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        if (tab.IsPrivate || IsPrivateWindow || core == null || !Recordable(core.Source)) return;
        // Only the newest visit is compared, by exact address, so the same page reached again
        // after another page is listed again.
        var last = Visits.Count > 0 ? Visits[^1] : null;
        // A reload of the page just recorded moves its time on rather than listing it twice.
        if (last != null && last.Url == core.Source) last.At = DateTime.Now;
        else Visits.Add(new Visit { At = DateTime.Now, Url = core.Source, Title = core.DocumentTitle ?? "" });
        SaveHistorySoon();
    }

    /// <summary>The page's title arrived (or changed): put it on its latest visit.</summary>
    void UpdateVisitTitle(BrowserTab tab)
    {
        var core = tab.View.CoreWebView2;
        if (tab.IsPrivate || IsPrivateWindow || core == null) return;
        // The list is oldest first, so this finds the newest visit to the address. A page that was
        // never recorded finds none and nothing changes.
        var visit = Visits.LastOrDefault(v => v.Url == core.Source);
        if (visit == null || visit.Title == core.DocumentTitle) return;
        visit.Title = core.DocumentTitle ?? "";
        SaveHistorySoon();
    }

    /// <summary>What a history deletion takes from the page engine: visited pages, saved copies, the downloads
    /// list, and the sign-ins too when the person asked for that.</summary>
    static CoreWebView2BrowsingDataKinds DeletedKinds =>
        CoreWebView2BrowsingDataKinds.BrowsingHistory | CoreWebView2BrowsingDataKinds.DiskCache
        | CoreWebView2BrowsingDataKinds.DownloadHistory
        | (S.SignOutWhenDeleting ? CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage : 0);

    /// <summary>At start, drop what is older than the person keeps; "delete when I close" drops all of last time's.</summary>
    async Task TidyHistoryAtStartAsync()
    {
        if (S.HistoryKeep == "forever") return;
        // A number is a count of days: "30" drops visits older than 30 days before now. Any other
        // value, "close" included, cuts at this run's start.
        DateTime before = int.TryParse(S.HistoryKeep, out int days) ? DateTime.Now.AddDays(-days) : _startedAt;
        // The file is only written when something was dropped, except under "close", where saving
        // deletes any file still on disk.
        if (Visits.RemoveAll(v => v.At < before) > 0 || S.HistoryKeep == "close") SaveHistoryNow();   // "close" leaves no file
        try
        {
            if (_normalProfile != null)
                await _normalProfile.ClearBrowsingDataAsync(DeletedKinds, DateTime.UnixEpoch, before);
        }
        catch (Exception ex) { LogError("History tidy: " + ex.Message); }
    }

    /// <summary>Ctrl+Shift+Delete, the ⚙ menu, Settings and the history window: everything kept about browsing, after a yes.</summary>
    async Task DeleteEverythingNowAsync()
    {
        string what = "Delete the pages you've visited, saved copies of pages and the downloads list" +
                      (S.SignOutWhenDeleting ? ", and sign out of every site" : "") + "?";
        if (MessageBox.Show(this, what, "Delete everything", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // The list is emptied before saving, so the write leaves an empty file, or no file under
        // "close".
        Visits.Clear();
        SaveHistoryNow();
        try
        {
            if (_normalProfile != null) await _normalProfile.ClearBrowsingDataAsync(DeletedKinds);
            Ui.Good(this, "Your history, saved copies of pages and the downloads list have been deleted.", "Delete everything");
        }
        catch (Exception ex) { LogError("Delete everything: " + ex.Message); Ui.Bad(this, "Some of it couldn't be deleted: " + ex.Message); }
    }

    /// <summary>The history window (Ctrl+H, the ⚙ menu, Settings).</summary>
    void ShowHistory()
    {
        var h = new HistoryList { owner = this };
        h.window = Ui.MakeWindow(this, "History", 640, 620);
        h.search = new TextBox { Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, 8), ToolTip = "Search titles and addresses" };
        h.search.TextChanged += h.OnSearchChanged;
        h.list = new ListBox();
        h.list.MouseDoubleClick += h.OnDoubleClick;
        h.list.KeyDown += h.OnKeyDown;
        var buttons = Ui.Row(Ui.Btn("Open", h.OpenSelected), Ui.Btn("Delete", h.DeleteSelected),
            Ui.Btn("Delete everything", h.DeleteEverything));
        var dock = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(h.search, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(h.search);
        dock.Children.Add(buttons);
        dock.Children.Add(h.list);
        h.window.Content = dock;
        h.window.Loaded += h.OnLoaded;
        // Filled before Show, so the window never appears empty.
        h.Fill();
        h.window.Show();
    }
}
