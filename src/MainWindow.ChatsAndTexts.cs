/*
 * Runs the phone-side features of the main window. It encrypts and sends chat payloads, marks
 * chats read, hosts a second WebView2 for the Chats page, sends SMS texts through the phone
 * service, normalises UK numbers, watches the control port for an assistant connection and keeps
 * contacts in the vault. The Chats page posts web messages to OnChatsMessageAsync on the host
 * window, and this code answers with JSON messages typed "state", "note" and "open". Sends follow
 * one order: the message is shown first, the server is called, then the tick is updated and the
 * chats are saved and pushed again. The page must have finished loading before ShowChatsAsync
 * posts "open".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

public partial class MainWindow : Window
{
    // ---- the Chats page -------------------------------------------------------
    async Task SendPayloadAsync(ChatConv c, ChatMsg msg, string payloadJson, string kind, string[]? blobs = null)
    {
        // Any failure in the whole send marks the message "failed" and is logged and shown, and
        // the chats are still saved and pushed below.
        try
        {
            await SendDeviceKeyAsync();
            // Groups fetch keys by group id and one-to-one chats by person id. The reply needs
            // "devices" and "mine" arrays; if either is missing, GetProperty throws into the
            // catch.
            var keys = c.Gid.Length > 0
                ? await ChatsCall("/groups/keys?gid=" + Uri.EscapeDataString(c.Gid))
                : await ChatsCall("/keys?pid=" + Uri.EscapeDataString(c.Pid));
            // For one-to-one chats, a non-empty name from the key lookup refreshes the
            // conversation name.
            if (c.Gid.Length == 0 && Str(keys, "name") is {Length: >0} nm) c.Name = nm;
            string? dsig = null;
            // Deletions and group-picture changes carry no forward key. Any other payload that
            // parses to a JSON object gets a fresh 32-byte key. dsig is the base64 HMAC-SHA256 of
            // StampText(msg) under that key, and the key is written into the payload as "fk" so it
            // travels encrypted. A non-object payload leaves dsig null.
            if (kind != "del" && kind != "gpic" &&
                JsonNode.Parse(payloadJson) is JsonObject mo)
            {
                var k = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
                msg.Fk = Convert.ToBase64String(k);
                dsig = Convert.ToBase64String(
                    System.Security.Cryptography.HMACSHA256.HashData(k, System.Text.Encoding.UTF8.GetBytes(StampText(msg))));
                mo["fk"] = msg.Fk;
                payloadJson = mo.ToJsonString();
            }
            // Lock returns the nonce, the ciphertext and the symmetric key, which is then wrapped
            // once per device.
            var (nonce, payload, key) = Lock(payloadJson);
            var keysByDevice = new Dictionary<string, string>();
            // The recipient's devices and the sender's own devices ("mine") each get the key
            // wrapped with their public key, keyed by device id. A device id found in both lists
            // keeps the later wrap.
            foreach (var prop in new[] { "devices", "mine" })
                foreach (var d in keys.GetProperty(prop).EnumerateArray())
                    keysByDevice[Str(d, "d")] = Wrap(key, Str(d, "pub"));
            // The plain key is wiped once every wrapped copy exists.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            var sent = c.Gid.Length > 0
                ? await ChatsCall("/gsend", new { gid = c.Gid, kind, payload, nonce, keys = keysByDevice, blobs, dsig })
                : await ChatsCall("/send",
                    new { to = c.Pid, cid = c.Id, kind, payload, nonce, keys = keysByDevice, blobs, dsig });
            // The local id is swapped for the server id, and stored media is renamed to match so
            // it can still be found.
            var oldId = msg.Id;
            msg.Id = Str(sent, "id");
            msg.Tick = "sent";
            if (msg.Media != null) RenameMedia(oldId, msg.Id);
            if (kind == "del")
            {
                // The deletion is the event. Our copy of the message is not.
                c.Msgs.Remove(msg);
            }
            else if (kind == "gpic")
            {
                // A group picture is not kept as a chat message. The conversation points at its
                // media and server id, and a note takes its place.
                c.Msgs.Remove(msg);
                c.Picture = msg.Media;
                c.PictureMsg = msg.Id;
                AddNote(c, "You changed the group picture");
            }
        }
        catch (Exception ex)
        {
            msg.Tick = "failed";
            LogError("Chat send: " + ex.Message);
            PushChatsNote(ex.Message);
        }
        // Runs after success or failure alike, so the page shows either "sent" or "failed".
        SaveChats();
        PushChats();
    }
    void MarkRead(ChatConv c)
    {
        // Only the last 200 received ids are acknowledged.
        var acked = c.Msgs.Where(m => !m.Mine && m.Id.StartsWith("M"))
                     .Select(m => m.Id).TakeLast(200).ToList();
        // Nothing unread and nothing to acknowledge means no save and no push.
        if (c.Unread == 0 && acked.Count == 0) return;
        c.Unread = 0;
        SaveChats();
        // Unread is cleared locally either way. The receipt goes out only with read ticks on and
        // outside message requests. It is fire-and-forget, and ContinueWith drops the outcome.
        if (Chats().ReadTicks && !c.Request && acked.Count > 0)
            ChatsCall("/read", new { acked }).ContinueWith(_ => { });
        PushPhoneBadge();
    }

    // ---- Chats, Calls and Texts: the phone tabs, over a second view ------------

    async Task EnsureChatsViewAsync()
    {
        if (_chatsLoaded != null) { await _chatsLoaded.Task; return; }   // made or being made: wait until its page listens
        // Nothing is done when the view exists or the phone grid or phone view is not yet there.
        if (_chatsView != null || _phoneGrid == null || _phoneView == null) return;
        // The completion source is stored before any await, so a second caller during creation
        // waits on the same task instead of making a second view.
        var loaded = _chatsLoaded = new TaskCompletionSource();
        var w = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Collapsed };
        _phoneGrid.Children.Add(w);
        try { await w.EnsureCoreWebView2Async(await GetEnvironmentAsync()); }
        catch { _chatsLoaded = null; loaded.TrySetCanceled(); throw; }   // made afresh next time
        var core = w.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Only the microphone is granted, and only to pages under StartUrl; every other permission
        // request is denied.
        core.PermissionRequested += (_, e) =>
            e.State = e.Uri.StartsWith(MainWindow.StartUrl) && e.PermissionKind == CoreWebView2PermissionKind.Microphone
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
        // Requests to this host are answered locally and never reach the network.
        core.AddWebResourceRequestedFilter("https://start.cyvavo/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            // Chat media and staged files are served here, and avatars by the host window (or this
            // one when there is no host).
            if (path.StartsWith("chatmedia/") || path.StartsWith("staged/")) { ServeChatMedia(core, e, path); return; }
            if (path.StartsWith("avatar/")) { var h = Host ?? this; _ = h.ServeAvatarAsync(core, e, path); return; }

            // Only chats.html and the logo come from embedded resources; any other path gets a
            // 404. The content type depends only on a .png ending.
            var source = path is "chats.html" or "cyvavo-logo.png"
                ? typeof(MainWindow).Assembly.GetManifestResourceStream(path) : null;
            e.Response = source == null ? core.Environment.CreateWebResourceResponse(null, 404, "Not found", "")
                : core.Environment.CreateWebResourceResponse(source, 200, "OK", "Content-Type: " + (path.EndsWith(".png") ? "image/png" : "text/html; charset=utf-8") + "\nCache-Control: no-store");
        };
        core.NavigationStarting += (_, e) =>
        {
            // Navigation away from StartUrl is cancelled. http(s) links open as a new tab in the
            // host window if there is one, and other schemes are dropped.
            if (!e.Uri.StartsWith(MainWindow.StartUrl))
            {
                e.Cancel = true;
                var h = Host; if (h != null && e.Uri.StartsWith("http")) _ = h.NewTabAsync(e.Uri, false);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            // Popups never open their own window; they follow the same rule as navigations.
            e.Handled = true;
            var h = Host; if (h != null && e.Uri.StartsWith("http")) _ = h.NewTabAsync(e.Uri, false);
        };
        core.WebMessageReceived += (_, e) =>
        {
            // Messages are handled only when they come from StartUrl.
            if (e.Source.StartsWith(MainWindow.StartUrl))
                _ = (Host ?? this).OnChatsMessageAsync(e.TryGetWebMessageAsString());
        };
        // The page has to be listening before ShowChatsAsync posts the chat to open.
        core.NavigationCompleted += (_, _) => loaded.TrySetResult();
        core.Navigate(MainWindow.StartUrl + "chats.html");
        // The view is recorded before loading finishes; callers arriving now wait at the
        // _chatsLoaded check above.
        _chatsView = w;
        await loaded.Task;
    }

    async Task ShowChatsAsync(string? openConv = null)
    {
        ShowPhone(false);
        await EnsureChatsViewAsync();
        // Returns when no view could be made, such as before the phone grid exists.
        if (_chatsView == null || _phoneView == null) return;
        _chatsView.Visibility = Visibility.Visible;
        _phoneView.Visibility = Visibility.Collapsed;
        _chatsShown = true;
        UpdateCaptureBlock();
        ShowPhone(false);
        // Posted only once the page has loaded, so the page can receive the conversation to open.
        if (openConv != null)
            _chatsView.CoreWebView2?.PostWebMessageAsJson(
                JsonSerializer.Serialize(new { type = "open", id = openConv }));
        PushChats();
    }

    /// <summary>Switch the phone page to one of its tabs, hiding Chats.</summary>
    void ShowPhoneTab(string? tab)
    {
        if (_chatsView != null) _chatsView.Visibility = Visibility.Collapsed;
        if (_phoneView != null)
        {
            _phoneView.Visibility = Visibility.Visible;
            // The tab name is JSON-serialised so it becomes a quoted, escaped script string. The
            // script calls ptTab only if the page defines it.
            if (tab != null) _phoneView.CoreWebView2?.ExecuteScriptAsync("window.ptTab && window.ptTab(" + JsonSerializer.Serialize(tab) + ")");
        }
        _chatsShown = false;
        // With no open conversation, the next state push carries conv as null.
        _openConv = null;
        UpdateCaptureBlock();
    }

    void PushChats()
    {
        // The badge and capture block refresh even when the Chats view does not exist yet.
        PushPhoneBadge();
        UpdateCaptureBlock();
        var core = _chatsView?.CoreWebView2;
        if (core == null) return;
        // For example, a 100-character text becomes its first 80 characters plus "…".
        static string Preview(string t) => t.Length > 80 ? t[..80] + "…" : t;
        // Blocked conversations are hidden and the most recent comes first. A last message of
        // one's own is previewed with "You: ".
        var convs = Chats().Convs.Where(c => !c.Blocked).OrderByDescending(c => c.Last)
            .Select(c => new { id = c.Id, pid = c.Pid, name = c.Name, phone = c.Phone.Length > 0, request = c.Request, unread = c.Unread, group = c.Gid.Length > 0, invited = c.Invited, left = c.Left, pic = c.PictureMsg, last = c.Msgs.Count > 0 ? (c.Msgs[^1].Mine ? "You: " : "") + Preview(c.Msgs[^1].Text) : "", at = c.Last });
        ChatConv? open = _openConv is null ? null : Chats().Convs.FirstOrDefault(c => c.Id == _openConv);
        // Contacts are one-to-one chats that are not texts, not blocked and not requests. Only the
        // last 200 messages are sent. A message is deletable if it is one's own, not deleted, has
        // a server "M" id and is under 48 hours old by the local clock: 47 hours yes, 49 hours no.
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "state", convs, readTicks = Chats().ReadTicks, me = _myPid,
            contacts = Chats().Convs.Where(c => c.Gid.Length == 0 && c.Phone.Length == 0 && !c.Blocked && !c.Request)
                          .Select(c => new { pid = c.Pid, name = c.Name }),
            conv = open == null ? null : new
            {
                id = open.Id, pid = open.Pid, name = open.Name, phone = open.Phone.Length > 0, nphone = NiceNumber(open.Phone), request = open.Request,
                group = open.Gid.Length > 0, invited = open.Invited, left = open.Left, myRole = open.MyRole,
                link = open.Link, members = open.Members, pic = open.PictureMsg, noCapture = open.NoCapture, autoSave = !Chats().AutoSave.OffChats.Contains(open.Id),
                messages = open.Msgs.TakeLast(200).Select(m => new { id = m.Id, mine = m.Mine, text = m.Text, at = m.At, tick = m.Tick, name = m.FromName, note = m.Note, deleted = m.Deleted, from = m.From, fw = m.Fw, deletable = m.Mine && !m.Deleted && m.Id.StartsWith("M") && DateTime.Now - m.At < TimeSpan.FromHours(48),
                    media = m.Media is null ? null : new { kind = m.Media.Kind, name = m.Media.Name, size = m.Media.Size, words = m.Media.Words, seconds = m.Media.Seconds, missing = m.Media.Missing, mime = m.Media.Mime, cap = m.Media.Caption }
                })
            }
        }));
    }

    /// <summary>Open Chats and start a conversation from a chat code.</summary>
    async Task ChatWithCodeAsync(string code)
    {
        await ShowChatsAsync();
        // The code goes through the same handler the page uses, as a "new" message, once the view
        // is ready.
        await (Host ?? this).OnChatsMessageAsync(JsonSerializer.Serialize(new { t = "new", code }));
    }

    void PushChatsNote(string note)
    {
        _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "note", note }));
    }

    void PushPhoneBadge()
    {
        _phoneView?.CoreWebView2?.PostWebMessageAsJson(
            JsonSerializer.Serialize(new { type = "chat-unread", n = ChatUnread() }));
        UpdateCallsBadge();
        // When nothing is unread, the chat bar is cleared on the active tab of every window.
        if (ChatUnread() == 0)
            foreach (var win in _windows) { var a = win._active; if (a != null) win.ClearBar(a, "chat"); }
    }

    // ---- texts: SMS through the phone service ----------------------------------

    static async Task<JsonElement> PhoneCall(string path, object? body = null)
    {
        // Requests without a body go as GET, and requests with a body as POST with a JSON body.
        using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
            "https://api.landanor.com/api/browser/phone" + path);
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (AccountToken() is { } token)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await ChatsHttp.SendAsync(req);
        // The body is parsed as JSON before the status check, so a non-JSON reply throws a JSON
        // error. Clone keeps the root usable on its own.
        var json = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
        // The message comes from the reply's "error" property, or else reads like "Error 500".
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(json.TryGetProperty("error", out var err) ? err.GetString() : $"Error {(int)res.StatusCode}");
        return json;
    }

    /// <summary>A UK mobile number in E.164 form, or null if it is not one.</summary>
    internal static string? TextNumber(string? s)
    {
        // Everything but digits and "+" is stripped. For example, "07700 900123" becomes
        // "07700900123" (11 digits), which returns "+447700900123". A landline such as "020 7946
        // 0000" returns null.
        s = new string((s ?? "").Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
        if (s.Length == 11 && s.StartsWith("07")) return "+44" + s[1..];
        if (s.Length == 13 && s.StartsWith("+447")) return s;
        if (s.Length == 12 && s.StartsWith("447")) return "+" + s;
        return null;
    }

    static string AnyNumber(string? s)
    {
        s = new string((s ?? "").Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
        // The order matters: "44" is tried before "00", and "00" before "0". For example, "0044 20
        // 7946 0000" and "020 7946 0000" both give "+442079460000". Digits with no "+", "44" or
        // "0" at the start come back unchanged.
        if (s.StartsWith("+")) return s;
        if (s.StartsWith("44")) return "+" + s;
        if (s.StartsWith("00")) return "+" + s[2..];   // the international prefix, as in 0044
        if (s.StartsWith("0")) return "+44" + s[1..];
        return s;
    }

    internal static string NiceNumber(string e164)
    {
        // Only UK mobiles in E.164 form are reformatted: "+447700900123" becomes "07700 900123".
        // Everything else comes back as given.
        if (e164.Length != 13 || !e164.StartsWith("+447")) return e164;
        return "0" + e164.Substring(3, 4) + " " + e164[7..];
    }

    static string NameForNumber(string number)
    {
        // The first contact whose mobile, home or work number normalises to the given number wins,
        // so the number must already be in AnyNumber form.
        foreach (var c in _contactsCache)
            foreach (var n in new[] { c.Mobile, c.Home, c.Work })
                if (n.Length > 0 && AnyNumber(n) == number) return c.Name;
        return NiceNumber(number);
    }

    ChatConv TextConv(string number)
    {
        var store = Chats();
        // One conversation per phone number; a new one gets the id "s-" plus the number.
        var conv = store.Convs.FirstOrDefault(x => x.Phone == number);
        if (conv == null)
        {
            conv = new ChatConv { Id = "s-" + number, Phone = number, Name = NameForNumber(number) };
            store.Convs.Add(conv);
        }
        else
        {
            var name = NameForNumber(number);
            // The name changes only when a contact name is found and differs, so a known name is
            // not replaced by the bare number.
            if (name != conv.Name && name != NiceNumber(number)) conv.Name = name;
        }
        return conv;
    }

    async Task SendTextAsync(ChatConv c, string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        // A "local-" id marks the message as unconfirmed. It is saved and shown as "sending"
        // before the request, so it stays visible even if sending fails.
        var msg = new ChatMsg { Id = "local-" + Guid.NewGuid().ToString("N"), Mine = true, Text = text,
                                At = DateTime.Now, Tick = "sending" };
        c.Msgs.Add(msg);
        SaveChats();
        PushChats();
        try
        {
            var sent = await PhoneCall("/text/send", new { to = c.Phone, text });
            msg.Id = Str(sent, "id");
            msg.Tick = "sent";
        }
        catch (Exception ex)
        {
            msg.Tick = "failed";
            PushChatsNote(ex.Message);
        }
        SaveChats();
        PushChats();
    }

    async Task TextNumberAsync(string number)
    {
        var e164 = TextNumber(number);
        if (e164 == null)
        {
            await ShowChatsAsync();
            PushChatsNote("Texts can only go to UK mobile numbers (starting 07).");
            return;
        }
        var conv = TextConv(e164);
        // A blocked conversation is unblocked, since PushChats hides blocked ones.
        conv.Blocked = false;
        SaveChats();
        await ShowChatsAsync(conv.Id);
    }

    // ---- the assistant badge: lit while something holds the control port ------

    static int ControlPort => Profile.Demo ? 9223 : 9222;

    static void StartClaudeWatch()
    {
        // Polls every 2 seconds on the dispatcher and applies the result to every window.
        _claudeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _claudeTimer.Tick += (_, _) =>
        {
            bool on = ClaudeIsConnected();
            foreach (var win in _windows) win.ShowClaudeBadge(on);
        };
        _claudeTimer.Start();
    }

    static bool ClaudeIsConnected()
    {
        try
        {
            // Connected means any established TCP connection on the control port (9223 in the demo
            // profile, otherwise 9222). Failing to read the table counts as not connected.
            return System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Any(c => c.LocalEndPoint.Port == ControlPort && c.State == System.Net.NetworkInformation.TcpState.Established);
        }
        catch { return false; }
    }

    void ShowClaudeBadge(bool on)
    {
        ClaudeBadge.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The VPN name is added to the text whenever a VPN is set.
        ClaudeBadgeText.Text = _vpn == null ? "🤖 Claude connected" : "🤖 Claude connected (VPN: " + _vpn.Name + ")";
    }

    // ---- contacts: one set, shared by every device and the phone ----------------

    List<Contact> ContactList() =>
        _contactsCache.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    void SendContacts(CoreWebView2 core, string? note = null)
    {
        // locked tells the page the vault is not open.
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new
            { type = "contacts", contacts = ContactList(), locked = Vault.Data == null, note }));
    }

    void SaveContact(Contact c)
    {
        var data = Vault.Data;
        // Nothing is saved while the vault is locked.
        if (data == null) return;
        // Field limits are name 80, numbers 30, code 20 (upper-cased) and note 300.
        c.Name = Clean(c.Name, 80);
        c.Mobile = Clean(c.Mobile, 30);
        c.Home = Clean(c.Home, 30);
        c.Work = Clean(c.Work, 30);
        c.Code = Clean(c.Code, 20).ToUpperInvariant();
        c.Note = Clean(c.Note, 300);
        if (string.IsNullOrWhiteSpace(c.Id)) c.Id = Guid.NewGuid().ToString("N");
        c.Updated = DateTime.Now;
        // The entry with the same id is replaced, and its deletion record is dropped so a re-saved
        // contact is not treated as deleted.
        data.Contacts.RemoveAll(x => x.Id == c.Id);
        data.ContactsGone.RemoveAll(g => g.Key == c.Id);
        data.Contacts.Add(c);
        Vault.Save();
    }

    void DeleteContact(string id)
    {
        var data = Vault.Data;
        if (data == null) return;
        // A deletion record with its time is added, and the vault saved, only when something was
        // actually removed.
        if (data.Contacts.RemoveAll(x => x.Id == id) > 0)
        {
            data.ContactsGone.Add(new Gone { Key = id, At = DateTime.Now });
            Vault.Save();
        }
    }

    static string Clean(string? s, int max)
    {
        // Control characters U+0000 to U+001F, newlines and tabs included, become spaces, and the
        // text is trimmed before cutting. With max 5, "Ann\nLee " becomes "Ann Lee" and then "Ann
        // L".
        var t = System.Text.RegularExpressions.Regex.Replace(s ?? "", "[\\u0000-\\u001f]", " ").Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>Import contacts from a vCard or CSV file. Returns how many were
    /// added, or -1 if no file was chosen.</summary>
    int ImportContacts()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Contacts (*.vcf;*.csv)|*.vcf;*.csv",
            Title = "Choose a contacts file"
        };
        // -1 tells a cancelled dialog apart from a file that added 0 contacts.
        if (dlg.ShowDialog(PhoneOwner()) != true) return -1;
        string text = File.ReadAllText(dlg.FileName);
        // A .csv ending in any case goes to the CSV parser; every other file is read as vCard.
        var found = dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? ContactsFromCsv(text) : ContactsFromVcf(text);
        var existing = ContactList();
        int added = 0;
        foreach (var c in found)
        {
            // Entries with no name or no number at all are skipped.
            if (string.IsNullOrWhiteSpace(c.Name) || (c.Mobile + c.Home + c.Work).Length == 0) continue;
            // A duplicate has the same name ignoring case and the same mobile and home numbers;
            // work numbers are not compared. Imported values are compared before SaveContact
            // cleans them.
            if (existing.Any(h => h.Name.Equals(c.Name, StringComparison.CurrentCultureIgnoreCase)
                                  && h.Mobile == c.Mobile && h.Home == c.Home)) continue;
            SaveContact(c);
            existing.Add(c);   // listed twice in the file: added once
            added++;
        }
        return added;
    }
}
