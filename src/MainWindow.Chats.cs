/*
 * Handles the chat view's file, voice, auto-save and group-picture requests, and runs the
 * background chat sync. The chat store is loaded lazily into one shared static and written back
 * through Protected after each change. A three-second timer polls the server inbox, decrypts each
 * message, files it into a direct or group conversation and acts on control payloads such as
 * deletes and the screenshot switch. It then reports the collected ids back and raises alerts.
 * Outgoing text is capped, shown at once under a local id, then handed to SendPayloadAsync;
 * deletes for everyone travel as a second message that carries a control payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using QRCoder;

#pragma warning disable CS1998
namespace AlnoLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Branches on the message's "t" field; an unknown value does nothing. Every branch that
        /// acts on a chat returns early when conv is null; cancel-staged and the three auto-save
        /// settings branches work without one.
        /// </summary>
        async Task OnChatFilesMessageAsync(JsonElement m, ChatConv? conv)
        {
            var t = Str(m, "t");
            // ---- sending an attachment ----------------------------------------
            if (t == "attach")
            {
                if (conv == null) return;
                var d = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose photos or files to send",
                    Multiselect = true
                };
                if (d.ShowDialog(PhoneOwner()) != true) return;
                var picked = new List<(string, byte[])>();
                // Only the first 10 chosen files are taken. Files larger than FileMax are skipped
                // with a note while the rest still go through, and each accepted file is read
                // whole into memory.
                foreach (var path in d.FileNames.Take(10))
                {
                    var fi = new FileInfo(path);
                    if (fi.Length > FileMax) { PushChatsNote(fi.Name + " is over 100 MB, so it can't be sent."); continue; }
                    picked.Add((fi.Name, await File.ReadAllBytesAsync(path)));
                }
                // send-staged and cancel-staged later take these entries out of _staged by token.
                Stage(picked);
            }
            else if (t == "paste-photo")
            {
                // a picture straight off the clipboard - ctrl+V in the message box.
                if (conv == null) return;
                try
                {
                    // Bad base64 throws here and the catch shows the exception message as a chat
                    // note.
                    byte[] png = Convert.FromBase64String(Str(m, "data"));
                    Stage(new List<(string, byte[])> { (ChatFileName(Str(m, "name")), png) });
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
            }
            else if (t == "send-staged")
            {
                if (conv == null) return;
                // With no "toks" array the list is empty and nothing is sent.
                var toks = m.TryGetProperty("toks", out var ta)
                    ? ta.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
                string cap = Str(m, "caption").Trim();
                // The caption is trimmed first, then cut to 2000 characters.
                if (cap.Length > 2000) cap = cap[..2000];
                // Remove both fetches and drops each entry, so a token repeated in the list is
                // sent only once. The caption rides only on the first token's file.
                for (int i = 0; i < toks.Count; i++)
                    if (_staged.Remove(toks[i], out var one))
                        await SendFileAsync(conv, one.Name, one.Bytes, "file", "", 0, i == 0 ? cap : "");
            }
            else if (t == "cancel-staged")
            {
                // Tokens that are not staged are ignored by Remove.
                if (m.TryGetProperty("toks", out var ta))
                    foreach (var q in ta.EnumerateArray()) _staged.Remove(q.GetString() ?? "");
            }
            else if (t == "voice")
            {
                if (conv == null) return;
                byte[] wav = Convert.FromBase64String(Str(m, "data"));
                // Seconds default to 0 when "secs" is missing or not a number.
                int secs = m.TryGetProperty("secs", out var sc) && sc.ValueKind == JsonValueKind.Number ? sc.GetInt32() : 0;
                PushChatsNote(""); // clear any earlier note
                // Transcription runs on the thread pool so the window stays responsive. Its text
                // is sent with the recording.
                string words = await Task.Run(() => Transcribe(wav));
                // The name uses local time to the minute, with hyphens instead of colons because
                // Windows file names can't contain colons.
                await SendFileAsync(conv, $"Voice note {DateTime.Now:yyyy-MM-dd HH-mm}.wav", wav, "voice", words, secs, "");
            }
            // ---- saving a file ------------------------------------------------
            else if (t == "save")
            {
                if (conv == null) return;
                // A missing message or one without media ends the branch silently.
                var msg = conv.Msgs.FirstOrDefault(x => x.Id == Str(m, "id"));
                if (msg?.Media == null) return;
                // A spreadsheet or a picture cannot do anything to your computer.
                // A program, a script or a file of macros can.
                if (Risky.Contains(Path.GetExtension(msg.Media.Name)))
                {
                    // Only extensions listed in Risky trigger this warning; Path.GetExtension
                    // returns them with the leading dot.
                    var go = MessageBox.Show(PhoneOwner(),
                        $"\"{msg.Media.Name}\" is a kind of file that can harm your computer (a program, script or file with macros). Only save it if you trust the person who sent it and were expecting it.\n\nSave it anyway?",
                        "Careful", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (go != MessageBoxResult.Yes) return;
                }
                var d = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = ChatFileName(msg.Media.Name.Length > 0 ? msg.Media.Name : "file")
                };
                if (d.ShowDialog(PhoneOwner()) != true) return;
                string? saved = SaveToFolder(conv, msg, false, d.FileName);
                // SaveToFolder's null result is the only failure signal shown to the user.
                PushChatsNote(saved != null ? "Saved: " + saved : "Sorry, that file couldn't be saved.");
            }
            // ---- auto-save ----------------------------------------------------
            else if (t == "autosave-get")
            {
                var a = Chats().AutoSave;
                // When no folder has been chosen, the view is shown a default under the user's
                // Downloads folder; that default is not written back to the store.
                _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    t = "autosave",
                    photos = a.Photos, voice = a.Voice, files = a.Files,
                    folder = a.Folder.Length > 0 ? a.Folder : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CyvaVo Chats")
                }));
            }
            else if (t == "autosave")
            {
                var a = Chats().AutoSave;
                a.Photos = Flag(m, "photos"); a.Voice = Flag(m, "voice"); a.Files = Flag(m, "files");
                // Asked records that the user has answered the auto-save question.
                a.Asked = true;
                SaveChats();
            }
            else if (t == "autosave-folder")
            {
                var d = new Microsoft.Win32.OpenFolderDialog { Title = "Where should chat files be saved?" };
                if (d.ShowDialog(PhoneOwner()) == true)
                {
                    Chats().AutoSave.Folder = d.FolderName;
                    SaveChats();
                }
                // Re-enters this method with a built autosave-get so the view gets the current
                // settings even when the dialog was cancelled.
                await OnChatFilesMessageAsync(JsonDocument.Parse(@"{""t"":""autosave-get""}").RootElement, conv);
            }
            else if (t == "autosave-chat")
            {
                if (conv == null) return;
                // OffChats lists chats excluded from auto-save. The Contains check keeps ids from
                // being added twice, and Remove of an absent id does nothing.
                bool on = Flag(m, "on");
                if (on) Chats().AutoSave.OffChats.Remove(conv.Id);
                else if (!Chats().AutoSave.OffChats.Contains(conv.Id)) Chats().AutoSave.OffChats.Add(conv.Id);
                SaveChats();
                PushChats(); // so the switch shows where it is set in this chat
            }
            // ---- group picture ------------------------------------------------
            else if (t == "group-picture")
            {
                // Only group chats, which have a non-empty Gid, can have a picture.
                if (conv == null || conv.Gid.Length == 0) return;
                var d = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose a picture for the group",
                    Filter = "Pictures|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp"
                };
                if (d.ShowDialog(PhoneOwner()) != true) return;
                byte[]? small = SmallPicture(d.FileName);
                if (small == null) { PushChatsNote("Sorry, that picture couldn't be used."); return; }
                // Sent as kind "gpic", which the inbox loop in ChatTickAsync turns into the chat's
                // picture and a note instead of a message.
                await SendFileAsync(conv, "group-picture.jpg", small, "gpic", "", 0, "");
            }
        }

        async Task ShowMyProfileAsync()
        {
            // Awaited first so the chats view has a chance to exist; PushToChats does nothing
            // while the view or its core is null.
            await ShowChatsAsync(null);
            PushToChats(new { t = "myprofile-open" });
        }

        void PushToChats(object o) => _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(o));

        /// <summary>
        /// Loads the store once into _chats. A missing file reads as "{}", and any read or parse
        /// failure leaves an empty store in place.
        /// </summary>
        static ChatStore Chats()
        {
            if (_chats != null) return _chats;
            try
            {
                _chats = JsonSerializer.Deserialize<ChatStore>(Protected.Read(ChatsFile) ?? "{}") ?? new ChatStore();
            }
            catch { _chats = new ChatStore(); }
            return _chats;
        }

        static void SaveChats()
        {
            // Nothing is written if the store was never loaded.
            if (_chats != null) Protected.Write(ChatsFile, JsonSerializer.Serialize(_chats));
        }

        /// <summary>
        /// Blocked chats don't count toward the unread total.
        /// </summary>
        static int ChatUnread() => Chats().Convs.Where(c => !c.Blocked).Sum(c => c.Unread);

        /// <summary>
        /// Sends GET when there is no body and POST with a JSON body otherwise, adding a bearer
        /// token when signed in. The reply is parsed as JSON even on failure, and a non-success
        /// status becomes an exception whose message is the server's "error" text or, for example,
        /// "Error 404".
        /// </summary>
        static async Task<JsonElement> ChatsCall(string path, object? body = null)
        {
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, ChatsApi + path);
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            string? token = AccountToken();
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await ChatsHttp.SendAsync(req);
            // Clone gives an element that stays usable on its own once the parsed document is
            // gone.
            var json = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement.Clone();
            if (!res.IsSuccessStatusCode)
                throw new InvalidOperationException(json.TryGetProperty("error", out var err)
                    ? err.GetString() : $"Error {(int)res.StatusCode}");
            return json;
        }

        void StartChats()
        {
            // Calling this again while the timer exists does nothing.
            if (_chatTimer != null) return;
            _chatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _chatTimer.Tick += async (_, _) =>
            {
                // Each tick is routed to Host and skipped while Host is null.
                var w = Host;
                if (w != null) await w.ChatTickAsync();
            };
            _chatTimer.Start();
        }

        async Task ChatTickAsync()
        {
            // The async tick can fire again while a previous one is still awaiting, so _chatBusy
            // stops runs from overlapping. Without a token nothing is polled.
            if (_chatBusy || AccountToken() == null) return;
            _chatBusy = true;
            try
            {
                await SendDeviceKeyAsync();
                // The own id is fetched from /me only once per run.
                if (_myPid == null) _myPid = Str(await ChatsCall("/me"), "pid");
                var inbox = await ChatsCall("/inbox");
                // Groups are refreshed only when the server's group version differs from the one
                // held.
                if (inbox.TryGetProperty("gv", out var gv) && gv.ValueKind == JsonValueKind.Number && gv.GetInt64() != _groupsVersion)
                    await RefreshGroupsAsync(gv.GetInt64());
                var got = new List<string>();
                var fresh = new List<(ChatConv Conv, ChatMsg Msg)>();
                // One RSA key decrypts the whole batch and is disposed afterwards.
                using (var rsa = CallKey())
                {
                    foreach (var m in inbox.GetProperty("messages").EnumerateArray())
                    {
                        string id = Str(m, "id");
                        // The id is recorded before decryption, so a message that fails to open is
                        // still included in the ids sent to /collected.
                        got.Add(id);
                        string text;
                        try { text = Unlock(rsa, Str(m, "key"), Str(m, "iv"), Str(m, "ct")); }
                        catch (Exception ex) { LogError("Chat message couldn't be opened: " + ex.Message); continue; }
                        bool mine = Flag(m, "mine");
                        string gid = Str(m, "gid");
                        // For own messages the other party is the recipient, otherwise the sender.
                        string who = mine ? Str(m, "to") : Str(m, "from");
                        string whoName = mine ? Str(m, "toName") : Str(m, "fromName");
                        var c = gid.Length > 0 ? GroupConv(gid, Str(m, "groupName")) : ConvFor(who, whoName);
                        // Incoming messages in blocked chats are dropped, but own messages are
                        // still filed.
                        if (c.Blocked && !mine) continue;
                        // A chat is marked as a request only while the user has never sent in it.
                        if (!mine && Flag(m, "request") && c.Msgs.All(x => !x.Mine)) c.Request = true;
                        // Skips ids already held, since an unacknowledged message comes back on
                        // later polls.
                        if (c.Msgs.Any(x => x.Id == id)) continue;
                        var msg = new ChatMsg
                        {
                            Id = id,
                            Mine = mine,
                            Text = ReadText(text),
                            At = DateTimeOffset.FromUnixTimeMilliseconds(m.GetProperty("at").GetInt64()).LocalDateTime,
                            Tick = mine ? "sent" : "",
                            FromName = gid.Length > 0 ? Str(m, "fromName") : "",
                            From = Str(m, "from")
                        };
                        JsonElement payload = default;
                        // Text that is not JSON leaves payload undefined, so isObj is false and
                        // the message is plain text.
                        try { payload = JsonDocument.Parse(text).RootElement.Clone(); } catch { }
                        bool isObj = payload.ValueKind == JsonValueKind.Object;
                        // Control payloads change chat state and are never stored as messages.
                        if (isObj && Str(payload, "x") == "nocap") { c.NoCapture = Flag(payload, "on"); continue; }   // the chat's screenshots switch
                        if (isObj && Str(payload, "x") == "del")
                        {
                            // The target must match by id and by sender: an own message can only
                            // be deleted by an own delete, another's only by its same sender.
                            var gone = c.Msgs.FirstOrDefault(x => x.Id == Str(payload, "id")
                                && (x.Mine ? mine : x.From == Str(m, "from")));
                            if (gone != null) WipeMessage(gone, mine ? "🚫 You deleted this message" : "🚫 This message was deleted");
                            continue;
                        }
                        if (isObj && payload.TryGetProperty("f", out var fileRef))
                        {
                            var media = await FetchMediaAsync(id, fileRef);
                            // On a failed fetch the id is taken out of got, so the message is not
                            // acknowledged and is retried next tick.
                            if (media == null) { got.Remove(id); continue; }
                            if (media.Kind == "gpic")
                            {
                                c.Picture = media;
                                c.PictureMsg = id;
                                AddNote(c, mine ? "You changed the group picture" : Str(m, "fromName") + " changed the group picture");
                                continue;
                            }
                            msg.Media = media;
                        }
                        if (isObj && payload.TryGetProperty("fw", out var fw) && fw.ValueKind == JsonValueKind.Number)
                            msg.Fw = fw.GetInt32();
                        if (isObj) msg.Fk = Str(payload, "fk");
                        c.Msgs.Add(msg);
                        // Only incoming messages raise the unread count, alert and auto-save.
                        if (!mine)
                        {
                            c.Unread++;
                            fresh.Add((c, msg));
                            MaybeAutoSave(c, msg);
                        }
                    }
                }
                if (got.Count > 0)
                {
                    // The store is saved before the server is told the ids were collected, so an
                    // acknowledged message is already on disk.
                    SaveChats();
                    await ChatsCall("/collected", new { ids = got });
                    bool alerted = false;
                    foreach (var (c, msg) in fresh)
                    {
                        // A message in the chat the user has open and can see is marked read; any
                        // other alerts. One sound plays per tick however many alerts were raised.
                        if (_openConv == c.Id && PhoneActive() && _chatsShown) MarkRead(c);
                        else { ChatAlert(c, msg); alerted = true; }
                    }
                    if (alerted) System.Media.SystemSounds.Asterisk.Play();
                    PushChats();
                }
                // With a three-second timer this checks delivery ticks about every 30 seconds.
                if (++_chatTickCount % 10 == 0) await UpdateTicksAsync();
                await ChatHousekeepingAsync();
                await TextTickAsync();
            }
            catch { }
            finally { _chatBusy = false; }
        }

        /// <summary>
        /// Shows a Windows toast when a notifier is available and, independently, a bar on the
        /// active tab. A toast failure is ignored and the bar still appears.
        /// </summary>
        void ChatAlert(ChatConv c, ChatMsg msg)
        {
            string title = c.Request ? "💬 Message request from " + c.Name : "💬 " + c.Name;
            string body = c.Request ? "Open Chats to accept or block." : "New message: open Chats to read it.";
            try
            {
                var notifier = Notifier();
                if (notifier != null)
                {
                    var xml = new Windows.Data.Xml.Dom.XmlDocument();
                    // Chat names come from other users, so they are escaped before being put into
                    // the toast XML.
                    xml.LoadXml($"<toast><visual><binding template=\"ToastGeneric\"><text>{XmlEscape(title)}</text><text>{XmlEscape(body)}</text>"
                        + "<text placement=\"attribution\">Bothy chats</text></binding></visual></toast>");
                    var toast = new Windows.UI.Notifications.ToastNotification(xml);
                    string id = c.Id;
                    toast.Activated += (_, _) =>
                    {
                        // Activated can be raised off the UI thread, so opening the chat is
                        // marshalled back through UiThread.
                        UiThread.BeginInvoke(new Func<Task>(() => (Host ?? this).ShowChatsAsync(id)));
                    };
                    notifier.Show(toast);
                }
            }
            catch { }
            var w = Host ?? this;
            var tab = w._active;
            if (tab != null)
            {
                string cid = c.Id;
                w.ShowBar(tab, "chat", title + ": " + body, new[] { new BarButton("Open", () => w.ShowChatsAsync(cid)) });
            }
        }

        /// <summary>
        /// Returns the "t" field of a JSON payload, so {"t":"hi"} gives "hi"; text that is not JSON
        /// is returned unchanged.
        /// </summary>
        static string ReadText(string payload)
        {
            try { return Str(JsonDocument.Parse(payload).RootElement, "t"); }
            catch { return payload; }
        }

        /// <summary>
        /// A 100-character string becomes its first 90 characters plus "…", 91 in all.
        /// </summary>
        static string Preview(string s) => s.Length <= 90 ? s : s[..90] + "…";

        /// <summary>
        /// Direct chats are keyed by the other party's pid and get id "d-" plus the pid. A
        /// non-empty new name from the server renames the chat.
        /// </summary>
        ChatConv ConvFor(string pid, string name)
        {
            var store = Chats();
            var c = store.Convs.FirstOrDefault(x => x.Pid == pid);
            if (c == null)
            {
                c = new ChatConv { Id = "d-" + pid, Pid = pid, Name = name };
                store.Convs.Add(c);
            }
            else if (name.Length > 0 && name != c.Name) c.Name = name;
            return c;
        }

        /// <summary>
        /// Group chats get id "g-" plus the gid; unlike ConvFor, the name is not updated after
        /// creation.
        /// </summary>
        ChatConv GroupConv(string gid, string name)
        {
            var store = Chats();
            var c = store.Convs.FirstOrDefault(x => x.Gid == gid);
            if (c == null)
            {
                c = new ChatConv { Id = "g-" + gid, Gid = gid, Name = name };
                store.Convs.Add(c);
            }
            return c;
        }

        /// <summary>
        /// Leaves the message as a tombstone: the stored media file is removed, ignoring file
        /// errors, and the text is replaced.
        /// </summary>
        static void WipeMessage(ChatMsg m, string text)
        {
            try { if (File.Exists(MediaPath(m.Id))) File.Delete(MediaPath(m.Id)); } catch { }
            m.Media = null;
            m.Text = text;
            m.Deleted = true;
            m.Fk = "";
        }

        /// <summary>
        /// For media with kind "file", name "a.pdf" and no caption this gives "[file: a.pdf]". The
        /// trim runs before the transcript part is appended.
        /// </summary>
        static string StampText(ChatMsg x) => x.Media == null ? x.Text
            : $"[{x.Media.Kind}: {x.Media.Name}] {x.Media.Caption}".Trim()
              + (x.Media.Words.Length > 0 ? " (said: " + x.Media.Words + ")" : "");

        /// <summary>
        /// Local state, the note and the save happen before sending, so the switch shows at once. A
        /// throwaway message with a local id carries the nocap payload that receivers act on in
        /// ChatTickAsync.
        /// </summary>
        async Task SetNoCaptureAsync(ChatConv c, bool on)
        {
            c.NoCapture = on;
            AddNote(c, "You turned screenshots " + (on ? "off" : "back on") + " in this chat");
            SaveChats();
            PushChats();
            var ghost = new ChatMsg { Id = "local-" + Guid.NewGuid().ToString("N"), Mine = true, At = DateTime.Now };
            await SendPayloadAsync(c, ghost, JsonSerializer.Serialize(new { x = "nocap", on }), "del", Array.Empty<string>());
        }

        static void UpdateCaptureBlock()
        {
            // Only the window hosting the phone grid is protected, and only while chats are shown.
            var win = _chatsShown && PhoneOnShow() && _phoneGrid != null ? Window.GetWindow(_phoneGrid) : null;
            nint h = win == null ? IntPtr.Zero : new WindowInteropHelper(win).Handle;
            // _captureHwnd remembers the protected window, so repeated calls do nothing and the
            // old window is reset to 0 before another is protected. If the call fails,
            // _captureHwnd stays zero and the next call tries again.
            if (h == _captureHwnd) return;
            if (_captureHwnd != IntPtr.Zero) SetWindowDisplayAffinity(_captureHwnd, 0);
            _captureHwnd = IntPtr.Zero;
            // 0x11: leave the window out of screenshots and screen recordings
            if (h != IntPtr.Zero && SetWindowDisplayAffinity(h, 0x11)) _captureHwnd = h;
        }

        async Task DeleteForEveryoneAsync(ChatConv c, ChatMsg m)
        {
            // Only own, undeleted messages with a server id (starting "M", not "local-") can be
            // deleted for everyone.
            if (!m.Mine || m.Deleted || !m.Id.StartsWith("M")) return;
            // The 48-hour limit is measured from the message's local time.
            if (DateTime.Now - m.At > TimeSpan.FromHours(48))
            {
                PushChatsNote("Messages can only be deleted for everyone within 48 hours of sending.");
                return;
            }
            // A failed /unsend is ignored; the delete payload is still sent and the local copy
            // wiped.
            try { await ChatsCall("/unsend", new { id = m.Id }); } catch { }
            var ghost = new ChatMsg { Id = "local-" + Guid.NewGuid().ToString("N"), Mine = true, At = DateTime.Now };
            await SendPayloadAsync(c, ghost, JsonSerializer.Serialize(new { x = "del", id = m.Id }), "del", Array.Empty<string>());
            WipeMessage(m, "🚫 You deleted this message");
            SaveChats();
            PushChats();
        }

        /// <summary>
        /// Notes get "note-" ids and the Note flag so they are told apart from real messages.
        /// </summary>
        static void AddNote(ChatConv c, string text) =>
            c.Msgs.Add(new ChatMsg { Id = "note-" + Guid.NewGuid().ToString("N"), Note = true, Text = text, At = DateTime.Now });

        async Task UpdateTicksAsync()
        {
            // Looks at up to 300 own messages under 31 days old that still show "sent" or
            // "delivered". Their ids are joined into the query string.
            var waiting = Chats().Convs.SelectMany(c => c.Msgs)
                .Where(m => m.Mine && (m.Tick == "sent" || m.Tick == "delivered") && DateTime.Now - m.At < TimeSpan.FromDays(31))
                .Take(300).ToList();
            if (waiting.Count == 0) return;
            var r = await ChatsCall("/ticks?ids=" + string.Join(",", waiting.Select(m => m.Id)));
            bool changed = false;
            foreach (var m in waiting)
            {
                // Ids missing from the reply's "ticks" object keep their current tick.
                if (r.GetProperty("ticks").TryGetProperty(m.Id, out var tk))
                {
                    string? tick = tk.GetString();
                    if (tick != null && tick != m.Tick) { m.Tick = tick; changed = true; }
                }
            }
            if (changed) { SaveChats(); PushChats(); }
        }

        /// <summary>
        /// Each payload gets a fresh 256-bit key and 96-bit nonce. The 16-byte GCM tag is appended
        /// to the ciphertext, and the raw key is returned for wrapping per recipient.
        /// </summary>
        static (string Iv, string Ct, byte[] Key) Lock(string payload)
        {
            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] iv = RandomNumberGenerator.GetBytes(12);
            byte[] plain = Encoding.UTF8.GetBytes(payload);
            byte[] ct = new byte[plain.Length];
            byte[] tag = new byte[16];
            using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, plain, ct, tag);
            return (Convert.ToBase64String(iv), Convert.ToBase64String(ct.Concat(tag).ToArray()), key);
        }

        /// <summary>
        /// Wraps the AES key with the recipient's base64 SubjectPublicKeyInfo RSA key using OAEP
        /// with SHA-256.
        /// </summary>
        static string Wrap(byte[] key, string pub)
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pub), out _);
            return Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256));
        }

        /// <summary>
        /// Reverses Lock: unwraps the key, splits the last 16 bytes off as the tag and decrypts. A
        /// wrong key or altered data throws, which ChatTickAsync logs and skips, and the unwrapped
        /// key is zeroed after use.
        /// </summary>
        static string Unlock(RSA rsa, string wrapped, string iv, string ct)
        {
            byte[] key = rsa.Decrypt(Convert.FromBase64String(wrapped), RSAEncryptionPadding.OaepSHA256);
            byte[] data = Convert.FromBase64String(ct);
            byte[] plain = new byte[data.Length - 16];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(Convert.FromBase64String(iv), data.AsSpan(0, data.Length - 16), data.AsSpan(data.Length - 16), plain);
            CryptographicOperations.ZeroMemory(key);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// Trims, ignores empty text and caps it at 4000 characters. The message is added under a
        /// local id with a "sending" tick and shown before any network call. Replying also clears
        /// the request state, and the {"t": text} payload is the shape ReadText expects.
        /// </summary>
        async Task SendChatAsync(ChatConv c, string text)
        {
            text = text.Trim();
            if (text.Length == 0) return;
            if (text.Length > 4000) text = text[..4000];
            var msg = new ChatMsg
            {
                Id = "local-" + Guid.NewGuid().ToString("N"),
                Mine = true,
                Text = text,
                At = DateTime.Now,
                Tick = "sending"
            };
            c.Msgs.Add(msg);
            c.Request = false;
            SaveChats();
            PushChats();
            await SendPayloadAsync(c, msg, JsonSerializer.Serialize(new { t = text }), "text", Array.Empty<string>());
        }
    }
}
