using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

// Members that some files call in another form than the one written elsewhere: each hands on to the one that does the job.
public partial class MainWindow
{
    /// <summary>A settings-row button with an ordinary click handler (the sync settings), shaped like Ui.Btn's.</summary>
    static Button Btn(string text, RoutedEventHandler click)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        b.Click += click;
        return b;
    }

    /// <summary>The ⚙ menu's "Pop out video": the active tab's video, as Ctrl+Shift+P does.</summary>
    void PopOutVideoManual() => _ = PopOutVideoAsync(_active);
}
