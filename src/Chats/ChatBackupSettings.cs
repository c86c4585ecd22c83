namespace AlnoLio;

// The chat backup schedule and its last result. They stay on this PC: the
// backup itself carries a blank copy.
public sealed class ChatBackupSettings
{
    public bool On { get; set; }

    // When the last backup went through; null when there is none.
    public DateTime? Last { get; set; }

    // Why the last backup failed or is waiting; empty when all is well.
    public string Status { get; set; } = "";

    // A restore has been offered once on this PC, so it isn't offered again.
    public bool RestoreOffered { get; set; }
}
