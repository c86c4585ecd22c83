using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

public partial class MainWindow
{
    // The privacy and vault settings' controls, the other half of qm: cyn is
    // the window that opened the settings window w.
    private sealed partial class qm
    {
        public ComboBox dnsBox = null!;
        public ComboBox camBox = null!;
        public ComboBox micBox = null!;
        public Window w = null!;
        public MainWindow cyn = null!;
        public TextBlock vaultNote = null!;
        public StackPanel vaultRow = null!;
    }
}
