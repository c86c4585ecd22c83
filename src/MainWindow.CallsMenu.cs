using System.Text.Json;

namespace AlnoLio;

public partial class MainWindow
{
    // What the Calls menu's items act on (the actions are in MainWindow.CallsChatsContainers.cs):
    // the window it was opened from, my call code, whether Do Not Disturb is on, and the /me reply.
    private sealed partial class CallsMenuActions
    {
        public MainWindow owner = null!;
        public string code = "";
        /// <summary>
        /// Holds the state when the menu was built; the actions never update it.
        /// </summary>
        public bool dnd;
        public JsonElement me;
    }
}
