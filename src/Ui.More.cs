using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlnoLio;

static partial class Ui {
  // A button's look. An enum, not a Brush, so that the old Btn(..., null) calls still pick the tooltip overload.
  public enum Look { Accent, Warn, Danger }
  /// <summary>
  /// Aliases so callers can write Ui.Accent rather than Ui.Look.Accent.
  /// </summary>
  public const Look Accent = Look.Accent;
  public const Look Warn = Look.Warn;
  public const Look Danger = Look.Danger;

  /// <summary>
  /// Builds the plain button first and then colours it. Only Accent also gets the Navy background;
  /// Warn and Danger change the text colour alone.
  /// </summary>
  public static Button Btn(string text, Action click, Look look) {
    var b = Btn(text, click);
    // Any look that is neither Accent nor Warn falls through to Firebrick.
    b.Foreground = look == Look.Accent ? Brushes.White : look == Look.Warn ? Brushes.DarkOrange : Brushes.Firebrick;
    if (look == Look.Accent) b.Background = Navy;
    return b;
  }

  public static void Good(Window owner, string text, string title) =>
    MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Information);

  /// <summary>
  /// The caption is the owner's own title, so owner must not be null.
  /// </summary>
  public static void Bad(Window owner, string text) =>
    MessageBox.Show(owner, text, owner.Title, MessageBoxButton.OK, MessageBoxImage.Warning);

  // The caption, when given, goes on the title bar and the title becomes the message's first line.
  public static void Info(Window owner, string title, string text, string? caption = null) =>
    MessageBox.Show(owner, caption == null ? text : title + "\n\n" + text, caption ?? title, MessageBoxButton.OK, MessageBoxImage.Information);

  /// <summary>
  /// Returns false with a null path when the dialog is cancelled or closed; ShowDialog's null
  /// result counts as cancelled too.
  /// </summary>
  public static bool FilePick(Window owner, string title, string filter, out string? path, bool save = false) {
    Microsoft.Win32.FileDialog d = save ? new Microsoft.Win32.SaveFileDialog() : new Microsoft.Win32.OpenFileDialog();
    d.Title = title;
    d.Filter = filter;
    path = d.ShowDialog(owner) == true ? d.FileName : null;
    return path != null;
  }

  // For callers with no window at hand: the question sits over whichever window is in front.
  public static bool Ask(string title, string question, string start, out string? answer) {
    // Falls back to the main window when none is active, for example while the app is in the
    // background.
    var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current.MainWindow;
    answer = Ask(owner, title, question, start);
    return answer != null;
  }

  /// <summary>
  /// The right margin of 12 keeps the text apart from the next item in a Row.
  /// </summary>
  public static TextBlock TextBlock(string text) =>
    new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };

  // A labelled line: label on the left, the value beside it, the buttons on the right.
  public static UIElement Entry(string label, UIElement buttons, UIElement value) {
    var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
    // The docked child has to be added before the label and value. The last child fills whatever
    // width is left.
    DockPanel.SetDock(buttons, Dock.Right);
    row.Children.Add(buttons);
    // The fixed 240 width lines values up across rows; longer labels are cut with an ellipsis.
    row.Children.Add(new TextBlock { Text = label, Width = 240, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
    row.Children.Add(value);
    return row;
  }

  public static UIElement Para(string text) =>
    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
}
