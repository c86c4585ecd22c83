namespace AlnoLio;

// Everything Chats keeps on this PC, saved as one JSON file (ChatsFile) and,
// less its backup settings, sent as the encrypted backup.
public sealed class ChatStore
{
    public List<ChatConv> Convs { get; set; } = new();

    // Whether others see that their messages were read.
    public bool ReadTicks { get; set; }

    public ChatAutoSave AutoSave { get; set; } = new();

    public ChatBackupSettings Backup { get; set; } = new();

    // Messages older than this many days are removed; 0 keeps them for ever.
    public int KeepDays { get; set; }
}
