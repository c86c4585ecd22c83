using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;

namespace AlnoLio;

public partial class MainWindow
{
    /// <summary>A message from the chats page into the window.</summary>
    private async Task OnChatsMessageAsync(string json)
    {
        JsonElement m;
        // Clone gives an element that does not depend on the parsed document. Anything that is not
        // valid JSON is dropped without a word back to the page.
        try { m = JsonDocument.Parse(json).RootElement.Clone(); }
        catch { return; }
        // Null when the message has no "conv" or no conversation has that id. Every case guarded
        // by "when conv != null" is then skipped, and since the switch has no default, nothing
        // happens.
        var conv = Chats().Convs.FirstOrDefault(x => x.Id == Str(m, "conv"));

        switch (Str(m, "t"))
        {
            // Clears _openConv when the id matched nothing, so the page ends up showing no
            // conversation.
            case "open":   // a chat was opened, so it is read
                _openConv = conv?.Id;
                if (conv != null) MarkRead(conv);
                PushChats();
                break;

            case "close":
                _openConv = null;
                PushChats();
                break;

            case "send" when conv != null:
                _openConv = conv.Id;
                // A conversation with a phone number is a text thread and goes out as a text; any
                // other goes through the chat service.
                if (conv.Phone.Length > 0)
                    await SendTextAsync(conv, Str(m, "text"));
                else
                    await SendChatAsync(conv, Str(m, "text"));
                break;

            case "text-new":
                // A null from TextNumber means the number is refused, so the page gets a note and
                // no conversation is made or opened.
                var num = TextNumber(Str(m, "number"));
                if (num is null) { PushChatsNote("Texts can only go to UK mobile numbers (starting 07)."); break; }
                var tc = TextConv(num);
                // Starting a text to a number clears any earlier block on that conversation.
                tc.Blocked = false;
                SaveChats();
                _openConv = tc.Id;
                PushChats();
                break;

            case "new":   // got a pairing code from the phone
                try
                {
	                // The code is escaped into the query string. Any failure, from the network or
	                // from a wrong code, is shown to the user as a note with the exception's
	                // message.
	                var got = await ChatsCall("/keys?code=" + Uri.EscapeDataString(Str(m, "code")));
	                var cv = ConvFor(Str(got, "pid"), Str(got, "name"));
	                cv.Blocked = false;
	                SaveChats();
	                _openConv = cv.Id;
	                PushChats();
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;

            case "accept" when conv != null:
                conv.Request = false;       // accepted, so it is no longer a request
                SaveChats();
                // The local change is saved before the call, and a failed call is ignored, so the
                // chat stays accepted on this device either way.
                try { await ChatsCall("/accept", new { pid = conv.Pid }); } catch { }
                MarkRead(conv);
                PushChats();
                break;

            case "block" when conv != null:
                conv.Blocked   = true;
                conv.Unread    = 0;
                // The block is saved locally first; the remote side is told after, and a failure
                // there is swallowed.
                SaveChats();
                if (conv.Phone.Length > 0)
                    // a texter is blocked by their number on the phone
                    try { await PhoneCall("/text/block", new { number = conv.Phone, on = true }); conv.BlockSent = true; SaveChats(); }
                    catch { }
                else
                    try { await ChatsCall("/block", new { pid = conv.Pid }); } catch { }
                _openConv = null;
                PushChats();
                break;

            case "delete" when conv != null:
                Chats().Convs.Remove(conv);
                SaveChats();
                _openConv = null;
                PushChats();
                break;

            case "nocapture" when conv != null:   // the chat's screenshots switch
                await SetNoCaptureAsync(conv, Flag(m, "on"));
                break;

            case "read-ticks":  // the read ticks switch
                Chats().ReadTicks = Flag(m, "on");
                SaveChats();
                PushChats();
                break;

            case "tab":         // shows the asked-for tab on the phone page
                ShowPhoneTab(Str(m, "tab"));
                break;

            case "backup-get":
            case "backup-now":
            case "backup-on":
            case "backup-delete":
            case "backup-restore":
            case "keep-for":
                await OnChatBackupMessageAsync(m);
                break;

            case "myprofile-get":
            case "myprofile-save":
            case "myprofile-photo":
            case "myprofile-photo-delete":
            case "profile-get":
            case "save-contact":
            case "chat-pid":
            case "ring-code":
                await OnProfileMessageAsync(m);
                break;

            // This case must stay above the other "report" case, because that one's guard also
            // matches text conversations.
            case "report" when conv?.Phone.Length > 0:   // a scam text, to CyvaVo, and, if ticked, block them too
            {
                // the last messages up to the one reported, at most 20
                var all = conv.Msgs.Where(x => !x.Note && !x.Deleted).ToList();
                var upto = Str(m, "upto");
                // With no "upto", the last message is used; an unknown id gives -1 from FindIndex
                // and also falls back to the last. For 30 messages with "upto" at index 24,
                // Take(25) then TakeLast(20) sends indices 5 to 24. With no messages, i is -1,
                // Take(0) gives an empty list.
                var i = upto.Length > 0 ? all.FindIndex(x => x.Id == upto) : all.Count - 1;
                if (i < 0) i = all.Count - 1;
                var list = all.Take(i + 1).TakeLast(20)
                    .Select(x => new { at = new DateTimeOffset(x.At).ToUnixTimeMilliseconds(), text = x.Text, mine = x.Mine })
                    .ToList();
                var blk = Flag(m, "block");
                try
                {
	                var got = await PhoneCall("/text/report", new { number = conv.Phone, reason = Str(m, "reason"), note = Str(m, "note"), messages = list, block = blk });
	                // The local block happens only after the report call returns; if it throws,
	                // nothing changes and the error becomes a note.
	                if (blk) { conv.Blocked = true; conv.BlockSent = true; conv.Unread = 0; _openConv = null; }
	                SaveChats();
	                PushChats();
	                // tell the page the report went through, with what it needs to show
	                if (_chatsView?.CoreWebView2 != null)
	                    _chatsView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new {
	                        t = "scam-reported", sender = Str(got, "sender"), convName = conv.Name, blocked = blk,
	                        everyone = got.TryGetProperty("everyone", out var ev) && ev.ValueKind == JsonValueKind.True,
	                        qr = Str(got, "qr"), link7726 = Str(got, "link7726")
	                    }));
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;
            }

            case "report" when conv != null:
            {
                // the last messages of the conversation up to the one reported, at most 20
                var all = conv.Msgs.Where(x => !x.Note).ToList();
                var upto = Str(m, "upto");
                var i = upto.Length > 0 ? all.FindIndex(x => x.Id == upto) : all.Count - 1;
                if (i < 0) i = all.Count - 1;
                var list = all.Take(i + 1).TakeLast(20)
                    .Select(x => new { pid = x.Mine ? MyPid() : x.From, at = new DateTimeOffset(x.At).ToUnixTimeMilliseconds(), text = x.Text, w = x.Media?.Words, sha = x.Media?.Sha })
                    .ToList();
                // A pid sent by the page wins. Otherwise a one-to-one chat reports its own pid,
                // while a group with no chosen person reports no pid and only its gid.
                var target = Str(m, "pid").Length > 0 ? Str(m, "pid") : conv.Gid.Length == 0 ? conv.Pid : "";
                try
                {
	                await ChatsCall("/report", new { pid = target.Length > 0 ? target : null, gid = conv.Gid.Length > 0 ? conv.Gid : null, reason = Str(m, "reason"), note = Str(m, "note"), block = Flag(m, "block"), messages = list });
	                // The block flag still goes to the service for groups, but only a one-to-one
	                // chat is blocked on this device.
	                if (Flag(m, "block") && conv.Gid.Length == 0)    // a person is blocked along with the report
	                {
	                    conv.Blocked = true;
	                    conv.Unread  = 0;
	                    SaveChats();
	                    _openConv = null;
	                }
	                PushChatsNote("Thank you. CyvaVo has your report and will look at it." + (Flag(m, "block") && conv.Gid.Length == 0 ? " They're blocked too." : ""));
	                PushChats();
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;
            }

            case "forward" when conv != null && conv.Msgs.FirstOrDefault(x => x.Id == Str(m, "msg")) is { } fwd && !fwd.Deleted:
            {
	                // At most five targets are taken; without "convs" the list is empty and the
	                // note reads "Forwarded to 0 chats."
	                var chosen = m.TryGetProperty("convs", out var convIds) ? convIds.EnumerateArray().Select(x => x.GetString() ?? "").Take(5).ToList() : new List<string>();
	                // For example, forwarding a message whose Fw is 2 sends it with 3.
	                var forwards = fwd.Fw + 1;   // a forward of a forward gets a larger count
	                int sent = 0;
	                foreach (var tid in chosen)
	                {
	                    // Unknown ids and chats that are blocked, left, only invited or text
	                    // threads are skipped silently and not counted.
	                    var to = Chats().Convs.FirstOrDefault(x => x.Id == tid && !x.Blocked && !x.Left && !x.Invited && x.Phone.Length == 0);
	                    if (to is null) continue;
	                    if (fwd.Media is { } am)
	                    {
	                        // Media is read back from its stored file; if OpenMedia gives null,
	                        // that target is skipped and not counted.
	                        var mbytes = OpenMedia(fwd);
	                        if (mbytes is not null) { await SendFileAsync(to, am.Name, mbytes, am.Kind, am.Words, am.Seconds, am.Caption, forwards); sent++; }
	                        continue;
	                    }
	                    // The message is added and pushed before sending, so the page shows it at
	                    // once with a "sending" tick under a temporary local id.
	                    var loc = new ChatMsg { Id = "local-" + Guid.NewGuid().ToString("N"), Mine = true, Text = fwd.Text, At = DateTime.Now, Tick = "sending", Fw = forwards };
	                    to.Msgs.Add(loc);
	                    SaveChats();
	                    PushChats();
	                    await SendPayloadAsync(to, loc, JsonSerializer.Serialize(new { t = fwd.Text, fw = forwards }), "text");
	                    sent++;
	                }
	                PushChatsNote($"Forwarded to {sent} chat{(sent == 1 ? "" : "s")}.");
                break;
            }

            case "delete-me" when conv != null && conv.Msgs.FirstOrDefault(x => x.Id == Str(m, "msg")) is { } gone:
                // its media file goes too
                try { if (File.Exists(MediaPath(gone.Id))) File.Delete(MediaPath(gone.Id)); } catch { }
                conv.Msgs.Remove(gone);
                SaveChats();
                PushChats();
                break;

            case "delete-all" when conv != null && conv.Msgs.FirstOrDefault(x => x.Id == Str(m, "msg")) is { } mine:
                await DeleteForEveryoneAsync(conv, mine);
                break;

            // everything to do with sharing and saving files lives with those, not with this
            case "voice":
            case "attach":
            case "save":
            case "autosave":
            case "autosave-folder":
            case "cancel-staged":
            case "send-staged":
            case "paste-photo":
            case "autosave-get":
            case "autosave-chat":
            case "group-picture":
                // conv may be null here; the file handler gets it as is.
                await OnChatFilesMessageAsync(m, conv);
                break;

            case "new-group":
                try
                {
                    // Without "pids" the group is created with no one else in it.
                    var pids = m.TryGetProperty("pids", out var np) ? np.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : Array.Empty<string>();
                    var made = await ChatsCall("/groups/create", new { name = Str(m, "name"), pids });
                    // GetProperty throws when the reply lacks "group" or "added"; that is caught
                    // below and shown as a note.
                    var gc = GroupConv(Str(made.GetProperty("group"), "gid"), Str(made.GetProperty("group"), "name"));
                    // Only entries whose state is "invited" are counted. With 2 such entries the
                    // note reads "You made this group. 2 people have been sent an invitation."
                    var invited = made.GetProperty("added").EnumerateArray().Count(x => Str(x, "state") == "invited");
                    AddNote(gc, "You made this group" + (invited > 0 ? $". {invited} {(invited == 1 ? "person has" : "people have")} been sent an invitation." : "."));
                    await RefreshGroupsAsync(-2);
                    _openConv = gc.Id;
                    PushChats();
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;

            case "join":
                try
                {
                    var joined = await ChatsCall("/groups/join", new { link = Str(m, "link") });
                    var jgid = Str(joined.GetProperty("group"), "gid");
                    await RefreshGroupsAsync(-2);
                    // The open conversation is set by building the id from the gid with a "g-"
                    // prefix, so this relies on group conversations using that id form after the
                    // refresh.
                    _openConv = "g-" + jgid;
                    PushChats();
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;

            case "group" when conv != null && conv.Gid.Length > 0:
                try
                {
                    var act = Str(m, "act");
                    // The body carries the gid plus only those fields the page actually sent, and
                    // the action name becomes the end of the path.
                    var body = new Dictionary<string, object?> { ["gid"] = conv.Gid };
                    if (m.TryGetProperty("pid", out var gp)) body["pid"] = gp.GetString();
                    if (m.TryGetProperty("pids", out var gps)) body["pids"] = gps.EnumerateArray().Select(x => x.GetString()).ToArray();
                    // Any value other than JSON true becomes false.
                    if (m.TryGetProperty("on", out var gon)) body["on"] = gon.ValueKind == JsonValueKind.True;
                    if (m.TryGetProperty("name", out var gn)) body["name"] = gn.GetString();
                    await ChatsCall("/groups/" + act, body);
                    // Local state changes only after the service call succeeds.
                    if (act is "leave" or "decline")
                    {
                        conv.Left    = true;
                        conv.Invited = false;
                        AddNote(conv, act == "leave" ? "You left this group" : "You declined the invitation");
                        // A declined invitation is then dropped from the list altogether, note
                        // included; a left group stays with its note.
                        if (act == "decline") Chats().Convs.Remove(conv);
                    }
                    await RefreshGroupsAsync(-2);
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;

            case "settings":    // who may add us to groups
                try
                {
	                await ChatsCall("/settings", new { groupAdds = Str(m, "groupAdds") });
                }
                catch (Exception ex) { PushChatsNote(ex.Message); }
                break;

            case "settings-get":    // this device's view of the switch
                try
                {
	                // A failure here is ignored, so the page just gets no settings message.
	                var gs = await ChatsCall("/settings");
	                _chatsView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(
	                    new { t = "settings", groupAdds = Str(gs, "groupAdds") }));
                }
                catch { }
                break;

            case "ready":
                // The page gets the full state first, and only then is a restore offered.
                PushChats();
                await OfferRestoreAsync();
                break;
        }
    }
}
