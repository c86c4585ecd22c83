using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlnoLio;

/// <summary>
/// The full set of synced data. A removal is kept as a tombstone in the matching "Gone" list.
/// </summary>
public class SyncPayload
{
    /// <summary>
    /// Defaults to 1; with default System.Text.Json naming this lowercase name is the JSON key.
    /// </summary>
    public int v { get; set; } = 1;
    /// <summary>
    /// Lists start empty, so a key missing from incoming JSON leaves an empty list rather than
    /// null.
    /// </summary>
    public List<Login> Logins { get; set; } = new();
    public List<Gone> LoginsGone { get; set; } = new();      // tombstones
    public List<string> NeverSites { get; set; } = new();    // your individual "never save for..." list
    public List<Gone> NeverGone { get; set; } = new();       // tombstones for "never save for..."
    public List<Bookmark> Bookmarks { get; set; } = new();
    public List<Gone> BookmarksGone { get; set; } = new();
    public List<Contact> Contacts { get; set; } = new();
    public List<Gone> ContactsGone { get; set; } = new();
    public List<FillProfile> Profiles { get; set; } = new();
    public List<Gone> ProfilesGone { get; set; } = new();
    public List<SavedCard> Cards { get; set; } = new();
    public List<Gone> CardsGone { get; set; } = new();
}
