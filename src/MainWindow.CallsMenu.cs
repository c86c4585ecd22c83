using System.Text.Json;

namespace AlnoLio;

public partial class MainWindow
{
    // The Calls menu's state, the other half of jb: the window it was opened
    // from, my call code, whether Do Not Disturb is on, and the /me reply.
    private sealed partial class jb
    {
        public MainWindow cgo = null!;
        public string code = "";
        public bool dnd;
        public JsonElement me;
    }
}
