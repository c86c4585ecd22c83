using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

// Chats' app-wide state, its files and limits; group lists, incoming texts and profile photos.
public partial class MainWindow
{
    static ChatStore? _chats;
    static WebView2? _chatsView;        // the chats page, beside the phone page in _phoneGrid
    static TaskCompletionSource? _chatsLoaded;   // done once the chats page listens
    static bool _chatsShown;
    static string? _openConv, _myPid;
    static DispatcherTimer? _chatTimer, _claudeTimer;
    static bool _chatBusy;
    static int _chatTickCount;
    static long _groupsVersion = -1;    // the group list's version; -1 so the first inbox reads it
    static nint _captureHwnd;           // the window kept out of screenshots, if any

    // Files picked or pasted, waiting to be sent, by token.
    static readonly Dictionary<string, (string Name, byte[] Bytes)> _staged = new();

    // Profile photos by pid; null: the person has none.
    static readonly Dictionary<string, byte[]?> _avatars = new();

    const long FileMax = 100L * 1024 * 1024;

    // Kinds of file that can run code: never saved without a warning, never saved automatically.
    static readonly HashSet<string> Risky = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".appx", ".bat", ".cmd", ".com", ".scr", ".pif", ".cpl", ".dll", ".lnk", ".reg",
        ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar",
        ".docm", ".dotm", ".xlsm", ".xltm", ".pptm", ".iso", ".img", ".vhd",
    };

    static string ChatsFile => Path.Combine(Profile.DataDir, "chats.dat");
    static string ChatMediaDir => Path.Combine(Profile.DataDir, "chatmedia");

    // Uploads of up to 100 MB take longer than the default 100 s.
    static readonly HttpClient BlobHttp = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>My own chats id ("" until the server has said).</summary>
    static string MyPid() => _myPid ?? "";

    /// <summary>Reads my groups again (GET /groups): names, links, roles, members; notes who came and went.
    /// <paramref name="gv"/> is the version the inbox gave, or -2 to read them whatever it is.</summary>
    async Task RefreshGroupsAsync(long gv)
    {
        var r = await ChatsCall("/groups");
        var caseless = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var filter = new GroupFilter { seen = new HashSet<string>() };
        foreach (var g in r.GetProperty("groups").EnumerateArray())
        {
            var c = GroupConv(Str(g, "gid"), Str(g, "name"));
            filter.seen.Add(c.Gid);
            if (Str(g, "name") is { Length: > 0 } name) c.Name = name;
            c.Link = Str(g, "link");
            c.MyRole = Str(g, "myRole");
            c.Invited = Flag(g, "invited");
            if (Flag(g, "left") && !c.Left) AddNote(c, "You're no longer in this group");
            c.Left = Flag(g, "left");
            var now = g.TryGetProperty("members", out var ms) && ms.ValueKind == JsonValueKind.Array
                ? ms.Deserialize<List<GroupMember>>(caseless) ?? new() : new();
            // The first list of a group is not news.
            if (c.Members.Count > 0)
            {
                var change = new MemberChange { c = c, now = now };
                foreach (var x in now.Where(change.IsAdded)) AddNote(c, MemberName(x) + " joined");
                foreach (var o in c.Members.Where(change.IsRemoved)) AddNote(c, MemberName(o) + " left");
            }
            c.Members = now;
        }
        // Groups I still have here that the server no longer lists: I was taken out.
        foreach (var c in Chats().Convs.Where(filter.IsNoLongerListed).ToList())
        {
            c.Left = true;
            AddNote(c, "You're no longer in this group");
        }
        _groupsVersion = r.TryGetProperty("gv", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : gv;
        SaveChats();
        PushChats();
    }

    static string MemberName(GroupMember m) =>
        m.Name.Length > 0 ? m.Name
        : Chats().Convs.FirstOrDefault(c => c.Pid == m.Pid && c.Name.Length > 0)?.Name ?? "Someone";

    /// <summary>Texts that came to my number: the phone service's inbox, collected like the chats one
    /// (GET /text/inbox → texts[{id,from,text,at}], then POST /text/collected).</summary>
    async Task TextTickAsync()
    {
        var inbox = await PhoneCall("/text/inbox");
        if (!inbox.TryGetProperty("texts", out var texts) || texts.ValueKind != JsonValueKind.Array) return;
        var got = new List<string>();
        bool alerted = false;
        foreach (var t in texts.EnumerateArray())
        {
            string id = Str(t, "id");
            got.Add(id);
            string number = AnyNumber(Str(t, "from"));
            if (number.Length == 0) continue;
            var c = TextConv(number);
            if (c.Blocked || c.Msgs.Any(x => x.Id == id)) continue;
            var at = t.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeMilliseconds(a.GetInt64()).LocalDateTime : DateTime.Now;
            var msg = new ChatMsg { Id = id, Text = Str(t, "text"), At = at, From = number };
            c.Msgs.Add(msg);
            if (_openConv == c.Id && PhoneActive() && _chatsShown) continue;   // read as it arrives
            c.Unread++;
            ChatAlert(c, msg);
            alerted = true;
        }
        if (got.Count == 0) return;
        SaveChats();
        await PhoneCall("/text/collected", new { ids = got });
        if (alerted) System.Media.SystemSounds.Asterisk.Play();
        PushChats();
    }

    /// <summary>Answers avatar/&lt;pid&gt; on the chats page with the person's profile photo
    /// (GET /profile/photo?pid=), fetched once; none gives 404.</summary>
    async Task ServeAvatarAsync(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string path)
    {
        var deferral = e.GetDeferral();
        try
        {
            var pid = Uri.UnescapeDataString(path["avatar/".Length..]);
            if (!_avatars.TryGetValue(pid, out var pic))
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ChatsApi + "/profile/photo?pid=" + Uri.EscapeDataString(pid));
                if (AccountToken() is { } token) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var res = await ChatsHttp.SendAsync(req);
                if (res.StatusCode != HttpStatusCode.NotFound && !res.IsSuccessStatusCode) throw new HttpRequestException();
                pic = res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
                _avatars[pid] = pic;                            // offline answers are not kept: they throw above
            }
            e.Response = pic == null
                ? core.Environment.CreateWebResourceResponse(null, 404, "Not found", "")
                : core.Environment.CreateWebResourceResponse(new MemoryStream(pic), 200, "OK", "Content-Type: image/jpeg\nCache-Control: no-store");
        }
        catch { e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not found", ""); }
        finally { deferral.Complete(); }
    }
}
