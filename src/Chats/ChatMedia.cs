namespace AlnoLio;

// A photo, file, voice note or group picture in a message. The bytes are
// kept elsewhere, locked with Key and Iv.
public sealed class ChatMedia
{
    // photo, file, voice or gpic.
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Mime { get; set; } = "";

    // The words of a voice note, worked out on this PC.
    public string Words { get; set; } = "";
    public string Caption { get; set; } = "";

    // Base64 AES-GCM key and IV of the kept copy; blank in backups.
    public string Key { get; set; } = "";
    public string Iv { get; set; } = "";
    public long Size { get; set; }
    public int Seconds { get; set; }

    // The file is gone from the server, or not in a restored backup.
    public bool Missing { get; set; }

    // Sent with reports; nothing sets it yet.
    public string? Sha { get; set; }
}
