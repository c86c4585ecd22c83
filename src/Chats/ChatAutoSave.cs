namespace AlnoLio;

// Which received files are saved to a folder without asking, and where.
public sealed class ChatAutoSave
{
    public bool Photos { get; set; }
    public bool Voice { get; set; }
    public bool Files { get; set; }

    // The one-time question about saving photos has been asked.
    public bool Asked { get; set; }

    // Empty means Downloads\CyvaVo Chats.
    public string Folder { get; set; } = "";

    // Ids of the chats whose files are never saved automatically.
    public List<string> OffChats { get; set; } = new();
}
