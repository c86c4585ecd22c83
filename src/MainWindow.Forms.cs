using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

// Members that some files call in another form than the one written elsewhere: each hands on to the one that does the job.
public partial class MainWindow
{
    /// <summary>A settings-row button with an ordinary click handler (the sync settings), shaped like Ui.Btn's.</summary>
    static Button Btn(string text, RoutedEventHandler click)
    {
        Button b = null!;
        return b = Ui.Btn(text, () => click(b, new RoutedEventArgs(Button.ClickEvent, b)));
    }

    /// <summary>The ⚙ menu's "Pop out video": the active tab's video, as Ctrl+Shift+P does.</summary>
    void PopOutVideoManual() => _ = PopOutVideoAsync(_active);
}
