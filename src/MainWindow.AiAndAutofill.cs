/*
 * Runs a browser window's helper panel: page jobs (summarise, explain, ask, fill a form) sent to a
 * server, reading aloud, zoom, and autofill of saved details and cards from the vault. RunJobAsync
 * reads the page, keeps up to eight question-and-answer turns for one URL in _chat, sends them
 * with the request, and redraws the panel through ShowChat. Fill_Click collects the form's boxes
 * with a script, asks the server which details go where, and applies that plan in the page. For
 * autofill, SetUpAutofillAsync injects a script into each non-private tab, and the page's messages
 * arrive at OnAutofillMessage. There, "af-form" sets the tab flags read by UpdateFillButton,
 * "af-focus" sends offers back into the page, "af-pick" fills through FillAsync, and "af-sent"
 * offers to save details.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Speech.Synthesis;

namespace AlnoLio;

public partial class MainWindow
{
    // ---------------------------------------------------- what's on the page

    /// <summary>One request. Handles its own "working..." light and its own errors.</summary>
    private async Task RunJobAsync(string job, string working, string? question = null)
    {
        // One job at a time: a click while a request is still out is ignored, not queued.
        if (_busy) return;

        if (OnStartPage())
        {
            AnswerBox.Text = "Open a web page first, then ask me about it.";
            return;
        }

        // Any reading aloud is stopped before the request so an old answer isn't still being
        // spoken while a new one is fetched.
        StopReading();
        // SetBusy(true) is paired with SetBusy(false) in finally, so every early return below
        // still clears the working light.
        SetBusy(true, working);
        try
        {
            var info = await ReadPageAsync();
            // && binds tighter than ||, so the page is unreadable only when both the text and the
            // selection are blank after trimming; a selection alone is enough.
            if (info == null || info.text.Trim().Length == 0 && info.selection.Trim().Length == 0)
            {
                AnswerBox.Text = "I couldn't read any text on this page.";
                return;
            }

            // A memory of this page, so follow-ups like "what does that mean" keep their context.
            if (info.url != _chatUrl)
            {
                // A change of URL drops the old turns before the request, so questions about
                // another page are never sent as context.
                _chat.Clear();
                _chatUrl = info.url;
            }
            // Turns become objects with named properties because a value tuple's elements are
            // fields, which System.Text.Json skips by default.
            var turns = _chat.Select(t => new { q = t.q, a = t.a }).ToArray();

            // The current turn isn't in turns yet; it travels as job and question. On a null
            // answer the method returns and finally clears the light.
            var answer = await AskServerAsync(new { job, page = info, question, turns });
            if (answer == null) return;

            // A reply without an "answer" property is dropped and the chat stays as it was.
            if (!answer.Value.TryGetProperty("answer", out var text)) return;
            // The label stored for the turn: for example job "ask" with question "  what's this? "
            // stores "what's this?", and a blank question stores the on-screen default.
            var asked = job switch
            {
                "summarise" => "Summarise this page.",
                "explain" => "Explain this letter or form.",
                _ => string.IsNullOrWhiteSpace(question) ? "Answer the questions on screen." : question.Trim(),
            };
            _chat.Add((asked, Tidy(text.GetString())));
            while (_chat.Count > 8) _chat.RemoveAt(0);
            ShowChat();
            // The question box is cleared only after a successful ask, so a failed one leaves the
            // typed question in place.
            if (job == "ask") QuestionBox.Clear();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Redraw the answer panel from the conversation so far.</summary>
    private void ShowChat()
    {
        // With a single turn the answer shows alone; from two turns on, each is headed "▶ You:"
        // with its question, and the turns are separated by blank lines.
        AnswerBox.Text = _chat.Count == 1
            ? _chat[0].a
            : string.Join("\n\n", _chat.Select(t => "▶ You: " + t.q + "\n\n" + t.a));
        // Scrolls so the newest answer is in view.
        AnswerBox.ScrollToEnd();
    }

    /// <summary>The memory belongs to one page – drop it.</summary>
    private void ForgetChat()
    {
        _chat.Clear();
        // A null URL never equals a page's URL, so the next job starts a fresh conversation.
        _chatUrl = null;
    }

    private void NewChat_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while busy, since a reply still in flight would otherwise land in the chat just
        // reset.
        if (_busy) return;
        StopReading();
        ForgetChat();
        QuestionBox.Clear();
        AnswerBox.Text = "Pick a job above. The answer appears here.";
        QuestionBox.Focus();
    }

    private async void Summarise_Click(object sender, RoutedEventArgs e)
        => await RunJobAsync("summarise", "Reading the page...");

    private async void Explain_Click(object sender, RoutedEventArgs e)
        => await RunJobAsync("explain", "Reading it carefully...");

    private async void Ask_Click(object sender, RoutedEventArgs e)
    {
        // An empty question is still sent; the server is then asked to answer the questions on
        // screen, and the working text says so.
        var q = QuestionBox.Text.Trim();
        await RunJobAsync("ask", q.Length == 0 ? "Finding the questions on screen..." : "Looking for the answer...", q);
    }

    /// <summary>Enter in the question box = Ask.</summary>
    private void QuestionBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking the key handled before asking stops it from going on to other handlers.
            e.Handled = true;
            // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed straight
            // to the click handler.
            Ask_Click(sender, e);
        }
    }

    // ------------------------------------------------------------- fill in

    private async void Fill_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        if (OnStartPage())
        {
            AnswerBox.Text = "Open the form you want filled in first.";
            return;
        }

        // The details sent come from the panel's text box, not from the vault's saved profiles.
        var details = DetailsBox.Text.Trim();
        if (details.Length == 0)
        {
            AnswerBox.Text = "First add your details in \"My details\" at the bottom of this panel, then press Save.";
            return;
        }

        var core = _active!.View.CoreWebView2;
        // Filling in rewrites the page, so reading aloud and the chat about it stop.
        StopReading();
        // Filling changes the page, so the chat about its old contents is dropped.
        ForgetChat();
        SetBusy(true, "Looking at the form...");
        try
        {
            // ExecuteScriptAsync hands the script's string back as JSON, so it is unwrapped
            // first and then read as an array.
            var raw = JsonSerializer.Deserialize<string>(
                await core.ExecuteScriptAsync(CollectFieldsJs)) ?? "[]";
            // The unwrapped string is parsed again; GetArrayLength throws for any JSON kind other
            // than an array.
            var fields = JsonSerializer.Deserialize<JsonElement>(raw);
            if (fields.GetArrayLength() == 0)
            {
                AnswerBox.Text = "I couldn't find a form to fill in on this page.";
                return;
            }

            // The page text is read only after boxes are found, so the server gets both the boxes
            // and their surrounding context.
            var info = await ReadPageAsync();
            AnswerBox.Text = $"Found {fields.GetArrayLength()} boxes. Working out what goes where...";

            // fields goes back as the JsonElement it was read as, so the server gets the boxes
            // exactly as the page script reported them.
            var plan = await AskServerAsync(new { job = "fill", page = info, fields, details });
            if (plan == null) return;

            // Unlike "note" below, "fields" is required: GetProperty throws when it is missing.
            var mapping = plan.Value.GetProperty("fields");
            var filled = await core.ExecuteScriptAsync($"({ApplyFieldsJs})({mapping.GetRawText()})");
            var note = plan.Value.TryGetProperty("note", out var n) ? Tidy(n.GetString()) : "";

            AnswerBox.Text =
                $"I've filled in {filled} box(es), highlighted in yellow.\n\n" +
                "Please check every one before you press the form's own submit button. I never submit forms for you." +
                (note.Length > 0 ? "\n\n" + note : "");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SaveDetails_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing when the folder already exists, so the first save also
        // works.
        Directory.CreateDirectory(DataDir);
        // Overwrites the whole file with the box's current text.
        File.WriteAllText(DetailsFile, DetailsBox.Text);
        AiStatus.Text = "Your details are saved on this computer.";
    }

    // ------------------------------------------------------------- read aloud

    /// <summary>A voice for reading aloud – British English where one is installed.</summary>
    private SpeechSynthesizer MakeVoice()
    {
        var voice = new SpeechSynthesizer();
        voice.SetOutputToDefaultAudioDevice();
        try
        {
            // Picks the first enabled voice whose culture is exactly en-GB; any failure while
            // looking keeps the default voice.
            var british = voice.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.Name == "en-GB");
            if (british != null) voice.SelectVoice(british.VoiceInfo.Name);
        }
        catch
        {
            // keep the default voice
        }
        // SpeakCompleted can be raised off the UI thread, so resetting the button's label goes
        // through the Dispatcher.
        voice.SpeakCompleted += (_, _) => Dispatcher.Invoke(() => ReadBtn.Content = "🔊 Read aloud");
        return voice;
    }

    private void StopReading()
    {
        // Before any voice has been made, this only resets the label.
        _voice?.SpeakAsyncCancelAll();
        ReadBtn.Content = "🔊 Read aloud";
    }

    // ------------------------------------------------------------- zoom

    private void Bigger_Click(object sender, RoutedEventArgs e) => Zoom(0.1);

    private void Smaller_Click(object sender, RoutedEventArgs e) => Zoom(-0.1);

    private void Zoom(double step)
    {
        if (_active == null) return;
        // Rounding to one decimal keeps repeated steps from drifting, and the clamp holds 50% to
        // 300%: Bigger at 3.0 stays 3.0, and Smaller at 0.5 stays 0.5.
        _active.View.ZoomFactor = Math.Clamp(Math.Round(_active.View.ZoomFactor + step, 1), 0.5, 3.0);
        UpdateZoomText();
    }

    private void UpdateZoomText()
    {
        // Shows 100% when there is no active tab; a factor of 1.3 shows 130%.
        ZoomText.Text = $"{Math.Round((_active?.View.ZoomFactor ?? 1.0) * 100)}%";
    }

    // ================================================================ autofill

    /// <summary>Runs in every page of this browser – this one, and any new tab.</summary>
    private async Task SetUpAutofillAsync(BrowserTab tab)
    {
        // A private tab never builds a profile, and asks nothing about saved ones.
        if (tab.IsPrivate)
        {
            return;
        }
        // WebView2 runs this script in every document the tab loads from now on, before that
        // document's own scripts.
        await tab.View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(AutofillScript.Value);

        // Each new navigation clears the form flags, so the fill button hides until the new page
        // reports a form; redirects belong to the same navigation and are skipped.
        tab.View.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (!e.IsRedirected)
            {
                tab.AfAddress = tab.AfCard = false;
                // Only the active tab's button in its own window needs refreshing.
                if (tab == tab.Win._active) tab.Win.UpdateFillButton();
            }
        };
    }

    // ---- profiles and cards, from the encrypted vault ----

    private static List<FillProfile> Profiles => Vault.Data?.Profiles ?? new();
    /// <summary>
    /// With no vault data, each read gives a new empty list, so counts are zero and loops do
    /// nothing.
    /// </summary>
    private static List<SavedCard> Cards => Vault.Data?.Cards ?? new();

    /// <summary>A line of plain text to show beside a set of details – never a card number.</summary>
    private static string Summary(FillProfile p) =>
        string.Join(", ", new[] { p.FullName, p.Line1, p.Town, p.Postcode }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>A card line. The number stays masked – this is what is shown in a menu.</summary>
    private static string Summary(SavedCard c) =>
        $"{c.Masked}  ·  expires {c.ExpMonth:00}/{c.ExpYear % 100:00}" + (c.NameOnCard.Length > 0 ? $"  ·  {c.NameOnCard}" : "");

    internal void OnAutofillMessage(BrowserTab tab, string kind, JsonElement msg)
    {
        // A private tab remembers and records nothing. With filling in switched off, only the
        // offers in a box and the choices from them still come through.
        if (tab.IsPrivate || !S.AutofillOn && kind != "af-focus" && kind != "af-pick") return;

        // Messages come from the injected page script; each kind carries its own JSON fields.
        switch (kind)
        {
            // The page says what it found on the form being filled in.
            case "af-form":
                // Only a JSON true counts; a missing, false or string value leaves the flag false.
                tab.AfAddress = msg.TryGetProperty("address", out var a) && a.ValueKind == JsonValueKind.True;
                tab.AfCard = msg.TryGetProperty("card", out var c) && c.ValueKind == JsonValueKind.True;
                if (tab == _active) UpdateFillButton();
                break;

            // The cursor is in a box that fills itself in.
            case "af-focus":
            {
                // Any kind other than "card" gets address offers.
                var card = msg.TryGetProperty("kind", out var k) && k.ToString() == "card";
                var offers = new List<object>();

                // A site that will want an email sometimes gets a disposable address of its own.
                if (msg.TryGetProperty("field", out var field) && field.ToString() == "email" && S.HiddenMailOn
                    && Uri.TryCreate(tab.View.CoreWebView2?.Source, UriKind.Absolute, out var src) && src.Scheme == "https")
                    offers.Add(new { id = "hidden", label = "🛡 Use a hidden address for " + src.Host, sub = "Keeps your real email private. Its emails arrive in ✉ Hidden mail." });

                // The hidden-address offer needs neither the vault nor autofill; saved entries
                // need both, so with filling off only a hidden address can appear.
                if (S.AutofillOn && !Vault.Locked)
                    offers.AddRange(card
                        ? Cards.Select(x => new { id = x.Id, label = x.Label.Length > 0 ? x.Label : "Card", sub = Summary(x) })
                        : Profiles.Select(x => new { id = x.Id, label = x.Label, sub = Summary(x) }));

                var arr = offers.ToArray();
                // With nothing to offer, the page is not called at all.
                if (arr.Length == 0) return;
                // Offers and kind go in as JSON literals, and the && guard makes this a no-op when
                // the page lacks the injected function.
                tab.View.CoreWebView2.ExecuteScriptAsync(
                    "window.__ptAfShow && window.__ptAfShow(" + JsonSerializer.Serialize(arr) + ", " + JsonSerializer.Serialize(card ? "card" : "address") + ")");
                break;
            }

            // They chose a hidden address, a set of details or a card.
            case "af-pick":
            {
                // Only a JSON string gives an id; any other kind gives null.
                var id = msg.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
                // The hidden choice is handled before the autofill check, matching the opening
                // filter that lets picks through when filling is off.
                if (id == "hidden")
                {
                    UseHiddenAddressAsync(tab);
                    return;
                }
                if (!S.AutofillOn) return;
                var isCard = msg.TryGetProperty("kind", out var pk) && pk.ToString() == "card";
                if (id == null) return;
                // Started without awaiting; the message handler returns at once.
                _ = FillAsync(tab, id, isCard);
                break;
            }

            case "af-sent":
                // A submitted form's values arrive as an object under "d".
                if (msg.TryGetProperty("d", out var d) && d.ValueKind == JsonValueKind.Object)
                    OfferToSaveDetails(tab, d);
                break;
        }
    }

    private async Task FillAsync(BrowserTab tab, string id, bool card)
    {
        // A locked vault is offered for unlocking; if that fails, nothing is filled.
        if (Vault.Locked && !UnlockVault()) return;
        object? item;
        if (card)
        {
            // An unknown id ends the fill silently.
            var c = Cards.FirstOrDefault(x => x.Id == id);
            if (c == null) return;
            // A saved card earns a check against the real thing – never assumed present.
            if (!await ConfirmForCardAsync()) return;
            item = c;
        }
        else item = Profiles.FirstOrDefault(x => x.Id == id);
        // The tab is checked again after the awaited steps, since time may have passed during the
        // card check.
        if (item == null || !TabAlive(tab)) return;
        await tab.View.CoreWebView2.ExecuteScriptAsync("window.__ptAfFill && window.__ptAfFill(" + JsonSerializer.Serialize(item) + ")");
        // Only a card fill leaves a note, because the security code is never saved.
        if (card) ShowBar(tab, "af", "Card details filled in. Type the 3-digit security code from the back of your card yourself.");
    }

    /// <summary>Light up, or fade, the fill button to suit what this page is really asking for.</summary>
    internal void UpdateFillButton()
    {
        // Read once so the checks below all see the same tab.
        var tab = _active;
        // Shown for a page asking for something saved, or asking for anything while the vault is
        // locked, when counts can't be known. Example: a card form with no cards stays hidden when
        // unlocked but shows while locked.
        var show = S.AutofillOn && tab is { IsPrivate: false } &&
                   ((tab.AfAddress && Profiles.Count > 0) || (tab.AfCard && Cards.Count > 0)
                    || ((tab.AfAddress || tab.AfCard) && Vault.Locked));
        FillButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One menu to reach everything – and the way into the details and cards.</summary>
    private void FillButton_Click(object sender, RoutedEventArgs e)
    {
        var tab = _active;
        if (tab == null) return;
        if (Vault.Locked && !UnlockVault()) return;

        var menu = new ContextMenu { PlacementTarget = FillButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Profiles appear only on an address form, and cards only on a card form that has some;
        // the manage item is always last.
        if (tab.AfAddress)
            foreach (var p in Profiles)
            {
                var m = new MenuItem { Header = p.Label + "  —  " + Summary(p) };
                // Copied into a local so each menu item's handler captures its own id.
                var id = p.Id;
                m.Click += async (_, _) => await FillAsync(tab, id, false);
                menu.Items.Add(m);
            }
        if (tab.AfCard && Cards.Count > 0)
        {
            if (menu.Items.Count > 0) menu.Items.Add(new Separator());
            foreach (var c in Cards)
            {
                var m = new MenuItem { Header = "💳 " + (c.Label.Length > 0 ? c.Label : "Card") + "  —  " + Summary(c) };
                var id = c.Id;
                m.Click += async (_, _) => await FillAsync(tab, id, true);
                menu.Items.Add(m);
            }
        }
        // A separator only when entries sit above the manage item.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var manage = new MenuItem { Header = "Your details and cards…" };
        manage.Click += (_, _) => ShowDetailsWindow();
        menu.Items.Add(manage);
        // Opening the menu shows it below the fill button.
        menu.IsOpen = true;
    }

    private void OfferToSaveDetails(BrowserTab tab, JsonElement d)
    {
        // Nothing is offered while locked, because saving needs the vault's data.
        if (Vault.Locked) return;
        // G gives "" for a missing or non-string value, so every field below is a string.
        string G(string key) => d.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var name = G("name");
        // Given "Ann" with a blank family name gives "Ann"; Trim drops the joining space.
        if (name.Length == 0) name = (G("given") + " " + G("family")).Trim();
        var p = new FillProfile
        {
            FullName = name, Organisation = G("org"),
            Email = G("email"), Phone = G("tel"),
            Line1 = G("line1").Length > 0 ? G("line1") : G("street").Split('\n')[0],
            Line2 = G("line2"), Town = G("town"), County = G("county"),
            Postcode = G("postcode").ToUpperInvariant(),
            Country = G("country").Length > 0 ? G("country") : "United Kingdom",
        };
        // A profile with no address line, email or phone is not offered.
        if (p.Line1.Length == 0 && p.Email.Length == 0 && p.Phone.Length == 0) return;   // nothing worth keeping

        // Already saved? Then it needs no asking – and nothing happens for it.
        if (Profiles.Any(new FillOffer { p = p }.SameAs)) return;   // same person and address; Equals only matched the same object

        // The bar shows the summary, so the user can see what would be saved.
        ShowBar(tab, "af-save", "Save these details for next time? (" + Summary(p) + ")",
            new BarButton("Save", () =>
            {
                // The id is the first ten hex characters of a new GUID.
                p.Id = Guid.NewGuid().ToString("N")[..10];
                // Inserted first, so the newest details lead the lists and menus.
                Vault.Data!.Profiles.Insert(0, p);
                Vault.Save();
                SyncSoon();   // ...and on their other computers
            }),
            new BarButton("Not now", () => { }));
    }

    // ------------------------------------------------------------- settings

    private void AddAutofillSettings(StackPanel sp)
    {
        sp.Children.Add(Ui.Heading("Filling in forms"));

        var on = new CheckBox
        {
            Content = new TextBlock { Text = "Offer my saved details when I click into a form", TextWrapping = TextWrapping.Wrap },
            IsChecked = S.AutofillOn,
            Margin = new Thickness(0, 4, 0, 4),
        };
        // Each change is saved at once, and every open window refreshes its fill button.
        on.Checked += (_, _) => { S.AutofillOn = true; S.Save(); foreach (var w in _windows) w.UpdateFillButton(); };
        on.Unchecked += (_, _) => { S.AutofillOn = false; S.Save(); foreach (var w in _windows) w.UpdateFillButton(); };
        sp.Children.Add(on);

        sp.Children.Add(Ui.Note("Before a saved card fills in, check it's me with:"));
        var check = new ComboBox { Width = 380, HorizontalAlignment = HorizontalAlignment.Left };
        // The code word goes in Tag; the item equal to the saved choice is preselected, and if
        // none match, none is.
        foreach (var (v, l) in new[] { ("hello", "Windows Hello (PIN, fingerprint or face)"), ("passphrase", "My vault passphrase") })
            check.Items.Add(new ComboBoxItem { Content = l, Tag = v, IsSelected = v == S.CardCheck });
        // Only an item whose Tag is a string changes the setting.
        check.SelectionChanged += (_, _) => { if (check.SelectedItem is ComboBoxItem { Tag: string v }) { S.CardCheck = v; S.Save(); } };
        sp.Children.Add(check);
        sp.Children.Add(Ui.Row(Ui.Btn("Your details and cards…", ShowDetailsWindow)));
        sp.Children.Add(Ui.Note("Kept locked in your password vault. A card's 3-digit security code is never saved."));
    }

    // ---------------------------------------------------------- the details window

    private void ShowDetailsWindow()
    {
        // Both lists come from the vault, so it has to be unlocked first.
        if (Vault.Locked && !UnlockVault()) return;
        var w = Ui.MakeWindow(this, "Your details and cards", 620, 600);
        var outer = new StackPanel { Margin = new Thickness(18) };
        var list = new StackPanel();
        // Rebuild redraws this list and also refreshes every window's fill button, since adding or
        // removing entries changes what it shows.
        void Rebuild() { Fill(); foreach (var x in _windows) x.UpdateFillButton(); }   // the first set of details lights the button
        void Fill()
        {
            // Cleared first so that each redraw starts empty instead of appending.
            list.Children.Clear();

            list.Children.Add(Ui.Heading("Sets of details"));
            list.Children.Add(Ui.Note("Forms offer to fill these in, so a second address is one click away."));
            foreach (var p in Profiles)
            {
                // Each row gets an edit action and a delete action; after either one, the list is
                // rebuilt.
                list.Children.Add(SavedRow($"{p.Label}", Summary(p), () => EditProfile(w, p, Rebuild), () =>
                {
                    Vault.Data!.Profiles.Remove(p);
                    Vault.Data.ProfilesGone.Add(new Gone { Key = p.Id, At = DateTime.Now });   // else sync brings it back
                    Vault.Save();
                    SyncSoon();
                    Rebuild();
                }));
            }
            list.Children.Add(Ui.Row(Ui.Btn("＋ Add a set of details", () => EditProfile(w, null, Rebuild))));

            list.Children.Add(Ui.Heading("Cards"));
            list.Children.Add(Ui.Note("Kept encrypted in your vault. Only the last four digits are ever shown. Before one fills in, you're asked to check it's you – and the 3-digit security code is never saved, so you type it in the form yourself."));
            foreach (var c in Cards)
            {
                list.Children.Add(SavedRow("💳 " + (c.Label.Length > 0 ? c.Label : "Card"), Summary(c), () => EditCard(w, c, Rebuild), () =>
                {
                    Vault.Data!.Cards.Remove(c);
                    // Card deletions are recorded too, like profiles, so that sync keeps them
                    // deleted.
                    Vault.Data.CardsGone.Add(new Gone { Key = c.Id, At = DateTime.Now });
                    Vault.Save();
                    SyncSoon();
                    Rebuild();
                }));
            }
            list.Children.Add(Ui.Row(Ui.Btn("＋ Add a card", () => EditCard(w, null, Rebuild))));
        }
        Fill();
        outer.Children.Add(new ScrollViewer { Content = list, MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = outer;
        // Modal: the call returns only once the window closes.
        w.ShowDialog();
    }

    /// <summary>
    /// Returns the panel with an adder; each call appends a label and its box, so the order of the
    /// calls sets the form's order.
    /// </summary>
    private static (StackPanel sp, Func<string, string, TextBox> field) FormPanel()
    {
        var sp = new StackPanel { Margin = new Thickness(18) };
        Func<string, string, TextBox> f = (label, value) =>
        {
            sp.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            var box = new TextBox { Text = value, Padding = new Thickness(4) };
            sp.Children.Add(box);
            return box;
        };
        return (sp, f);
    }

    private void EditProfile(Window owner, FillProfile? p, Action done)
    {
        var w = Ui.MakeWindow(owner, p == null ? "Add a set of details" : "Edit your details", 460, 720);
        var (sp, f) = FormPanel();
        // Every box starts from the existing value, or blank when adding, except Country, which
        // defaults as shown.
        var label = f("Name this set (e.g. Home, CyvaVo)", p?.Label ?? "");
        var name = f("Full name", p?.FullName ?? "");
        var org = f("Organisation (optional)", p?.Organisation ?? "");
        var email = f("Email", p?.Email ?? "");
        var phone = f("Phone", p?.Phone ?? "");
        var l1 = f("Address line 1", p?.Line1 ?? "");
        var l2 = f("Address line 2", p?.Line2 ?? "");
        var town = f("Town", p?.Town ?? "");
        var county = f("County", p?.County ?? "");
        var pc = f("Postcode", p?.Postcode ?? "");
        var country = f("Country", p?.Country ?? "United Kingdom");

        sp.Children.Add(Ui.Row(Ui.Btn("Save", () =>
        {
            // A name is required because it is the heading shown in menus and lists.
            if (label.Text.Trim().Length == 0) { MessageBox.Show(w, "Give this set a name, e.g. Home.", "Your details"); return; }
            // Editing changes the existing profile in place; only a new one gets an id and is
            // added below.
            var e = p ?? new FillProfile { Id = Guid.NewGuid().ToString("N")[..10] };
            e.Label = label.Text.Trim(); e.FullName = name.Text.Trim(); e.Organisation = org.Text.Trim();
            e.Email = email.Text.Trim(); e.Phone = phone.Text.Trim();
            e.Line1 = l1.Text.Trim(); e.Line2 = l2.Text.Trim(); e.Town = town.Text.Trim();
            // Postcodes are upper-cased, the same as details saved from a page, so the two compare
            // alike.
            e.County = county.Text.Trim(); e.Postcode = pc.Text.Trim().ToUpperInvariant();
            e.Country = country.Text.Trim(); e.Updated = DateTime.Now;
            if (p == null) Vault.Data!.Profiles.Add(e);
            Vault.Save();
            SyncSoon();
            w.Close();
            // The window is closed before done runs, so the caller's redraw happens after the edit
            // window is gone.
            done();
        })));
        w.Content = new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        w.ShowDialog();
    }

}
