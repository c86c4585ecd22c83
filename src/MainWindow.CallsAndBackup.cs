using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace AlnoLio;

public partial class MainWindow
{
    // ---------- answering a call by dialling the code ----------

    private async Task CallCodeAsync(string code)
    {
        // A call whose tab was closed doesn't block a new one.
        if (_outgoing != null && TabAlive(_outgoing.Tab))
        {
            MessageBox.Show(this, "You're already in a call. Close that call's tab first.", "Calls");
            return;
        }
        JsonElement r;
        try { r = await CallsCall("/ring", new { code }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Calls"); return; }
        var state = Str(r, "state");
        var name = Str(r, "name");
        // Busy or unavailable opens no tab and sets no call; the only offer is a message.
        if (state is "unavailable" or "busy")
        {
            var text = state == "busy" ? $"{name} is on another call." : $"{name} isn't available just now.";
            if (MessageBox.Show(this, text + "\n\nWould you like to leave a message?", "Calls",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await LeaveMessageAsync(code, null);
            }
            return;
        }
        // Before the tab opens, so the call page never meets a camera or microphone still set to
        // "block".
        AllowCallMedia();
        var tab = await NewNormalTabAsync(Str(r, "hostLink"));
        // Set only once the tab exists, since WatchCallAsync and HangUp act on call.Tab.
        _outgoing = new OutgoingCall(Str(r, "id"), name, tab, code);
        // Per-call flags, so a previous call's answer or warning doesn't carry over.
        _answered = false; _warned = false; _callStarted = DateTime.Now;
        ShowBar(tab, "call", $"\U0001F4DE Ringing {name}… Click Join below. When {name} answers, click \"Let in\".",
            new BarButton("Hang up", () => _ = HangUpAsync()));
        // The old timer is stopped before a new one replaces it, so only one watch ever ticks.
        _callTimer?.Stop();
        _callTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _callTimer.Tick += async (_, _) => await WatchCallAsync();
        _callTimer.Start();
    }

    /// <summary>
    /// The timer is stopped and the call cleared before the tab is checked, so a closed tab still
    /// ends the watch.
    /// </summary>
    private void CallEndedByOther(OutgoingCall c)
    {
        _callTimer?.Stop();
        _outgoing = null;
        if (!TabAlive(c.Tab)) return;
        ShowBar(c.Tab, "call", $"{c.Name} has left, so the call has ended.");
        // Sends the call tab home; navigation errors are ignored.
        try { c.Tab.View.CoreWebView2?.Navigate(HomeUrl()); } catch { }
    }

    /// <summary>Get a link to give to someone who's never heard of CyvaVo, and put it on
    /// the clipboard.</summary>
    private async Task MakeLinkAsync()
    {
        try
        {
            var r = await CallsCall("/link", null, account: true);
            var link = Str(r, "link");
            // A clipboard failure throws into the catch and shows as a message.
            Clipboard.SetText(link);
            var tab = await NewNormalTabAsync(Str(r, "hostLink"));   // the waiting room, now you have one too
            ShowBar(tab, "call", $"Your call link is copied: {link} - send it to the person by WhatsApp, text or email. Click \"Let in\" when they arrive.");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Calls"); }
    }

    // ============================================================
    //  Keeping a call after you stop listening (server side)
    // ============================================================

    /// <summary>Called when the tray listener stands down. Asks what to do with what was
    /// heard: save it on the server or leave on screen until closed.</summary>
    private void AskToSave()
    {
        // Recorded even when there's nothing to ask about.
        _listenEnded = DateTime.UtcNow;
        var anything = _capLines.Count > 0 || _callAnswers.Count > 0;
        if (!anything) return;            // nothing to keep, nothing to ask
        SaveNameBox.Clear();
        SavePrompt.Visibility = Visibility.Visible;
        SaveNameBox.Focus();
    }

    private async void SaveCall_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the save is in flight so a second press can't save twice; the finally
        // re-enables it on every path.
        SaveCallBtn.IsEnabled = false;
        try
        {
            var name = SaveNameBox.Text.Trim();           // empty = the server names it by date and time
            var keep = new
            {
                name,
                startedAt = _listenStarted.ToString("o"),
                endedAt = _listenEnded.ToString("o"),
                lines = _capLines.Select(l => new { who = l.who, text = l.text, original = l.original }).ToArray(),
                questions = _callQuestions.ToArray(),
                jobs = _callAnswers.Select(a => new { question = a.Item1, answer = a.Item2 }).ToArray()
            };
            // Null means it failed. The prompt stays open and nothing is forgotten, so Save can be
            // pressed again.
            var saved = await PostListenAsync("listen/saved", keep, account: false);
            if (saved == null)
            {
                CallStatus.Text = "Couldn't save the call. Try Save again.";
                return;
            }
            SavePrompt.Visibility = Visibility.Collapsed;
            CallStatus.Text = "Saved" + (name.Length > 0 ? $" as \"{name}\"" : "") + " to your CyvaVo account. Find it under Saved calls at the bottom of this panel.";
            // A collapsed list isn't reloaded; it loads when expanded.
            if (SavedCallsExp.IsExpanded) await LoadSavedCallsAsync();
        }
        finally { SaveCallBtn.IsEnabled = true; }
    }

    private void DontSave_Click(object sender, RoutedEventArgs e)
    {
        SavePrompt.Visibility = Visibility.Collapsed;
        // Clears the captions, questions and answers for good.
        ForgetCall();
        CallBox.Visibility = Visibility.Collapsed;
        AiStatus.Text = "Not saved: the captions, questions and answers from that call are gone.";
    }

    /// <summary>Empties what was shown of the call.</summary>
    private void ForgetCall()
    {
        _capLines.Clear();
        _capPartial.Clear();
        _callQuestions.Clear();
        _callAnswers.Clear();
        QuestionsList.Children.Clear();
        QuestionsHint.Text = "";
        CaptionsBox.Text = "";
        // Only answer text from a question is replaced; a saved call opened there stays.
        if (AnswerBox.Text.StartsWith("▶ Question:")) AnswerBox.Text = "Pick a job above. The answer appears here.";
    }

    // ---------- saved calls list ----------

    private async void SavedCalls_Expanded(object sender, RoutedEventArgs e) => await LoadSavedCallsAsync();

    private async Task LoadSavedCallsAsync()
    {
        SavedHint.Text = "Loading...";
        var r = await PostListenAsync("listen/saved/list", new { }, account: true);
        // Cleared before the check, so a failed load leaves an empty list beside the error hint.
        SavedCallsList.Items.Clear();
        if (r is null || !r.Value.TryGetProperty("calls", out var calls))
        { SavedHint.Text = "Couldn't load your saved calls. Check the internet connection."; return; }
        foreach (var c in calls.EnumerateArray())
        {
            // Each field is required: a missing one throws. A null name shows as "Call". Times are
            // turned to local. A deleteAfter that isn't a string becomes null.
            var row = new SavedRow(
                c.GetProperty("id").GetString()!,
                c.GetProperty("name").GetString() ?? "Call",
                DateTime.Parse(c.GetProperty("startedAt").GetString()!).ToLocalTime(),
                DateTime.Parse(c.GetProperty("endedAt").GetString()!).ToLocalTime(),
                c.GetProperty("keep").GetBoolean(),
                c.GetProperty("deleteAfter").ValueKind == JsonValueKind.String
                    ? DateTime.Parse(c.GetProperty("deleteAfter").GetString()!).ToLocalTime()
                    : null);
            // Rounded, at least 1. 20 s rounds to 0 and shows 1. 90 s is 1.5 and shows 2. 150 s is
            // 2.5, which Math.Round takes to the even 2.
            var minutes = Math.Max(1, (int)Math.Round((row.ended - row.started).TotalMinutes));
            SavedCallsList.Items.Add(new ListBoxItem
            {
                Content = row.started.ToString("ddd d MMM yyyy, HH:mm") + " · " + row.name + " · " + minutes + " min" + (row.keep ? " · ⭐ Kept" : ""),
                Tag = row
            });
        }
        SavedHint.Text = SavedCallsList.Items.Count == 0
            ? "No saved calls yet. When you stop listening, choose Save to keep one here."
            : "Saved on CyvaVo's server, not this PC. Each is deleted 1 year after saving unless you press Keep.";
    }

    private SavedRow? SelectedSaved()
    {
        if (SavedCallsList.SelectedItem is ListBoxItem { Tag: SavedRow row }) return row;
        SavedHint.Text = "Click a saved call in the list first.";
        return null;
    }

    private void SavedCallsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A reload clears the selection; that raises this with nothing selected, which leaves the
        // button and hint as they were.
        if (SavedCallsList.SelectedItem is not ListBoxItem { Tag: SavedRow row }) return;
        KeepSavedBtn.Content = row.keep ? "Don't keep" : "Keep";
        SavedHint.Text = row.keep
            ? "Kept: it won't be deleted automatically."
            : row.deleteAfter is { } day ? $"Deleted automatically on {day:d MMM yyyy} unless you press Keep."
            : "Deleted automatically 1 year after saving unless you press Keep.";
    }

    private async void OpenSaved_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedSaved();
        if (row == null) return;
        var text = await SavedTextAsync(row);
        if (text == null) return;
        StopReading();
        AnswerBox.Text = text;
        AnswerBox.ScrollToHome();
    }

    private async void CopySaved_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedSaved();
        if (row == null) return;
        var text = await SavedTextAsync(row);
        if (text == null) return;
        try { Clipboard.SetText(text); SavedHint.Text = "Copied. You can paste it into an email or a document."; }
        catch { SavedHint.Text = "Couldn't copy just now. Try again."; }
    }

    private async void KeepSaved_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedSaved();
        if (row == null) return;
        // Sends the opposite of the current flag. The result isn't checked; the reload shows what
        // the server holds.
        await PostListenAsync("listen/saved/keep", new { id = row.id, keep = !row.keep }, account: false);
        await LoadSavedCallsAsync();
    }

    private async void DeleteSaved_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedSaved();
        if (row == null) return;
        // No is the default button, so Enter doesn't delete.
        if (MessageBox.Show(this, $"Delete the saved call \"{row.name}\" from {row.started:d MMM yyyy}?\n\nThis can't be undone.",
                "Delete saved call", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await PostListenAsync("listen/saved/delete", new { id = row.id }, account: false);
        await LoadSavedCallsAsync();
    }

    // ---------- the other side's language ----------

    private void FillTheirLanguages()
    {
        // The languages are added once per window; changing the selection still goes through
        // TheirLang_Changed.
        if (TheirLangBox.Items.Count > 0) return;            // once only
        foreach (var (name, code) in TheirLanguages)
            TheirLangBox.Items.Add(new ComboBoxItem { Content = name, Tag = code });
        TheirLangBox.SelectedIndex = 0;
    }

    private void TheirLang_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TheirLangBox.SelectedItem is not ComboBoxItem item) return;
        // A Tag that isn't a string gives null, which TranslateTheirs treats as not English.
        _theirLang = item.Tag as string;
        // Applied live only in the window doing the listening; elsewhere the choice is just
        // stored.
        if (_listener != null && ReferenceEquals(_listenWindow, this))
        {
            _listener.SetTheirLanguage(_theirLang);          // works live, partway through a call
            CallStatus.Text = _theirLang == "en"
                ? "The other side: English."
                : "The other side's words will be shown in English here.";
        }
    }

    private bool TranslateTheirs => _theirLang != "en";

    /// <summary>Runs on the UI thread once a line is final (the recogniser finished it, or an
    /// utterance paused quickly enough to be called final ourselves).</summary>
    private async void AfterFinalLine(CapLine line)
    {
        // Only the other side's lines are translated or scanned.
        if (line.who != "Them") return;

        if (TranslateTheirs)
        {
            var r = await PostListenAsync("listen/translate", new { texts = new[] { line.text }, target = "en" }, account: true);
            // Anything but exactly one line back leaves the caption as heard.
            if (r != null && r.Value.TryGetProperty("lines", out var lines) && lines.GetArrayLength() == 1)
            {
                var english = lines[0].GetString();
                // A blank or unchanged result keeps the line and leaves original unset.
                if (!string.IsNullOrWhiteSpace(english) && english != line.text)
                {
                    line.original = line.text;
                    line.text = "\U0001F310 " + english;
                    ShowCaptions();
                }
            }
        }

        // Questions get looked for after a pause, so one that runs over several sentences
        // isn't judged on its first fragment and missed.
        if (_listener == null) return;
        // A line ending in '?' is scanned at once. Otherwise each new line restarts a 3 s
        // countdown.
        if (line.text.TrimEnd().EndsWith('?')) ScanForQuestionsAsync();
        else
        {
            _scanSoon ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Removed then added, so the handler stays attached exactly once however many lines
            // arrive.
            _scanSoon.Tick -= ScanSoon_Tick;
            _scanSoon.Tick += ScanSoon_Tick;
            // Stop then Start restarts the 3 s from this line.
            _scanSoon.Stop();
            _scanSoon.Start();
        }
    }

    /// <summary>
    /// Stopped first, so one pause gives one scan.
    /// </summary>
    private async void ScanSoon_Tick(object? sender, EventArgs e) { _scanSoon?.Stop(); await ScanForQuestionsAsync(); }

    // ============================================================
    //  Sharing captions (server side)
    // ============================================================

    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        if (_listener == null || !ReferenceEquals(_listenWindow, this))
        { CallStatus.Text = "Start listening first, then share."; return; }
        // A second press only copies the link again.
        if (_share != null) { CopyShareLink(); return; }   // already sharing: just put the link back on the clipboard
        ShareBtn.IsEnabled = false;
        try
        {
            var r = await PostListenAsync("listen/share", new { }, account: false);
            // With no link, nothing changes and the finally re-enables the button.
            if (r is null || !r.Value.TryGetProperty("link", out var link)) return;
            _share = new ShareInfo(r.Value.GetProperty("id").GetString()!, r.Value.GetProperty("postKey").GetString()!, link.GetString()!);
            _shareQueue = Channel.CreateUnbounded<object>();
            // Not awaited: the loop runs until the queue is completed or the link is found dead.
            _ = ShareSendLoopAsync(_share, _shareQueue);   // sends in order, one request at a time
            ShareLinkBox.Text = _share.link;
            ShareLinkBox.Visibility = Visibility.Visible;
            ShareBtn.Content = "\U0001F4CB Copy link";
            CopyShareLink();
        }
        finally { ShareBtn.IsEnabled = true; }
    }

    private void CopyShareLink()
    {
        if (_share == null) return;
        try { Clipboard.SetText(_share.link); } catch { }
        CallStatus.Text = "Link copied. Paste it into the call's chat: anyone with it can read the captions, in their own language. It stops working when you press Stop listening.";
    }

    /// <summary>Hands a caption to the send loop. Partial lines are thinned to twice a second so a
    /// word-by-word arrival doesn't flood the server; finals and typed lines always go.</summary>
    private void SharePush(string who, string text, bool final)
    {
        if (_share == null || _shareQueue == null) return;
        if (!final)
        {
            // Throttled per speaker. Partials at 0, 200 and 600 ms send the 0 and 600 ones.
            if (_sharePartialAt.TryGetValue(who, out var last) && DateTime.UtcNow - last < TimeSpan.FromMilliseconds(500)) return;
            _sharePartialAt[who] = DateTime.UtcNow;
        }
        // Once the queue is completed, TryWrite returns false and the caption is dropped.
        _shareQueue.Writer.TryWrite(new { id = _share.id, postKey = _share.postKey, who, text, final });
    }

    /// <summary>Sends queued captions one at a time, in order, stopping for good if the link
    /// has ended (the server forgot it, or a push came back rejected).</summary>
    private async Task ShareSendLoopAsync(ShareInfo share, Channel<object> queue)
    {
        await foreach (var item in queue.Reader.ReadAllAsync())
        {
            var ok = await PostListenAsync("listen/share/push", item, account: true);
            // Checks whether the link still works only while this loop's share is current; after
            // EndShareAsync a failed push is just skipped.
            if (ok == null && _share == share && !await StillSharingAsync(share)) break;
        }
    }

    /// <summary>A failed push might be a half-made id the server never stored (a broken link)
    /// or one it holds but has refused (rate or quota). Asks once: if the server still knows
    /// the link we keep it and just skip this caption.</summary>
    private async Task<bool> StillSharingAsync(ShareInfo share)
    {
        // A short wait before the probe so a passing hiccup can clear.
        await Task.Delay(500);
        // An empty partial line serves as the probe.
        var reply = await PostListenAsync("listen/share/push", new { id = share.id, postKey = share.postKey, who = "You", text = "", final = false }, account: true);
        if (reply != null) return true;                    // kept: a passing hiccup, carry on
        // The UI is reset only if no newer share has replaced this one.
        if (_share == share) { _share = null; ResetShareUi(); CallStatus.Text = "The shared link stopped working. Press Share captions to make a new one."; }
        return false;
    }

    private async Task EndShareAsync()
    {
        var share = _share;
        // Cleared before any await so SharePush stops queueing at once.
        _share = null;
        _shareQueue?.Writer.TryComplete();                 // stop the send loop taking any more
        _shareQueue = null;
        _sharePartialAt.Clear();
        ResetShareUi();
        // Uses the captured share, since _share is already null.
        if (share != null) await PostListenAsync("listen/share/end", new { id = share.id, postKey = share.postKey }, account: true);
    }

    private void ResetShareUi()
    {
        ShareLinkBox.Visibility = Visibility.Collapsed;
        ShareLinkBox.Text = "";
        ShareBtn.Content = "\U0001F517 Share captions";
    }

    // ---------- keeping chats for a while, then tidying away ----------

    /// <summary>Removes messages (and their photo or file) older than the chosen number of
    /// days. Returns how many were taken out.</summary>
    private static int PruneChats(int days)
    {
        // Zero or less means keep forever.
        if (days <= 0) return 0;                              // Forever
        // Local time, matching the At values compared against it.
        var cut = DateTime.Now.AddDays(-days);
        var gone = 0;
        foreach (var c in Chats().Convs)
        {
            // Copied with ToList so messages can be removed from c.Msgs during the loop.
            foreach (var m in c.Msgs.Where(m => m.At < cut).ToList())
            {
                // A file that can't be deleted doesn't stop its message being removed.
                try { if (File.Exists(MediaPath(m.Id))) File.Delete(MediaPath(m.Id)); } catch { }
                c.Msgs.Remove(m);
                gone++;
            }
        }
        if (gone > 0) SaveChats();
        return gone;
    }

    /// <summary>Tidies and backs up a few times a day. Quietly does nothing when there is
    /// nothing to do or nothing has changed.</summary>
    private async Task ChatHousekeepingAsync()
    {
        // The time is stamped before pruning and backing up, so a failure isn't retried within the
        // hour.
        if (DateTime.Now - _lastPrune < TimeSpan.FromHours(1)) return;   // a few times a day is plenty
        _lastPrune = DateTime.Now;
        if (PruneChats(Chats().KeepDays) > 0) PushChats();

        var b = Chats().Backup;
        if (!b.On) return;
        // 23 h rather than 24 leaves room for the hourly check. With 24, a backup at 9:05 whose
        // next-day check fell at 9:04 would wait until about 10:04, drifting later every day.
        if (b.Last is { } last && DateTime.Now - last <= TimeSpan.FromHours(23)) return;   // one a day is enough
        await BackUpChatsAsync(interactive: false);
    }

    // ---------- the backup itself ----------

    /// <summary>Everything worth keeping as JSON, minus anything already gone. Photos and
    /// files are in their own keys, so they are dropped rather than kept under ones that
    /// would no longer open.</summary>
    private static string BackupJson()
    {
        // A serialize round trip gives a deep copy, so the live store keeps its settings, pictures
        // and media keys.
        var copy = JsonSerializer.Deserialize<ChatStore>(JsonSerializer.Serialize(Chats()))!;
        copy.Backup = new ChatBackupSettings();   // the schedule and the last result stay on this PC
        foreach (var c in copy.Convs)
        {
            c.Unread = 0;
            if (c.Picture != null) { c.Picture = null; c.PictureMsg = ""; }
            foreach (var m in c.Msgs)
            {
                if (m.Media == null) continue;
                // Without key and IV a file can't be opened, so each is marked Missing.
                m.Media.Key = ""; m.Media.Iv = ""; m.Media.Missing = true;
            }
        }
        return JsonSerializer.Serialize(copy);
    }

    /// <summary>Encrypts the chats with the vault password and sends them to the server.
    /// Returns false (quietly, unless someone is watching) when there's nothing to do.</summary>
    private async Task<bool> BackUpChatsAsync(bool interactive)
    {
        // _backingUp stops a second backup overlapping; signed out does nothing.
        if (_backingUp || AccountToken() == null) return false;
        var b = Chats().Backup;

        if (!Vault.HasVaultPassword || Vault.Locked)
        {
            // A background run never prompts, and with no vault password there is nothing to ask
            // for.
            if (!interactive || !Vault.HasVaultPassword || !AskPassphrase(PhoneOwner(), "Type your vault passphrase to back up your chats:"))
            {
                b.Status = "Waiting for your vault passphrase: open Chat settings and press Back up now.";
                SaveChats(); return false;
            }
        }
        var key = Vault.DataKey;
        var wraps = Vault.CurrentWraps;
        // Returns false without touching Status.
        if (key == null || wraps == null) return false;

        _backingUp = true;
        try
        {
            var (nonce, tag, ct) = Vault.Seal(key, Encoding.UTF8.GetBytes(BackupJson()));
            await ChatsCall("/backup", new { wraps, nonce, tag, ct });
            // Last moves only on success, so a failed backup is tried again on the next
            // housekeeping run.
            b.Last = DateTime.Now; b.Status = "";
            SaveChats();
            return true;
        }
        catch (Exception ex)
        {
            b.Status = "The last backup didn't work: " + ex.Message;
            SaveChats();
            if (interactive) PushChatsNote(b.Status);
            return false;
        }
        finally { _backingUp = false; PushBackupInfo(); }
    }

    /// <summary>The key for what the server is holding. Re-derived if the vault password
    /// changed since the backup was made; the recovery code is the way back in for a
    /// forgotten password.</summary>
    private byte[]? KeyForBackup(SyncBlob blob)
    {
        var live = Vault.DataKey;
        // The current key is tried first; Open returns null when it doesn't fit.
        if (live != null && Vault.Open(live, blob.nonce, blob.tag, blob.ct) != null) return live;
        var owner = PhoneOwner();
        // Three rounds. A wrong recovery code uses up a round too.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var pass = Ui.Ask(owner, "Restore chats", "Type the vault passphrase you used when the backup was made:", "", true);
            // Cancelling the passphrase box ends the restore.
            if (pass == null) return null;
            var byPass = Vault.UnwrapKey(blob.wraps.pass, pass);
            if (byPass != null) return byPass;
            var choice = MessageBox.Show(owner,
                "That passphrase doesn't open your chat backup.\n\nForgotten it? Press Yes to use your recovery code instead, or No to try again.",
                "Restore chats", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (choice == MessageBoxResult.Cancel) return null;
            if (choice == MessageBoxResult.Yes)
            {
                var code = Ui.Ask(owner, "Restore chats", "Type your recovery code (like ABCD-EFGH-…):");
                if (code != null) { var byCode = Vault.UnwrapKey(blob.wraps.rec, Vault.NormaliseCode(code)); if (byCode != null) return byCode; }
                MessageBox.Show(owner, "That recovery code doesn't open your chat backup.", "Restore chats");
            }
        }
        return null;
    }

    /// <summary>Pulls the backup down and merges it in: anything this PC doesn't have is
    /// added, nothing already here is overwritten. Lets you carry chats between computers.</summary>
    private async Task RestoreChatsAsync()
    {
        try
        {
            var got = await ChatsCall("/backup/data", null);
            var blob = JsonSerializer.Deserialize<SyncBlob>(got.GetRawText())
                       ?? throw new InvalidOperationException("The backup couldn't be read.");
            var key = KeyForBackup(blob);
            if (key == null) return;
            var plain = Vault.Open(key, blob.nonce, blob.tag, blob.ct)
                        ?? throw new InvalidOperationException("The backup couldn't be opened.");
            // An empty backup restores nothing.
            var theirs = JsonSerializer.Deserialize<ChatStore>(plain) ?? new ChatStore();

            int added = 0;
            foreach (var oc in theirs.Convs)
            {
                // Conversations are matched by Id; one not here is added whole, with unread
                // cleared.
                var mine = Chats().Convs.FirstOrDefault(x => x.Id == oc.Id);
                if (mine == null)
                {
                    oc.Unread = 0;
                    Chats().Convs.Add(oc);
                    added += oc.Msgs.Count;
                    continue;
                }
                // Messages merge by Id; one already here is never overwritten.
                var have = mine.Msgs.Select(x => x.Id).ToHashSet();
                var fresh = oc.Msgs.Where(x => !have.Contains(x.Id)).ToList();
                if (fresh.Count == 0) continue;
                mine.Msgs.AddRange(fresh);
                added += fresh.Count;
                // Appended messages are re-sorted by time.
                mine.Msgs = mine.Msgs.OrderBy(x => x.At).ToList();
            }
            // Restored messages older than the keep setting are pruned again.
            PruneChats(Chats().KeepDays);
            SaveChats();
            PushChats();
            PushBackupInfo();
            PushChatsNote(added > 0
                ? $"Done: {added} message{(added == 1 ? "" : "s")} restored. Photos and files aren't in backups, so they show as not available."
                : "Your chats here already have everything in the backup.");
        }
        catch (Exception ex) { PushChatsNote("Restoring didn't work: " + ex.Message); }
    }
}
