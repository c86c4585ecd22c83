using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

// The bookmarks themselves: kept in the data folder, shared by every window and synced.
// The star popup, the bar, the manager and the imports are in MainWindow.StarBar.cs.
public partial class MainWindow
{
    /// <summary>
    /// The file sits in the data folder, so every window reads and writes the same bookmarks.
    /// </summary>
    static string BookmarksFile => Path.Combine(Profile.DataDir, "bookmarks.json");

    // What bookmarks.json holds: the bookmarks in the person's own order, and the removed ones
    // (so sync removes them on the other computers too).
    sealed record BookmarksOnDisk(List<Bookmark> Bookmarks, List<Gone> Gone);

    // Read once at start; sync may swap both lists (SyncNowAsync), so they are not readonly.
    static List<Gone> _bookmarksGone = new();
    /// <summary>
    /// LoadBookmarks sets _bookmarksGone through its out parameter. Static fields are set in text
    /// order, so if this line moved above the one before, that new() would replace the loaded
    /// tombstones.
    /// </summary>
    static List<Bookmark> _bookmarks = LoadBookmarks(out _bookmarksGone);

    static List<Bookmark> LoadBookmarks(out List<Gone> gone)
    {
        // The out list is set before any return. A missing or unreadable file gives two empty
        // lists.
        gone = new();
        if (!File.Exists(BookmarksFile)) return new();
        try
        {
            var d = JsonSerializer.Deserialize<BookmarksOnDisk>(File.ReadAllText(BookmarksFile));
            // A file holding JSON null gives null here, so both lists start empty.
            gone = d?.Gone ?? new();
            return d?.Bookmarks ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LogError("Bookmarks could not be read: " + ex.Message);
            return new();
        }
    }

    /// <summary>Writes the bookmarks, lets sync know (unless they have just come from sync:
    /// <paramref name="applyOnly"/>) and redraws every window's bar and star.</summary>
    void SaveBookmarks(bool applyOnly = false)
    {
        try
        {
            Directory.CreateDirectory(Profile.DataDir);
            var tmp = BookmarksFile + ".tmp";   // written beside it and swapped: a crash never leaves half a file
            File.WriteAllText(tmp, JsonSerializer.Serialize(new BookmarksOnDisk(_bookmarks, _bookmarksGone)));
            File.Move(tmp, BookmarksFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogError("Bookmarks could not be saved: " + ex.Message);
        }
        // The bar is redrawn even when the write failed, because the lists in memory have already
        // changed.
        if (!applyOnly) SyncSoon();
        DrawBookmarksBar();
    }

    /// <summary>Redraws the bookmarks bar and the star in every window.</summary>
    static void DrawBookmarksBar()
    {
        foreach (var w in _windows)
        {
            w.DrawBookmarksBarHere();
            w.UpdateStarHere();
        }
    }

    /// <summary>Removes a bookmark here and, through its tombstone, on the synced computers.</summary>
    void RemoveBookmark(Bookmark b)
    {
        _bookmarks.Remove(b);
        b.Deleted = DateTime.Now;
        // Only one tombstone is kept per URL. An older one is dropped before the new time is
        // added.
        _bookmarksGone.RemoveAll(g => g.Key == b.Url);
        _bookmarksGone.Add(new Gone { Key = b.Url, At = DateTime.Now });
        SaveBookmarks();
    }

    /// <summary>The folder names in the order they first appear; "" (the bar itself) is not one.</summary>
    static IEnumerable<string> Folders() => _bookmarks.Select(b => b.Folder).Where(f => f.Length > 0).Distinct().ToList();

    /// <summary>The bookmark for the page on show, if it has one.</summary>
    Bookmark? CurrentBookmark() =>
        _active?.View.CoreWebView2?.Source is { } url ? _bookmarks.FirstOrDefault(b => b.Url == url) : null;

    /// <summary>A filled star when the page on show is bookmarked.</summary>
    void UpdateStarHere() => StarButton.Content = CurrentBookmark() != null ? "★" : "☆";

    void StarButton_Click(object sender, RoutedEventArgs e) => StarPage();

    /// <summary>Asks for a new name; true (and <paramref name="save"/> done) when it changed.</summary>
    bool Renamed(ref string title, Action save)
    {
        // Cancel, a blank answer, or the same title after trimming all count as no change, and
        // save is not called.
        if (!Ui.Ask("Rename", "New name:", title, out var name) || string.IsNullOrWhiteSpace(name) || name.Trim() == title)
            return false;
        title = name.Trim();
        save();
        return true;
    }

    /// <summary>Moves a bookmark one place up (-1) or down (+1) in the person's order.</summary>
    bool BookmarkMove(Bookmark b, int step)
    {
        int from = _bookmarks.IndexOf(b), to = from + step;
        // A negative from means the bookmark is no longer in the list.
        if (from < 0 || to < 0 || to >= _bookmarks.Count) return false;
        (_bookmarks[from], _bookmarks[to]) = (_bookmarks[to], _bookmarks[from]);
        SaveBookmarks();
        return true;
    }

    /// <summary>Says how an import went (-1: nothing to import from) and refreshes the list.</summary>
    void ShowImportResult(int n, Window owner, Action refill)
    {
        Ui.Info(owner, "Import", n < 0 ? "There are no bookmarks of that browser on this computer."
            : n == 0 ? "Nothing new: you have all of those bookmarks already." : $"Added {n} bookmark(s).");
        refill();
    }
}
