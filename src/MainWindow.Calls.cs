using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace AlnoLio;

// Calls to and from a Bothy call code: the 📞 menu, the outgoing call being watched, and the
// calls inbox checked in the background (rings, missed calls, voicemail).
public partial class MainWindow
{
    // One call at a time for the whole app, whichever window placed it.
    static OutgoingCall? _outgoing;
    /// <summary>
    /// Outgoing-call watch state, reset for each new call in CallCodeAsync.
    /// </summary>
    static DispatcherTimer? _callTimer;
    static bool _answered, _warned;
    static DateTime _callStarted;

    // The inbox check runs once for the app; rings and missed calls are told once each.
    static DispatcherTimer? _callsTimer;
    /// <summary>
    /// Set while a look at the inbox is in flight, so a slow look isn't overlapped by the next 5 s
    /// tick.
    /// </summary>
    static bool _callsBusy;
    /// <summary>
    /// Never emptied: an id is toasted once for the app's lifetime. Rings and missed calls share
    /// this one set.
    /// </summary>
    static readonly HashSet<string> _callsSeen = new();

    /// <summary>Every 2 s while ringing or in a call: ends it if its tab was closed, says when the
    /// other side answers or leaves, and offers a message when nobody answers for 30 s.</summary>
    private async Task WatchCallAsync()
    {
        // Taken before any await so the reference check below can tell whether the call changed
        // meanwhile.
        var call = _outgoing;
        if (call == null) { _callTimer?.Stop(); return; }
        if (!TabAlive(call.Tab)) { await HangUpAsync(); return; }
        JsonElement r;
        try { r = await CallsCall("/call?id=" + Uri.EscapeDataString(call.Id)); }
        catch { return; }                                     // a missed poll; the next one will tell
        if (_outgoing != call) return;                        // hung up while we asked
        var scope = new OutgoingCallScope { owner = this, call = call };
        switch (Str(r, "state"))
        {
            // Only the first "answered" shows the bar. Later polls fall to default, where
            // _answered stops any further action.
            case "answered" when !_answered:
                _answered = true;
                ShowBar(call.Tab, "call", $"\U0001F4DE In a call with {call.Name}.", new BarButton("Hang up", scope.HangUp));
                break;
            case "ended":
                CallEndedByOther(call);
                break;
            default:                                          // still ringing
                // Local clock. Warns once, and only after 30 s of ringing with no answer.
                if (_answered || _warned || DateTime.Now - _callStarted < TimeSpan.FromSeconds(30)) break;
                _warned = true;
                // Leaving a message ends the ringing first, so the watch can't send the message page home.
                ShowBar(call.Tab, "call", $"{call.Name} isn't answering.",
                    new BarButton("Leave a message", async () =>
                    {
                        _callTimer?.Stop();
                        _outgoing = null;
                        // A failure to end is ignored; the message page still opens.
                        try { await CallsCall("/end", new { id = call.Id }); } catch { }
                        scope.LeaveMessage();
                    }),
                    new BarButton("Cancel call", scope.CancelCall));
                break;
        }
    }

    /// <summary>Called just before a call or message page opens. A camera or microphone once blocked
    /// for the calls sites would leave the other side unable to see or hear you, so those choices go
    /// back to asking (the call pages themselves are then allowed without a prompt).</summary>
    private void AllowCallMedia()
    {
        // Only these two origins are reset, and only from "block"; an "allow" is left alone.
        foreach (var origin in new[] { "https://api.calls.example", "https://portal.example" })
            foreach (var key in new[] { "camera", "microphone" })
                if (PermFor(origin, key) == "block") SetPerm(origin, key, "ask");
    }

    private async Task CallSomeoneAsync()
    {
        // A cancelled or blank answer ends here without ringing.
        var code = Ui.Ask(this, "Call someone", "Type the call code of the person you want to ring:")?.Trim();
        if (string.IsNullOrEmpty(code)) return;
        await CallCodeAsync(code);
    }

    /// <summary>The account page where a phone number is got or looked after, signed in by a one-time link.</summary>
    private async Task OpenPhoneNumberPageAsync()
    {
        if (AccountToken() == null && !await SignInAsync()) return;
        try
        {
            var link = await CallAccount("/weblink", new { page = "/browser/phone-number" });
            await NewNormalTabAsync(Str(link, "url"));
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Phone number"); }
    }

    private void Calls_Click(object sender, RoutedEventArgs e) => ShowCallsMenu();

    /// <summary>The 📞 menu. My call details come from the calls service first; signed out or
    /// offline, the items that need them are shown greyed out.</summary>
    private async void ShowCallsMenu()
    {
        // Left default when signed out or when /me fails. The items that need it are then disabled
        // through known.
        JsonElement me = default;
        string? problem = null;
        if (AccountToken() == null) problem = "Sign in to get your own call code: ⚙ menu → Sign in to Bothy.";
        else try { me = await CallsCall("/me"); } catch (Exception ex) { problem = ex.Message; }

        var menu = new ContextMenu { PlacementTarget = CallsButton, Placement = PlacementMode.Bottom };
        var actions = new CallsMenuActions { owner = this, me = me, code = Str(me, "code"), dnd = Flag(me, "dnd") };
        var m = new AccountMenu { menu = menu, main = this, me = me, code = actions.code, dnd = actions.dnd };
        // False when signed out or offline; greys out the settings at the bottom.
        bool known = problem == null;
        if (!known) menu.Items.Add(new MenuItem { Header = problem, IsEnabled = false });
        m.Add(actions.code.Length > 0 ? $"\U0001F4CB Copy my call code ({actions.code})" : "\U0001F4CB Copy my call code",
            actions.CopyCallCode, actions.code.Length > 0, "People ring you on this code");
        m.Add("\U0001F4DE Call someone…", actions.CallSomeone);
        // Needs only a sign-in, not the /me reply.
        m.Add("\U0001F517 Make a call link…", actions.MakeLink, AccountToken() != null, "For someone who doesn't use Bothy");
        menu.Items.Add(new Separator());
        int unheard = UnheardCount();
        m.Add(unheard > 0 ? $"✉ Messages ({unheard} new)" : "✉ Messages", actions.OpenMessages);
        m.Add("\U0001F4F1 My phone", actions.OpenPhone);
        m.Add("\U0001F4AC Chats", async () => { if (await ChatsReadyAsync()) await ShowChatsAsync(); });
        m.Add("\U0001F642 My chat profile", async () => { if (await ChatsReadyAsync()) await ShowMyProfileAsync(); });
        m.Add("Chat with a code…", async () =>
        {
            var code = Ui.Ask(this, "Chat with a code", "The chat code the person gave you:")?.Trim();
            if (!string.IsNullOrEmpty(code) && await ChatsReadyAsync()) await ChatWithCodeAsync(code);
        });
        string number = Str(me, "number");
        // With a number, the item shows it and opens the same account page again.
        if (number.Length > 0) m.Add("☎ My phone number: " + number, actions.OpenPhoneNumberPageAgain);
        else m.Add("☎ Get a phone number…", actions.OpenPhoneNumberPage);
        menu.Items.Add(new Separator());
        m.Add(actions.dnd ? "\U0001F515 Do Not Disturb is on: turn it off" : "\U0001F514 Do Not Disturb: turn it on",
            actions.ToggleDoNotDisturb, known);
        m.Add("\U0001F464 My name for calls…", actions.SetCallName, known);
        m.Add("\U0001F504 New call code…", actions.NewCallCode, known);
        menu.IsOpen = true;
    }

    // Chats live in the phone page: signed in and that page started first.
    private async Task<bool> ChatsReadyAsync() =>
        (AccountToken() != null || await SignInAsync()) && await StartPhoneIfWantedAsync();

    /// <summary>Starts the app's calls inbox check (once, from the first window).</summary>
    private void StartCalls()
    {
        // Static timer, so later windows don't start a second check.
        if (_callsTimer != null) return;
        _callsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _callsTimer.Tick += async (_, _) =>
        {
            // Runs on whichever window is Host at that tick; with none, the tick does nothing.
            var w = Host;
            if (w != null) await w.CallsTickAsync();
        };
        _callsTimer.Start();
    }

    /// <summary>One look at the calls inbox: someone ringing my code, calls I missed, then the
    /// notices and voicemail that OnInboxExtrasAsync deals with.</summary>
    private async Task CallsTickAsync()
    {
        // DispatcherTimer keeps ticking during the awaits, so this flag is what stops overlapping
        // looks.
        if (_callsBusy || AccountToken() == null) return;
        _callsBusy = true;
        try
        {
            var inbox = await CallsCall("/inbox");
            foreach (var r in Items(inbox, "rings"))
            {
                // HashSet.Add is false for an id already seen, so a ring still listed on the next
                // poll isn't toasted again.
                if (!_callsSeen.Add(Str(r, "id"))) continue;
                var name = Str(r, "name") is { Length: > 0 } n ? n : "Someone";
                var link = Str(r, "link");
                CallToast("\U0001F4DE Incoming call", name + " is calling you.");
                // The Answer bar needs both an active tab and a link; the toast shows regardless.
                if (_active != null && link.Length > 0)
                    ShowBar(_active, "call", $"\U0001F4DE {name} is calling you.",
                        new BarButton("Answer", async () => { AllowCallMedia(); await NewNormalTabAsync(link); }));
            }
            foreach (var m in Items(inbox, "missed"))
            {
                if (!_callsSeen.Add(Str(m, "id"))) continue;
                CallToast("Missed call", (Str(m, "name") is { Length: > 0 } n ? n : "Someone") + " tried to call you.");
            }
            // Failures here are swallowed by the same catch as the inbox call.
            await OnInboxExtrasAsync(inbox);
        }
        catch { }                                              // offline: try again at the next tick
        finally { _callsBusy = false; }

        // A missing or non-array field yields nothing rather than throwing.
        static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
            e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];
    }
}
