/*
 * Builds part of the main window's settings and the local voice-message store.
 * AddTranslateSettings lays out the translation controls and re-renders the language list whenever
 * a download, removal or home-language change happens. The three passphrase dialogs chain
 * together: a wrong passphrase can lead to recovery, and a successful recovery leads to choosing a
 * new passphrase. CollectMessagesAsync fetches messages, decrypts them with the key from CallKey,
 * and stores them through LoadMessages and SaveMessages. The badge and Messages-page helpers then
 * read that same index to show what arrived.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace AlnoLio;

public partial class MainWindow
{
    private void AddTranslateSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Translate pages"));
        var on = new CheckBox
        {
            Content = new TextBlock { Text = "Offer to translate pages in other languages", TextWrapping = TextWrapping.Wrap },
            IsChecked = S.TranslateOn,
            Margin = new Thickness(0, 4, 0, 4),
        };
        // Turning the option off also refreshes every open window's translate button; turning it
        // on only saves the setting.
        on.Checked += (_, _) => { S.TranslateOn = true; S.Save(); };
        on.Unchecked += (_, _) => { S.TranslateOn = false; S.Save(); foreach (var w in _windows) w.UpdateTranslateButton(); };
        sp.Children.Add(on);
        sp.Children.Add(Ui.Note("Translations are done on this computer: nothing you read is sent anywhere. Download the languages you want (each about 40-90 MB, once)."));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
        row.Children.Add(new TextBlock { Text = "Translate into: ", VerticalAlignment = VerticalAlignment.Center });
        var home = new ComboBox { MinWidth = 200 };
        row.Children.Add(home);
        sp.Children.Add(row);
        var list = new StackPanel();
        sp.Children.Add(new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var status = Ui.Note("Loading the list of languages…");
        sp.Children.Add(status);

        // Called again after each download, removal and home-language change. The combo box is
        // filled only on the first call; every call rebuilds the list of language rows.
        void Render()
        {
            if (home.Items.Count == 0)
            {
                // If the current target is not among the names offered for the phone language,
                // English is chosen. If "en" is missing too, pick stays null and the first item is
                // used.
                var current = NamesFor(PhoneSettings.Current.Language).ContainsKey(TrTarget()) ? TrTarget() : "en";   // a Windows language with no model: English, not the first in the list
                ComboBoxItem? pick = null;
                foreach (var kv in NamesFor(PhoneSettings.Current.Language).OrderBy(kv => kv.Value))
                {
                    var item = new ComboBoxItem { Content = kv.Value, Tag = kv.Key };
                    home.Items.Add(item);
                    if (kv.Key == current) pick = item;
                }
                home.SelectedItem = pick ?? home.Items[0];
            }
            list.Children.Clear();
            var details = S.TranslateDetails;
            // The rows are the distinct target languages of the pairs already present, sorted by
            // their display name in the current culture.
            var targets = Bergamot.Pairs.Select(p => p.To).Distinct()
                .OrderBy(c => TrName(c), StringComparer.CurrentCulture).ToList();
            // Pivot pairs come from two sources and are de-duplicated on (From, To), so a pair
            // listed by both counts once.
            var pivots = Bergamot.PivotablePairs
                .Concat(details?.PivotPairs ?? new List<TranslateHub.Pair>())
                .GroupBy(p => (p.From, p.To)).Select(g => g.First()).ToList();
            foreach (var to in targets)
            {
                // The language currently chosen in the home combo box gets no row, because it is
                // the language pages are translated into.
                if (to == Bergamot.Pairs.First(p => p.To == to).To && (home.SelectedItem as ComboBoxItem)?.Tag is string h && to == h)
                    continue;
                var row2 = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row2.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var label = new TextBlock { Text = TrName(to), VerticalAlignment = VerticalAlignment.Center };
                row2.Children.Add(label); Grid.SetColumn(label, 0);
                // A language not yet installed can be downloaded only if some pivot pair starts
                // from it; otherwise the button is shown disabled.
                var reachable = pivots.Any(p => p.From == to);
                // Declared before assignment so the Download lambda can disable its own button;
                // the click can only happen after btn is set.
                Button btn = null!;
                if (Bergamot.CanTranslate(to))
                {
                    btn = Ui.Btn("Remove", () => { Bergamot.Remove(to); Render(); Label(); LoadLanguages(Render, Label, status); });
                    if (Bergamot.RemovalDisallowed(to)) btn.IsEnabled = false;
                }
                else if (reachable)
                    btn = Ui.Btn("Download", () => { btn.IsEnabled = false; _ = DownloadAsync(to); });
                else
                    btn = Ui.Btn("Download unavailable", () => { }, enabled: false);
                row2.Children.Add(btn); Grid.SetColumn(btn, 1);
                list.Children.Add(row2);
            }

            async Task DownloadAsync(string to)
            {
                // A failed download is only logged. The list is still rebuilt afterwards, which
                // re-enables the Download button.
                try { await Bergamot.DownloadAsync(to); } catch (Exception e) { LogError("Downloading a language: " + e.Message); }
                Render(); Label(); LoadLanguages(Render, Label, status);
            }
        }

        // Counts the distinct target languages, the same set the rows are built from.
        void Label() => status.Text = $"{Bergamot.Pairs.Select(p => p.To).Distinct().Count()} languages available";

        // Attached before LoadLanguages runs, so the first selection made inside Render also
        // passes through here. It writes only when the tag differs from the saved S.TranslateTo.
        home.SelectionChanged += (_, _) =>
        {
            if (home.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag != S.TranslateTo)
            {
                S.TranslateTo = tag; S.Save();
                // Each window forgets the new home language from its TranslateFrom and AlwaysToday
                // collections.
                foreach (var w in _windows) { w.TranslateFrom.Remove(tag); w.AlwaysToday.Remove(tag); }
                Render();   // the new home language leaves the list, the old one comes back
            }
        };

        LoadLanguages(Render, Label, status);
        // The clear button is added only if either never list had entries when the panel was
        // built. Clearing does not remove the button.
        if (S.TranslateNeverSites.Count > 0 || S.TranslateNever.Count > 0)
        {
            sp.Children.Add(Ui.Row(Ui.Btn("Clear my \"never translate\" choices", () =>
            {
                S.TranslateNeverSites.Clear(); S.TranslateNever.Clear(); S.Save();
            })));
        }
        sp.Children.Add(Ui.Note("Uses the open-source Bergamot translation engine and Mozilla's Firefox Translations language files (Mozilla Public License 2.0; source: github.com/browsermt/bergamot-translator and github.com/mozilla/firefox-translations-models)."));
    }

    /// <summary>Ask for a passphrase, typed twice.</summary>
    private static string? ChoosePassphrase(Window owner, string title = "Choose your vault passphrase")
    {
        var w = Ui.MakeWindow(owner, title, 560, 360);
        w.SizeToContent = SizeToContent.Height;
        w.ResizeMode = ResizeMode.NoResize;
        var sp = new StackPanel { Margin = new Thickness(18) };
        sp.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "A passphrase is a few ordinary words - easy for you to remember, very hard for anyone to guess. " +
                   "Use at least 12 characters (four or five words is ideal). You'll use it on every computer.",
        });
        // The first box is a plain TextBox, so a suggested passphrase is visible; the confirmation
        // is a PasswordBox.
        var box1 = new TextBox { Padding = new Thickness(6), FontSize = 16, Margin = new Thickness(0, 10, 0, 4) };
        sp.Children.Add(box1);
        sp.Children.Add(Ui.Row(Ui.Btn("Suggest one for me", () =>
        {
            box1.Text = Vault.SuggestPassphrase();
            box1.Focus();
            box1.SelectAll();
        })));
        sp.Children.Add(new TextBlock { Text = "Type it again to make sure:", Margin = new Thickness(0, 10, 0, 4) });
        var box2 = new PasswordBox { Padding = new Thickness(6), FontSize = 16 };
        sp.Children.Add(box2);
        var msg = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        sp.Children.Add(msg);

        string? result = null;
        var ok = Ui.Btn("Use this passphrase", () =>
        {
            // Both entries are trimmed before checking, so leading or trailing spaces count
            // neither toward the 12-character minimum nor toward the match.
            var p = box1.Text.Trim();
            if (p.Length < 12)
            {
                msg.Text = "Please use at least 12 characters - four or five words is best.";
                return;
            }
            if (box2.Password.Trim() != p)
            {
                msg.Text = "The two don't match. Please type it again.";
                return;
            }
            result = p;
            w.Close();
        });
        ok.IsDefault = true;
        var cancel = Ui.Btn("Cancel", w.Close);
        cancel.IsCancel = true;
        var bar = Ui.Row(ok, cancel);
        bar.HorizontalAlignment = HorizontalAlignment.Right;
        bar.Margin = new Thickness(0, 12, 0, 0);
        sp.Children.Add(bar);
        w.Content = sp;
        w.Loaded += (_, _) => box1.Focus();
        w.ShowDialog();
        return result;
    }

    /// <summary>Show the recovery code once, and make sure it's written down before letting go.</summary>
    private static void ShowRecoveryCode(Window owner, string code)
    {
        var w = Ui.MakeWindow(owner, "Your recovery code - write it down", 600, 420);
        w.SizeToContent = SizeToContent.Height;
        w.ResizeMode = ResizeMode.NoResize;
        var sp = new StackPanel { Margin = new Thickness(18) };
        sp.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Text = "If you ever forget your passphrase, this code is the ONLY way back into your saved " +
                   "passwords - on this computer and in sync. Nobody else can recover them, not even CyvaVo.",
        });
        sp.Children.Add(new Border
        {
            Margin = new Thickness(0, 14, 0, 14),
            Padding = new Thickness(12),
            Background = Ui.Panel,
            BorderBrush = Ui.Navy,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
            Child = new TextBox
            {
                Text = code,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FontSize = 24,
                FontFamily = new FontFamily("Consolas"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            },
        });
        sp.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "Write it on paper and keep it somewhere safe at home (or with someone you trust). " +
                   "Don't keep it on this computer or in your email.",
        });
        var tick = new CheckBox
        {
            Content = "I've written my recovery code down",
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 15,
        };
        var close = Ui.Btn("Done", w.Close);
        close.IsEnabled = false;
        tick.Checked += (_, _) => close.IsEnabled = true;
        tick.Unchecked += (_, _) => close.IsEnabled = false;
        sp.Children.Add(tick);
        var bar = Ui.Row(Ui.Btn("Copy", () => Clipboard.SetText(code)), close);
        bar.HorizontalAlignment = HorizontalAlignment.Right;
        bar.Margin = new Thickness(0, 12, 0, 0);
        sp.Children.Add(bar);
        w.Content = sp;
        // The Closing handler covers the title-bar close and Alt+F4 as well as Done, which is why
        // the tick is checked here and not only on the button.
        w.Closing += (_, e) =>
        {
            if (tick.IsChecked != true)
            {
                e.Cancel = true;
                MessageBox.Show(w, "Please write the code down first, then tick the box.", "Recovery code");
            }
        };
        w.ShowDialog();
        // Runs once the modal dialog has returned, so a copied code does not stay on the
        // clipboard.
        Clipboard.Clear();
    }

    /// <summary>
    /// Returns true once the vault is open, even if the user then declines to choose a new
    /// passphrase. A blank or cancelled entry, or a code that fails, returns false.
    /// </summary>
    private static bool RecoverWithCode(Window owner)
    {
        var code = Ui.Ask(owner, "Forgotten your passphrase?",
            "Type your recovery code (the one you wrote down, like ABCD-EFGH-…):", "");
        if (string.IsNullOrWhiteSpace(code)) return false;
        if (!Vault.UnlockWithRecoveryCode(code))
        {
            MessageBox.Show(owner, "That recovery code doesn't open your passwords. Please check it and try again.",
                "Recovery code", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        var p = ChoosePassphrase(owner, "Choose a new vault passphrase");
        if (p == null) return true; // unlocked; just no new passphrase chosen
        // The same code that unlocked the vault is passed again to set the new passphrase.
        Vault.ResetWithRecoveryCode(code, p);
        MessageBox.Show(owner, "Done. Your new passphrase works from now on, and your recovery " +
                               "code is still the same.", "Vault passphrase");
        return true;
    }

    /// <summary>
    /// Allows up to three passphrase attempts. Cancelling the prompt or the warning returns false.
    /// Yes hands the result over to the recovery-code path. No goes on to the next try, and after
    /// the third wrong one the method returns false.
    /// </summary>
    private static bool AskPassphrase(Window owner, string why)
    {
        for (int tries = 0; tries < 3; tries++)
        {
            var p = Ui.Ask(owner, "Vault passphrase", why, "", secret: true);
            if (p == null) return false;
            if (Vault.Unlock(p)) return true;
            var r = MessageBox.Show(owner,
                "That isn't the right passphrase.\n\nForgotten it? Press Yes to use your recovery " +
                "code instead, or No to try again.",
                "Vault passphrase", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (r == MessageBoxResult.Yes) return RecoverWithCode(owner);
            if (r == MessageBoxResult.Cancel) return false;
        }
        return false;
    }

    // ---------------------------------------------------------------------
    // Voice and video messages, and the key that opens them

    // toSave: an index that is there but can't be read throws, so it is never written over with less.
    private static List<VoiceMessage> LoadMessages(bool toSave = false)
    {
        // Protected.Read giving null means an empty list, unless toSave is set and the index file
        // exists. In that case the method throws, so callers that write don't replace an
        // unreadable index with a shorter one. Without toSave, any failure, including bad JSON,
        // becomes an empty list.
        try
        {
            return JsonSerializer
                .Deserialize<List<VoiceMessage>>(Protected.Read(VoicemailIndex)
                    ?? (toSave && File.Exists(VoicemailIndex) ? throw new IOException("the message index can't be read") : "[]")) ?? new();
        }
        catch when (!toSave) { return new(); }
    }

    private static void SaveMessages(List<VoiceMessage> list) =>
        Protected.Write(VoicemailIndex, JsonSerializer.Serialize(list));

    private static string MessageFile(string id) => Path.Combine(VoicemailDir, id + ".msg");

    /// <summary>
    /// Accepts 3 to 39 letters or digits. That rules out dots and path separators, so MessageFile
    /// always builds a name directly inside VoicemailDir.
    /// </summary>
    private static bool SafeId(string id) =>
        id.Length is > 2 and < 40 && id.All(char.IsLetterOrDigit);

    /// <summary>
    /// The caller owns the returned RSA and must dispose it.
    /// </summary>
    private static RSA CallKey()
    {
        var rsa = RSA.Create();
        // An existing key file is read up to four times, with a 200 ms pause after each of the
        // first three failures. After the fourth failure the exception filter no longer matches,
        // so the method disposes and throws. It never creates a new key in that case.
        if (File.Exists(CallKeyFile))
            for (int attempt = 0; ; attempt++)
                try
                {
                    rsa.ImportPkcs8PrivateKey(Protected.Unprotect(File.ReadAllBytes(CallKeyFile)), out _);
                    break;
                }
                catch (Exception e) when (attempt < 3)
                {
                    // A transient read failure (the file is also read by the registration
                    // check) was read as "no keys on this computer" and replaced the key the
                    // registration was built around. Never make a new key without being sure.
                    LogError($"Call key couldn't be read (try {attempt + 1}): {e.GetType().Name} {e.Message}");
                    Thread.Sleep(200);
                }
                catch
                {
                    rsa.Dispose();
                    throw new InvalidOperationException("This computer's message key couldn't be read.");
                }
        else
        {
            rsa.Dispose();
            // A 2048-bit key is made only when no key file exists. Its PKCS#8 private key is
            // written protected.
            rsa = RSA.Create(2048);
            Directory.CreateDirectory(DataDir);
            File.WriteAllBytes(CallKeyFile, Protected.Protect(rsa.ExportPkcs8PrivateKey()));
        }
        return rsa;
    }

    private async Task SendDeviceKeyAsync()
    {
        // The flag is set only after the call succeeds, so a failed send is tried again on the
        // next inbox.
        if (_deviceKeySent || AccountToken() == null) return;
        using var rsa = CallKey();
        await CallsCall("/devicekey", new { key = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) });
        _deviceKeySent = true;
    }

    /// <summary>
    /// Sends an authenticated GET and returns the raw body. A non-success status throws.
    /// </summary>
    private static async Task<byte[]> CallsBytes(string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, CallsApi + path);
        var token = AccountToken();
        if (token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var res = await CallsHttp.SendAsync(req);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsByteArrayAsync();
    }

    private async Task OnInboxExtrasAsync(JsonElement inbox)
    {
        if (inbox.TryGetProperty("notices", out var notices) && notices.ValueKind == JsonValueKind.Array)
            foreach (var n in notices.EnumerateArray())
                CallToast("Message expired", n.GetString() ?? "");
        // Failing to send the device key is ignored so that collecting messages still goes ahead.
        try { await SendDeviceKeyAsync(); } catch { }
        if (inbox.TryGetProperty("voicemail", out var vm) && vm.ValueKind == JsonValueKind.Number && vm.GetInt32() > 0)
            await CollectMessagesAsync();
    }

    private async Task CollectMessagesAsync()
    {
        // The flag is set before the first await, so a second inbox arriving during a collection
        // returns at once.
        if (_collecting) return;
        _collecting = true;
        try
        {
            var list = await CallsCall("/vm/list");
            using var rsa = CallKey();
            // Loads with toSave so an unreadable index throws into the outer catch, and nothing is
            // collected or acknowledged.
            var saved = LoadMessages(toSave: true);
            var fresh = new List<VoiceMessage>();
            foreach (var m in list.GetProperty("messages").EnumerateArray())
            {
                var id = Str(m, "id");
                if (!SafeId(id)) continue;
                try
                {
                    // A message already in the index is only acknowledged again. This covers a run
                    // that saved it but failed before telling the server.
                    if (saved.Any(s => s.Id == id)) { await CallsCall("/vm/collected", new { id }); continue; }
                    var blob = await CallsBytes("/vm/data?id=" + Uri.EscapeDataString(id));
                    var aesKey = rsa.Decrypt(Convert.FromBase64String(Str(m, "key")), RSAEncryptionPadding.OaepSHA256);
                    var iv = Convert.FromBase64String(Str(m, "iv"));
                    // The blob is ciphertext followed by a 16-byte GCM tag, so at least one byte
                    // of ciphertext is required. For example, a 116-byte blob gives 100 bytes of
                    // ciphertext and a tag at offsets 100 to 115.
                    if (blob.Length < 17) throw new InvalidDataException("too short");
                    var ct = new byte[blob.Length - 16];
                    using (var gcm = new AesGcm(aesKey, 16))
                        gcm.Decrypt(iv, blob.AsSpan(0, blob.Length - 16), blob.AsSpan(blob.Length - 16), ct);
                    Directory.CreateDirectory(VoicemailDir);
                    // The order is: decrypted file first, then the index entry, then the
                    // acknowledgement. The server is told only about messages that are already
                    // stored here.
                    File.WriteAllBytes(MessageFile(id), Protected.Protect(ct));
                    var item = new VoiceMessage
                    {
                        Id = id,
                        From = Str(m, "from"),
                        FromCode = Str(m, "fromCode"),
                        Kind = Str(m, "kind"),
                        Seconds = m.TryGetProperty("seconds", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0,
                        Sent = m.TryGetProperty("created", out var t) && t.ValueKind == JsonValueKind.Number
                            ? DateTimeOffset.FromUnixTimeMilliseconds(t.GetInt64()).LocalDateTime
                            : DateTime.Now,
                        Received = DateTime.Now,
                    };
                    saved.Add(item);
                    fresh.Add(item);
                    SaveMessages(saved);
                    await CallsCall("/vm/collected", new { id });
                }
                catch (Exception e) { LogError("Collecting message " + id + ": " + e.Message); }
            }
            foreach (var f in fresh)
                CallToast("New message", $"{f.From} left you a " + (f.Kind == "video" ? "video" : f.Kind == "text" ? "typed" : "voice") + " message. Open it from the 📞 Calls menu.");
            if (fresh.Count > 0) { UpdateCallsBadge(); RefreshMessagesPages(); }
        }
        catch (Exception e) { LogError("Collecting messages: " + e.Message); }
        finally { _collecting = false; }
    }

    /// <summary>Delete old messages per the "keep" setting, on this computer.</summary>
    private static void TidyMessages()
    {
        try
        {
            var list = LoadMessages(toSave: true);
            var keep = S.VoicemailKeep;
            var gone = list.Where(m => keep switch
            {
                "heard" => m.Heard is { } h && DateTime.Now - h > TimeSpan.FromHours(1),
                "30" or "90" or "365" => DateTime.Now - m.Received > TimeSpan.FromDays(int.Parse(keep)),
                _ => false,
            }).ToList();
            foreach (var m in gone)
            {
                // A file that can't be deleted is still dropped from the index.
                try { File.Delete(MessageFile(m.Id)); } catch { }
                list.Remove(m);
            }
            // The index is rewritten only when something was removed. An unreadable index throws
            // above and is only logged.
            if (gone.Count > 0) SaveMessages(list);
        }
        catch (Exception e) { LogError("Tidying messages: " + e.Message); }
    }

    /// <summary>
    /// Uses the non-saving load, so a damaged index counts as zero unheard.
    /// </summary>
    private static int UnheardCount() => LoadMessages().Count(m => m.Heard == null);

    private static void UpdateCallsBadge()
    {
        foreach (var w in _windows) w.UpdateCallsBadgeHere();
    }

    private void UpdateCallsBadgeHere()
    {
        // The badge adds unheard voice messages to unread chats, and shows "99+" above 99.
        int n = UnheardCount() + ChatUnread();
        if (n <= 0)
        {
            CallsButton.Content = "📞";
        }
        else
        {
            CallsButton.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = "📞", VerticalAlignment = VerticalAlignment.Center },
                    new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0xE5, 0x1C, 0x23)),
                        CornerRadius = new CornerRadius(10),
                        MinWidth = 20,
                        Height = 20,
                        Padding = new Thickness(6, 0, 6, 0),
                        Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        BorderBrush = Brushes.White,
                        BorderThickness = new Thickness(1.5),
                        Child = new TextBlock
                        {
                            Text = n > 99 ? "99+" : n.ToString(),
                            Foreground = Brushes.White,
                            FontWeight = FontWeights.Bold,
                            FontSize = 12,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                },
            };
        }
        // Example: n = 1 gives "Calls: 1 new message", and n = 3 gives "Calls: 3 new messages".
        CallsButton.ToolTip = n > 0 ? $"Calls: {n} new message{(n == 1 ? "" : "s")}" : "Calls: free calls to Bothy users, your phone number, messages";
    }

    /// <summary>Open the Messages page, or switch to it if it's already open somewhere.</summary>
    private async Task OpenMessagesAsync()
    {
        var existing = AllTabs.FirstOrDefault(t =>
        {
            // A tab whose web view throws when asked for its source is treated as not being the
            // Messages page.
            try { return t.View.CoreWebView2?.Source?.StartsWith(MessagesUrl) == true; }
            catch { return false; }
        });
        // An existing Messages tab is focused and reloaded so its list is current; otherwise a new
        // tab is opened.
        if (existing != null) { FocusTab(existing); existing.View.CoreWebView2?.Reload(); }
        else await NewNormalTabAsync(MessagesUrl);
    }

    /// <summary>Pages read the message list live - refresh any Messages page that's open now.</summary>
    private static void RefreshMessagesPages()
    {
        foreach (var t in AllTabs)
        {
            try
            {
                // The script calls loadMessages only if the page defines it. The call is not
                // awaited, and errors from any tab are ignored.
                if (t.View.CoreWebView2?.Source?.StartsWith(MessagesUrl) == true)
                    _ = t.View.CoreWebView2.ExecuteScriptAsync("window.loadMessages && loadMessages()");
            }
            catch { }
        }
    }
}
