using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlnoLio;

// Listening to a call: the captions as they come, the questions the other side asks and their
// answers, and the captions service (saving, translating, sharing).
public partial class MainWindow
{
    /// <summary>The most lines kept on screen: captions here, and the messages the chats page is sent.</summary>
    const int CaptionLines = 200;

    /// <summary>
    /// Paths like "listen/saved/get" are appended directly, so the trailing slash must stay.
    /// </summary>
    const string CaptionsApi = "https://api.captions.example/api/browser/";

    // One call is listened to at a time, in one window.
    static CallListener? _listener;
    /// <summary>
    /// The window the captions go to. OnCaption ignores them in any other window.
    /// </summary>
    static MainWindow? _listenWindow;
    private DateTime _listenStarted, _listenEnded;   // UTC
    private DispatcherTimer? _scanSoon;
    private ShareInfo? _share;
    private Channel<object>? _shareQueue;

    /// <summary>What the other side may speak; the first is the default, as _theirLang starts "en".</summary>
    static readonly (string name, string code)[] TheirLanguages =
    {
        ("English", "en"), ("Arabic", "ar"), ("Bengali", "bn"), ("Chinese", "zh"), ("Dutch", "nl"),
        ("French", "fr"), ("German", "de"), ("Hindi", "hi"), ("Italian", "it"), ("Japanese", "ja"),
        ("Korean", "ko"), ("Polish", "pl"), ("Portuguese", "pt"), ("Punjabi", "pa"), ("Romanian", "ro"),
        ("Russian", "ru"), ("Spanish", "es"), ("Turkish", "tr"), ("Ukrainian", "uk"), ("Urdu", "ur"),
    };

    /// <summary>A caption from the listener, on the UI thread. A partial line grows in place until
    /// it is final; an empty final is speaker echo blanked by the listener, so the partial goes.</summary>
    private void OnCaption(string who, string text, bool final)
    {
        if (!ReferenceEquals(_listenWindow, this)) return;   // late words after Stop listening
        if (!final)
        {
            // One partial per speaker, replaced by each newer guess.
            _capPartial[who] = text;
            ShowCaptions();
            SharePush(who, text, false);
            return;
        }
        // The partial is dropped before the empty check, so blanked echo vanishes from the screen.
        _capPartial.Remove(who);
        SharePush(who, text, true);
        if (text.Length == 0) { ShowCaptions(); return; }
        var line = new CapLine { who = who, text = text };
        _capLines.Add(line);
        ShowCaptions();
        AfterFinalLine(line);
    }

    private void ShowCaptions()
    {
        var sb = new StringBuilder();
        // Every line is kept for the question scan and saving; only the last CaptionLines are
        // drawn.
        foreach (var l in _capLines.TakeLast(CaptionLines)) sb.Append(l.who).Append(": ").Append(l.text).Append('\n');
        // Empty partials are skipped. The trailing " …" marks lines still being heard.
        foreach (var (who, text) in _capPartial.Where(p => p.Value.Length > 0)) sb.Append(who).Append(": ").Append(text).Append(" …\n");
        CaptionsBox.Text = sb.ToString().TrimEnd();
        CaptionsBox.ScrollToEnd();
    }

    /// <summary>Draws what this window holds of a call into its panel, whose controls are only
    /// ready once the window has loaded.</summary>
    private void ReplayCapLines()
    {
        if (_capLines.Count == 0 && _callQuestions.Count == 0) return;
        CallBox.Visibility = Visibility.Visible;
        ShowCaptions();
        QuestionsList.Children.Clear();
        foreach (var q in _callQuestions) QuestionsList.Children.Add(QuestionButton(q));
    }

    /// <summary>Stops the listener, ends any shared link, then asks whether to keep the call.</summary>
    private async Task StopListeningAsync()
    {
        // The statics are cleared before the await, so captions arriving during StopAsync are
        // dropped. A second stop also finds no listener.
        var listener = _listener;
        _listener = null;
        _listenWindow = null;
        // Unhooked so closing this window later doesn't stop listening again.
        Closed -= ListenWindowClosed;
        _scanSoon?.Stop();
        ListenBtn.Content = "\U0001F3A7 Listen to a call";
        if (listener != null)
            try { await listener.StopAsync(); }
            catch (Exception ex) { LogError("Call captions: stopping: " + ex.Message); }
        _capPartial.Clear();
        ShowCaptions();
        // -1 makes ScanForQuestionsAsync return at once until StartQuestionFinder sets it back to
        // 0.
        _scannedLines = -1;
        await EndShareAsync();
        CallStatus.Text = "Stopped listening.";
        AskToSave();
    }

    private async void ListenWindowClosed(object? sender, EventArgs e) => await StopListeningAsync();

    private void StartQuestionFinder()
    {
        _scannedLines = 0;
        _callQuestions.Clear();
        _callAnswers.Clear();
        QuestionsList.Children.Clear();
        QuestionsHint.Text = "Questions the other side asks will appear here. Click one for an answer.";
    }

    /// <summary>Asks the AI helper which of the other side's new lines hold a question, and lists
    /// the new ones. The lines are taken before asking, so an overlapping scan doesn't send them again.</summary>
    private async Task ScanForQuestionsAsync()
    {
        if (_scannedLines < 0 || _scannedLines >= _capLines.Count) return;
        var fresh = _capLines.Skip(_scannedLines).Where(l => l.who == "Them").Select(l => l.text).ToArray();
        // Our own lines are counted as scanned too, so they are never sent.
        _scannedLines = _capLines.Count;
        if (fresh.Length == 0) return;
        // The questions already found are sent as well, and repeats or blanks in the reply are
        // skipped below.
        var r = await AskServerAsync(new { job = "questions", lines = fresh, known = _callQuestions });
        if (r == null || !r.Value.TryGetProperty("questions", out var found) || found.ValueKind != JsonValueKind.Array) return;
        foreach (var q in found.EnumerateArray().Select(x => x.GetString()?.Trim() ?? ""))
        {
            if (q.Length == 0 || _callQuestions.Contains(q)) continue;
            _callQuestions.Add(q);
            QuestionsList.Children.Add(QuestionButton(q));
            QuestionsHint.Text = "Questions from the other side. Click one for an answer.";
        }
    }

    private Button QuestionButton(string q)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = "❓ " + q, TextWrapping = TextWrapping.Wrap },
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 4, 0, 0)
        };
        b.Click += async (_, _) => await AnswerQuestionAsync(q);
        return b;
    }

    /// <summary>An answer to one of the call's questions, from what has been said so far; kept with the call.</summary>
    private async Task AnswerQuestionAsync(string q)
    {
        // One answer at a time; a click while busy is ignored.
        if (_busy) return;
        StopReading();
        SetBusy(true, "▶ Question: " + q + "\n\nWorking out an answer…");
        try
        {
            var said = _capLines.TakeLast(60).Select(l => new { who = l.who, text = l.text }).ToArray();
            var r = await AskServerAsync(new { job = "answer", question = q, lines = said });
            // On no reply the answer is neither shown nor kept, and finally still clears the busy
            // state.
            if (r == null || !r.Value.TryGetProperty("answer", out var a)) return;
            var answer = Tidy(a.GetString() ?? "");
            _callAnswers.Add((q, answer));
            AnswerBox.Text = "▶ Question: " + q + "\n\n" + answer;
            AnswerBox.ScrollToHome();
        }
        finally { SetBusy(false); }
    }

    /// <summary>A call to the captions service. <paramref name="account"/> sends the account's
    /// token, otherwise the AI helper's key. Null on any failure: callers just say it didn't work.</summary>
    private async Task<JsonElement?> PostListenAsync(string path, object body, bool account)
    {
        var key = account ? AccountToken() : AccountKey();
        // Without a key no request is made.
        if (key == null) return null;
        try { return await CallJsonAsync(Http, CaptionsApi + path, body, key); }
        catch { return null; }
    }

    /// <summary>One saved call as text: its captions, then the questions and the answers found.</summary>
    private async Task<string?> SavedTextAsync(SavedRow row)
    {
        var r = await PostListenAsync("listen/saved/get", new { id = row.id }, account: true);
        if (r is not { } c || !c.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
        {
            SavedHint.Text = "Couldn't open that saved call. Check the internet connection.";
            return null;
        }
        var sb = new StringBuilder($"{row.name}: {row.started:ddd d MMM yyyy, HH:mm} to {row.ended:HH:mm}\n\n");
        foreach (var l in lines.EnumerateArray())
        {
            sb.Append(Str(l, "who")).Append(": ").Append(Str(l, "text")).Append('\n');
            // An "original" text, when present, is shown indented under its line.
            if (Str(l, "original") is { Length: > 0 } said) sb.Append("    (said: ").Append(said).Append(")\n");
        }
        if (c.TryGetProperty("questions", out var qs) && qs.ValueKind == JsonValueKind.Array && qs.GetArrayLength() > 0)
        {
            sb.Append("\nQuestions asked:\n");
            foreach (var q in qs.EnumerateArray()) sb.Append("• ").Append(q.GetString()).Append('\n');
        }
        // Each job is one question with the answer given during the call.
        if (c.TryGetProperty("jobs", out var jobs) && jobs.ValueKind == JsonValueKind.Array)
            foreach (var j in jobs.EnumerateArray())
                sb.Append("\n▶ Question: ").Append(Str(j, "question")).Append("\n\n").Append(Str(j, "answer")).Append('\n');
        return sb.ToString().TrimEnd();
    }
}
