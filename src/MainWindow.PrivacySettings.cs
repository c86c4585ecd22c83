using System.Windows;
using System.Windows.Controls;

namespace AlnoLio;

public partial class MainWindow
{
    // The privacy and vault settings' controls: main is the window that
    // opened the settings window w.
    private sealed partial class PrivacySettings
    {
        /// <summary>
        /// Every field starts as a null! placeholder, so each must be assigned before any handler
        /// reads it.
        /// </summary>
        public ComboBox dnsBox = null!;
        public ComboBox camBox = null!;
        public ComboBox micBox = null!;
        public Window w = null!;
        public MainWindow main = null!;
        public TextBlock vaultNote = null!;
        public StackPanel vaultRow = null!;
    }
}
