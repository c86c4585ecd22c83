using System.Text;
using System.Text.Json;

namespace AlnoLio;

internal static class SyncCore
{
    public const string Api = "https://accounts.example/api/browser/account/sync";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Tombstones older than this are dropped at merge; after that, a device still holding the item
    /// can bring it back.
    /// </summary>
    static readonly TimeSpan KeepDeletions = TimeSpan.FromDays(180);

    public record Remote(int version, SyncBlob? blob);

    // Two-way merge by id, last write wins - same rule as the server for logins.
    // Tombstones ride along so a delete on one machine removes it on the rest.
    static List<Gone> MergeGone(IEnumerable<Gone> a, IEnumerable<Gone> b, DateTime now) =>
        a.Concat(b).GroupBy(g => g.Key).Select(g => g.OrderByDescending(x => x.At).First())
            .Where(g => now - g.At < KeepDeletions).ToList();

    public static SyncPayload Merge(SyncPayload mine, SyncPayload theirs, DateTime? nowOrNull = null)
    {
        // A fixed time makes the 180-day cut repeatable.
        var now = nowOrNull ?? DateTime.Now;
        var m = new SyncPayload
        {
            LoginsGone   = MergeGone(mine.LoginsGone,   theirs.LoginsGone,   now),
            NeverGone    = MergeGone(mine.NeverGone,    theirs.NeverGone,    now),
            BookmarksGone = MergeGone(mine.BookmarksGone, theirs.BookmarksGone, now),
            ContactsGone = MergeGone(mine.ContactsGone, theirs.ContactsGone, now),
            ProfilesGone = MergeGone(mine.ProfilesGone, theirs.ProfilesGone, now),
            CardsGone    = MergeGone(mine.CardsGone,    theirs.CardsGone,    now),
        };
        // ToDictionary meets no duplicate key, because MergeGone left one tombstone per key.
        var pg = m.ProfilesGone.ToDictionary(g => g.Key, g => g.At);
        // The newest Updated wins per Id; on a tie the stable sort keeps this device's copy,
        // listed first. An item survives its tombstone only when edited strictly after it.
        m.Profiles = mine.Profiles.Concat(theirs.Profiles).GroupBy(c => c.Id)
            .Select(g => g.OrderByDescending(c => c.Updated).First())
            .Where(c => !pg.TryGetValue(c.Id, out var at) || c.Updated > at).ToList();
        m.ProfilesGone.RemoveAll(g => m.Profiles.Any(c => c.Id == g.Key));   // revived by an edit
        var kg = m.CardsGone.ToDictionary(g => g.Key, g => g.At);
        m.Cards = mine.Cards.Concat(theirs.Cards).GroupBy(c => c.Id)
            .Select(g => g.OrderByDescending(c => c.Updated).First())
            .Where(c => !kg.TryGetValue(c.Id, out var at) || c.Updated > at).ToList();
        m.CardsGone.RemoveAll(g => m.Cards.Any(c => c.Id == g.Key));   // revived by a newer edit
        var cg = m.ContactsGone.ToDictionary(g => g.Key, g => g.At);
        m.Contacts = mine.Contacts.Concat(theirs.Contacts).GroupBy(c => c.Id)
            .Select(g => g.OrderByDescending(c => c.Updated).First())
            .Where(c => !cg.TryGetValue(c.Id, out var at) || c.Updated > at).ToList();   // revived by an edit
        m.ContactsGone.RemoveAll(g => m.Contacts.Any(c => c.Id == g.Key));
        // A login edited after its tombstone wins over it.
        var lg = m.LoginsGone.ToDictionary(g => g.Key, g => g.At);
        // Same rule for logins, by Key and Saved time.
        m.Logins = mine.Logins.Concat(theirs.Logins).GroupBy(l => l.Key)
            .Select(g => g.OrderByDescending(l => l.Saved).First())
            .Where(l => !lg.TryGetValue(l.Key, out var at) || l.Saved > at).ToList();
        var ng = m.NeverGone.ToDictionary(g => g.Key, g => g.At);
        // Sites carry no time, so any live tombstone removes the site, and NeverGone isn't pruned
        // here; its entries age out at 180 days.
        m.NeverSites = mine.NeverSites.Concat(theirs.NeverSites).Distinct()
            .Where(s => !ng.ContainsKey(s)).ToList();
        var bg = m.BookmarksGone.ToDictionary(g => g.Key, g => g.At);
        // newest holds the winning copy for each URL, so the lookup below always finds its key.
        var newest = mine.Bookmarks.Concat(theirs.Bookmarks).GroupBy(b => b.Url)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.Updated).First());
        // This device's bookmarks come first in order, then new ones from the other side.
        m.Bookmarks = mine.Bookmarks.Select(b => b.Url).Concat(theirs.Bookmarks.Select(b => b.Url)).Distinct()
            .Select(u => newest[u]).Where(b => !bg.TryGetValue(b.Url, out var at) || b.Updated > at).ToList();
        // Runs only after Logins and Bookmarks are settled, since it tests the final lists.
        m.LoginsGone.RemoveAll(g => m.Logins.Any(l => l.Key == g.Key));   // revived by an edit
        m.BookmarksGone.RemoveAll(g => m.Bookmarks.Any(b => b.Url == g.Key));
        return m;
    }

    // A cheap content fingerprint for "did the merge change anything?" - timestamps are
    // part of it, so a same-item-different-timestamp difference still counts as a change to push.
    public static string Fingerprint(SyncPayload p) => JsonSerializer.Serialize(new
    {
        l = p.Logins.OrderBy(x => x.Key).Select(x => new { x.Key, x.Password, x.Saved }),
        lg = p.LoginsGone.OrderBy(x => x.Key).Select(x => x.Key),
        n = p.NeverSites.OrderBy(x => x),
        ng = p.NeverGone.OrderBy(x => x.Key).Select(x => x.Key),
        b = p.Bookmarks.OrderBy(x => x.Url).Select(x => new { x.Url, x.Title, x.Folder, x.Updated }),
        bg = p.BookmarksGone.OrderBy(x => x.Key).Select(x => x.Key),
        c = p.Contacts.OrderBy(x => x.Id).Select(x => new { x.Id, x.Updated }),
        cg = p.ContactsGone.OrderBy(x => x.Key).Select(x => x.Key),
        pf = p.Profiles.OrderBy(x => x.Id).Select(x => new { x.Id, x.Updated }),
        pfg = p.ProfilesGone.OrderBy(x => x.Key).Select(x => x.Key),
        k = p.Cards.OrderBy(x => x.Id).Select(x => new { x.Id, x.Updated }),
        kg = p.CardsGone.OrderBy(x => x.Key).Select(x => x.Key),
    });

    public static string Seal(SyncPayload p, byte[] key, Wraps wraps)
    {
        // The whole payload is sealed as one JSON document; the wraps travel beside it, outside
        // the sealed part.
        var (nonce, tag, ct) = Vault.Seal(key, JsonSerializer.SerializeToUtf8Bytes(p));
        // Returned as a JSON string; PutAsync sends it as a string field, and GetAsync parses that
        // string back.
        return JsonSerializer.Serialize(new SyncBlob { wraps = wraps, nonce = nonce, tag = tag, ct = ct });
    }

    public static SyncPayload? Open(SyncBlob blob, byte[] key)
    {
        var json = Vault.Open(key, blob.nonce, blob.tag, blob.ct);
        // A null from Vault.Open stays null, which RoundAsync takes as the key not fitting.
        return json is null ? null : JsonSerializer.Deserialize<SyncPayload>(json);
    }

    // GET /api/browser/account/sync -> the stored blob and its version
    public static async Task<Remote> GetAsync(string token, string api = Api)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, api);
        req.Headers.Authorization = new("Bearer", token);
        using var res = await Http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(ErrorOf(body, res));
        using var doc = JsonDocument.Parse(body);
        var j = doc.RootElement;
        // A reply without version throws here rather than pass for version 0.
        var ver = j.GetProperty("version").GetInt32();
        // No blob, or one that isn't a string, such as JSON null, means nothing is stored yet.
        var blob = j.TryGetProperty("blob", out var b) && b.ValueKind == JsonValueKind.String
            ? JsonSerializer.Deserialize<SyncBlob>(b.GetString()!) : null;
        return new Remote(ver, blob);
    }

    // POST { baseVersion, blob } -> new version; null on 409 (lost the race - re-pull)
    public static async Task<int?> PutAsync(string token, int baseVersion, string blob, string api = Api)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, api)
        {
            Content = new StringContent(JsonSerializer.Serialize(new { baseVersion, blob }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new("Bearer", token);
        using var res = await Http.SendAsync(req);
        // Checked before the body is read, since a conflict carries nothing this needs.
        if (res.StatusCode == System.Net.HttpStatusCode.Conflict) return null;
        var body = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(ErrorOf(body, res));
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("version").GetInt32();
    }

    // The server's own "error", else the status: an error page need not be JSON.
    static string ErrorOf(string body, HttpResponseMessage res)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A non-string error makes GetString throw, and the catch turns that into the status
            // message.
            if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { } said) return said;
        }
        catch (Exception) { }
        return $"Sync error {(int)res.StatusCode}";
    }

    // POST .../delete -> wipes the stored vault
    public static async Task DeleteAsync(string token, string api = Api)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, api + "/delete")
        { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new("Bearer", token);
        using var res = await Http.SendAsync(req);
        res.EnsureSuccessStatusCode();
    }

    // One round with conflict handling: if the server holds a blob, open it (with our key,
    // or else with its own unlocker) and merge this device's payload with it, then write the
    // merged result - tombstones keep a delete from being undone by the merge. Nothing on the
    // server means this device's copy is written up as-is.
    public static async Task<(SyncPayload merged, byte[]? key, Wraps? wraps)> RoundAsync(
        string token, SyncPayload mine, byte[]? myKey, Wraps? myWraps, Func<Wraps, byte[]?> unlockRemote,
        string api = Api)
    {
        // Three tries; each lost race re-reads and merges again.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var remote = await GetAsync(token, api);
            // Reset every attempt, so each try starts from this device's own key and wraps.
            var key = myKey; var wraps = myWraps;
            // Each attempt merges this device's own payload, never an earlier attempt's result,
            // against the newest server copy.
            var merged = mine;
            if (remote.blob is not null)
            {
                var theirs = key is null ? null : Open(remote.blob, key);
                if (theirs is null)   // the server's lock opens with ITS unlocker (we're empty, or a newer device reset it)
                {
                    key = unlockRemote(remote.blob.wraps)
                          ?? throw new InvalidOperationException("Sync needs your passphrase (or recovery code) to open your synced copy.");
                    theirs = Open(remote.blob, key) ?? throw new InvalidOperationException("Your synced copy couldn't be opened.");
                    wraps = remote.blob.wraps;
                }
                else if (wraps is null || remote.blob.wraps.at > wraps.at)
                    wraps = remote.blob.wraps;   // a newer device locked the vault - adopt its lock outright

                merged = Merge(mine, theirs);
                // "Did the merge change anything vs the server?" - if it didn't, skip pushing
                // and just settle on the server's own blob (compared content-only).
                if (Fingerprint(merged) == Fingerprint(theirs) &&
                    JsonSerializer.Serialize(wraps) == JsonSerializer.Serialize(remote.blob.wraps))
                    return (merged, key, wraps);   // nothing to push - just settle
            }
            if (key is null || wraps is null)
                throw new InvalidOperationException("Turn on the vault first: sync is locked with your passphrase.");

            // remote.version is the base: if the server moved on since the GET, PutAsync returns
            // null.
            var newv = await PutAsync(token, remote.version, Seal(merged, key, wraps), api);
            if (newv is not null) return (merged, key, wraps);
            // lost a race between our GET and PUT: loop re-reads the newer blob and merges again.
        }
        throw new InvalidOperationException("Sync was busy - it'll try again shortly.");
    }
}
