/*
 * Answers profile, contact and call requests from the Chats page, offers a restart after a major
 * update, lists the programs held in a layout, and reads text aloud. OnProfileMessageAsync picks a
 * branch from the message's "t" field, talks to the chat service through ChatsCall, and replies
 * with PushToChats or a note from PushChatsNote. After a change, the profile is fetched again so
 * the page gets what the server now holds. ReadAloud keeps one voice in _voice across calls and
 * switches between speaking and stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace AlnoLio
{
    public partial class MainWindow : Window
    {
        /// <summary>Answers a profile, contact or call request sent from the Chats page.</summary>
        async Task OnProfileMessageAsync(JsonElement m)
        {
            try
            {
                // An unknown or missing "t" matches no case, so nothing is sent back.
                switch (Str(m, "t"))
                {
                    case "myprofile-get":
                        PushToChats(new { t = "myprofile", p = await ChatsCall("/profile/me", null) });
                        break;

                    case "myprofile-save":
                        await ChatsCall("/profile/me", m.GetProperty("p"));
                        // The page gets a fresh fetch rather than an echo of "p", and saved = true
                        // lets it tell a save reply from a plain fetch.
                        PushToChats(new { t = "myprofile", p = await ChatsCall("/profile/me", null), saved = true });
                        break;

                    case "myprofile-photo":
                    {
                        var dlg = new OpenFileDialog
                        {
                            Title = "Choose your profile photo",
                            Filter = "Pictures|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp"
                        };
                        // Cancelling the dialog returns without any reply to the page.
                        if (dlg.ShowDialog(PhoneOwner()) != true) return;
                        byte[] pic = SmallPicture(dlg.FileName);
                        if (pic == null)
                        {
                            PushChatsNote("Sorry, that picture couldn't be used.");
                            return;
                        }
                        using (var req = new HttpRequestMessage(HttpMethod.Post, "https://api.chatservice.example/api/browser/chats/profile/photo")
                        {
                            Content = new ByteArrayContent(pic)
                        })
                        {
                            // The body is labelled image/jpeg for every picture type the dialog
                            // allows.
                            req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccountToken());
                            using var resp = await ChatsHttp.SendAsync(req);
                            // On a failed status the avatar cache and the profile shown stay as
                            // they were.
                            if (!resp.IsSuccessStatusCode)
                            {
                                PushChatsNote("Sorry, the photo couldn't be saved.");
                                return;
                            }
                        }
                        // This drops the user's own entry from _avatars, keyed by _myPid, before
                        // the refresh; with no _myPid nothing is removed.
                        if (_myPid != null) _avatars.Remove(_myPid);
                        PushToChats(new { t = "myprofile", p = await ChatsCall("/profile/me", null) });
                        break;
                    }

                    case "myprofile-photo-delete":
                        await ChatsCall("/profile/photo/delete", new { });
                        if (_myPid != null) _avatars.Remove(_myPid);
                        PushToChats(new { t = "myprofile", p = await ChatsCall("/profile/me", null) });
                        break;

                    case "chat-pid":
                    {
                        // The conversation for this pid is unblocked, saved, and made the open one
                        // before the chat list is pushed.
                        ChatConv conv = ConvFor(Str(m, "pid"), Str(m, "name"));
                        conv.Blocked = false;
                        SaveChats();
                        _openConv = conv.Id;
                        PushChats();
                        break;
                    }

                    case "ring-code":
                        // The window is brought forward before the call begins.
                        Activate();
                        await CallCodeAsync(Str(m, "code"));
                        break;

                    case "save-contact":
                    {
                        SaveContact(new Contact { Name = Str(m, "name"), Mobile = Str(m, "phone"), Code = Str(m, "code") });
                        PushChatsNote(Str(m, "name") + " is saved in your contacts.");
                        // Contacts are resent to the phone view only when its WebView2 core
                        // exists.
                        var core = _phoneView?.CoreWebView2;
                        if (core != null) SendContacts(core, null);
                        break;
                    }

                    case "profile-get":
                        // The pid is escaped so characters such as & or = can't break the query
                        // string.
                        PushToChats(new { t = "profile", p = await ChatsCall("/profile?pid=" + Uri.EscapeDataString(Str(m, "pid")), null) });
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors from any branch, such as a failed request or a missing "p" property,
                // become a note instead of escaping the handler.
                PushChatsNote(ex.Message);
            }
        }

        /// <summary>Offers a restart once a major update has been downloaded.</summary>
        internal static async void OnUpdateReady(string version)
        {
            // Any failure here, including a non-array "whatsnew", just means no restart is
            // offered.
            try
            {
                JsonNode data = await HelpDataAsync(true);
                JsonNode entry = data?["whatsnew"]?.AsArray().FirstOrDefault(e => e?["version"]?.GetValue<string>() == version);
                // Only entries marked big show the bubble; smaller updates pass quietly.
                if (entry == null || entry["big"]?.GetValue<bool>() != true) return;
                // The active window is preferred, else the first non-private one; with only
                // private windows nothing is shown.
                MainWindow w = _windows.FirstOrDefault(x => x.IsActive) ?? _windows.FirstOrDefault(x => !x.IsPrivateWindow);
                if (w == null) return;
                w.ShowBubble(null, "Bothy " + version + " is ready", "Restart now to get it. Your tabs come back as they are.", new[]
                {
                    new BarButton("Restart now", w.RestartBrowser),
                    new BarButton("Later", () => { }),
                    new BarButton("What's new", () => w.ShowWhatsNew(entry, false))
                });
            }
            catch { }
        }

        /// <summary>Lists the programs held in the layout's boxes, or null when none is open.</summary>
        async Task<List<SavedProgram?>?> ProgramsForLayoutAsync()
        {
            // Null means not in a layout, or every box is empty or closed.
            if (!InLayout || !_boxes.Any(b => b.Program != null && !b.Program.Closed)) return null;
            var list = new List<SavedProgram>();
            foreach (LayoutBox box in _boxes)
            {
                HeldProgram p = box.Program;
                if (p == null || p.Closed)
                {
                    // Null placeholders keep the list aligned with _boxes, so item i belongs to
                    // box i.
                    list.Add(null);
                    continue;
                }
                string appId = p.AppId;
                if (appId == null)
                {
                    // _startApps is used if loaded, else _namesOnly, which is loaded once and
                    // cached.
                    List<StartApp> apps = _startApps ?? _namesOnly ?? (_namesOnly = await LoadStartAppsAsync(false));
                    string title = p.Title ?? "";
                    // An exact name match wins; otherwise the longest app name inside the title,
                    // so "Notes - Draft" with apps "No" and "Notes" picks "Notes".
                    StartApp match = apps.FirstOrDefault(a => string.Equals(a.Name, title, StringComparison.OrdinalIgnoreCase))
                                     ?? apps.Where(a => title.Contains(a.Name, StringComparison.OrdinalIgnoreCase))
                                            .OrderByDescending(a => a.Name.Length)
                                            .FirstOrDefault();
                    // With no match the program is saved without an app id.
                    appId = match?.Id;
                }
                list.Add(new SavedProgram { Title = p.Title, Exe = p.ExePath, AppId = appId });
            }
            return list;
        }

        /// <summary>Reads the last answer, or else the page, aloud; stops when already reading.</summary>
        async void ReadAloud()
        {
            if (_voice?.State == SynthesizerState.Speaking)
            {
                StopReading();
                return;
            }
            // When the answer box ends with the last answer, only that answer is read, not the
            // earlier exchange.
            string text = _chat.Count > 0 && AnswerBox.Text.EndsWith(_chat[_chat.Count - 1].a)
                        ? _chat[_chat.Count - 1].a
                        : AnswerBox.Text;
            // For the placeholder prompt or empty text, the page is read instead, with a non-blank
            // selection preferred over the whole page.
            if (text.StartsWith("Pick a job above") || text.Length == 0)
            {
                PageInfo page = OnStartPage() ? null : await ReadPageAsync();
                text = page == null ? "" : page.selection.Trim().Length > 0 ? page.selection : page.text;
            }
            text = text.Trim();
            if (text.Length == 0) return;
            // Text is cut to its first 20000 characters.
            if (text.Length > 20000) text = text.Substring(0, 20000);
            _voice ??= MakeVoice();
            // Queued speech is cancelled so the new text starts at once.
            _voice.SpeakAsyncCancelAll();
            _voice.SpeakAsync(text);
            ReadBtn.Content = "⏹ Stop reading";
        }
    }
}
