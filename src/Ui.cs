/*
 * Builds the app's styled controls from three shared brushes: buttons, headings, notes, horizontal
 * rows and owned windows. Ask combines these into a modal dialog and returns the text typed, or
 * null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlnoLio;

static partial class Ui {
  public static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(0x1F, 0x2A, 0x44));
  public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x5D, 0x65, 0x77));
  public static readonly Brush Panel = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xFA));

  public static Button Btn(string text, Action click, string? tip = null, bool enabled = true, string? copyLabel = null) {
    var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), ToolTip = tip, IsEnabled = enabled };
    // The caller's action takes no arguments, so the event's sender and args are dropped.
    b.Click += (_, _) => click();
    return b;
  }

  public static TextBlock Heading(string text) =>
    new() { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Navy, Margin = new Thickness(0, 16, 0, 6) };

  public static TextBlock Note(string text) =>
    new() { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Muted, Margin = new Thickness(0, 2, 0, 6) };

  public static StackPanel Row(params UIElement[] items) {
    var s = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
    foreach (var i in items) s.Children.Add(i);
    return s;
  }

  public static Window MakeWindow(Window owner, string title, double w, double h) {
    // Opens centred on its owner and reuses the owner's icon.
    return new Window {
      Title = title, Width = w, Height = h, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
      Background = Brushes.White, Icon = owner.Icon, FontSize = 14
    };
  }

  public static string? Ask(Window owner, string title, string question, string start = "", bool secret = false) {
    // The secret dialog is 20 px taller than the plain one.
    var win = MakeWindow(owner, title, 440, secret ? 210 : 190);
    win.ResizeMode = ResizeMode.NoResize;
    var box = new TextBox { Text = start, Padding = new Thickness(4) };
    var pw = new PasswordBox { Padding = new Thickness(4) };
    // Stays null unless OK is pressed, so Cancel, Escape or closing the window all return null.
    string? result = null;
    var ok = Btn("OK", () => { result = secret ? pw.Password : box.Text; win.Close(); });
    ok.IsDefault = true;
    var cancel = Btn("Cancel", win.Close);
    // IsCancel lets Escape close the dialog, and IsDefault on OK lets Enter accept it.
    cancel.IsCancel = true;
    var panel = new StackPanel { Margin = new Thickness(16) };
    panel.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
    panel.Children.Add(secret ? pw : box);
    var buttons = Row(ok, cancel);
    buttons.HorizontalAlignment = HorizontalAlignment.Right;
    buttons.Margin = new Thickness(0, 12, 0, 0);
    panel.Children.Add(buttons);
    win.Content = panel;
    // Focus is set once the window has loaded; the preset text is selected so typing replaces it.
    win.Loaded += (_, _) => { if (secret) pw.Focus(); else { box.Focus(); box.SelectAll(); } };
    // Blocks until the dialog closes, and only then does result hold its final value.
    win.ShowDialog();
    return result;
  }
}
