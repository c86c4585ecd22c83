using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlnoLio;

// The sign-in and upgrade windows and signing out. The calls they make are in MainWindow.Account.cs.
public partial class MainWindow : Window
{
    /// <summary>The open sign-in window (its Tag is its SignInDialog), so a second request brings it forward.</summary>
    static Window? _signInWindow;

    /// <summary>Shows the sign-in window: an emailed code, then the code typed in. True once signed in,
    /// false when the window is closed first.</summary>
    Task<bool> SignInAsync()
    {
        if (_signInWindow is { Tag: SignInDialog open })
        {
            _signInWindow.Activate();
            return open.done.Task;
        }
        var d = new SignInDialog { Owner = this, done = new TaskCompletionSource<bool>() };
        d.w = Ui.MakeWindow(this, "Sign in to Bothy", 470, 340);
        d.w.ResizeMode = ResizeMode.NoResize;
        d.info = new TextBlock { Text = "Your email address. We'll email you a 6-digit code: there's no password to remember.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        d.box = new TextBox { Padding = new Thickness(4) };
        // Enter in the box, not a default button: once signed in the box is hidden, so Enter can't send again.
        d.box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; d.SendOrCheck(); } };
        d.msg = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        d.hint = Ui.Note("Signing in brings sync, calls, chats and the calendar to this computer.");
        d.go = Ui.Btn("Email me a code", d.SendOrCheck);
        d.cancel = Ui.Btn("Cancel", d.CloseWindow);
        d.cancel.IsCancel = true;
        d.row = Ui.Row(d.go, d.cancel);
        d.row.HorizontalAlignment = HorizontalAlignment.Right;
        d.row.Margin = new Thickness(0, 12, 0, 0);
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (UIElement part in new UIElement[] { d.info, d.box, d.msg, d.hint, d.row }) panel.Children.Add(part);
        d.w.Content = panel;
        d.w.Tag = d;
        d.w.Loaded += d.OnLoaded;
        d.w.Closed += d.OnClosed;
        _signInWindow = d.w;
        d.w.Show();   // not modal: the code arrives by email, which people read in a tab
        return d.done.Task;
    }

    /// <summary>Forgets the token and the account on this computer. Sync keeps its copy in the account,
    /// so it stops too; Turn on sync after the next sign-in starts it again.</summary>
    void SignOut()
    {
        try { File.Delete(AccountFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogError("Sign out: " + ex.Message); }
        _account = null;
        if (S.SyncOn) TurnOffSync();
        SetUpVpnButton();
    }

    /// <summary>The plan picker, signing in first: "Continue" asks the shop (/checkout) for the payment page and
    /// opens it in a tab, or changes a running plan there. Only the shop's reply changes what the account has.</summary>
    async Task UpgradeAsync(string what)
    {
        if (AccountToken() is null && !await SignInAsync()) return;
        await RefreshAccountAsync();
        var p = new PlanPicker { main = this, current = _account is { live: true } a ? a.planName : null };
        p.w = Ui.MakeWindow(this, p.current is null ? "Upgrade" : "Change plan", 500, 420);
        p.w.ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(20, 4, 20, 16) };
        panel.Children.Add(Ui.Heading(p.current is null ? "Choose an upgrade" : "Your plan: " + p.current));
        foreach (var (key, label) in Plans)
        {
            var r = new RadioButton { Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
                Tag = key, GroupName = "plan", IsChecked = key == what, Margin = new Thickness(0, 4, 0, 4) };
            p.plans.Add(r);
            panel.Children.Add(r);
        }
        if (!p.plans.Any(r => r.IsChecked == true)) p.plans[0].IsChecked = true;   // Go_Click takes the ticked one
        panel.Children.Add(new TextBlock { Text = "Offer code (if you have one):", Margin = new Thickness(0, 10, 0, 2) });
        p.code = new TextBox { Padding = new Thickness(4), Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(p.code);
        p.terms = new CheckBox { Content = "I agree to the shop's terms of sale", Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(p.terms);
        panel.Children.Add(Ui.Note("Payment is on the shop's secure page, in a tab."));
        p.go = new Button { Content = p.current is null ? "Continue to payment" : "Change plan", IsDefault = true,
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        p.go.Click += p.Go_Click;
        var cancel = Ui.Btn("Cancel", p.w.Close);
        cancel.IsCancel = true;
        var row = Ui.Row(p.go, cancel);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(row);
        p.w.Content = panel;
        p.w.ShowDialog();
    }

    // The plans the shop sells, as the code describes them elsewhere (the VPN button, the AI panel).
    static readonly (string Key, string Label)[] Plans =
    {
        ("vpn", "VPN: browse as if you were in the USA or UK. £3.99 a month, first month free when Bothy is your default browser."),
        ("ai", "AI helper: summarise, explain and ask about pages, fill forms, call captions. £4.99 a month."),
    };

    // The other half of the plan picker (its Go_Click is in MainWindow.BookmarksAndAccount.cs).
    private sealed partial class PlanPicker
    {
        public MainWindow main = null!;
        public Window w = null!;
        public string? current;
        public List<RadioButton> plans = new();
        public TextBox code = null!;
        public CheckBox terms = null!;
        public Button go = null!;
    }
}
