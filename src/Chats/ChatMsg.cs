namespace AlnoLio;

// One message, or a note such as "You made this group".
public sealed class ChatMsg
{
    // "local-…" until the server gives it an "M…" id; notes are "note-…".
    public string Id { get; set; } = "";
    public bool Mine { get; set; }
    public bool Note { get; set; }
    public bool Deleted { get; set; }
    public string Text { get; set; } = "";

    // "sending", "sent", "failed", then what the server says ("delivered", "read").
    public string Tick { get; set; } = "";
    public DateTime At { get; set; }

    // The sender's name and pid, in group chats.
    public string FromName { get; set; } = "";
    public string From { get; set; } = "";

    // Franking key, so a report can prove what was sent; empty once deleted.
    public string Fk { get; set; } = "";

    // How many times it has been forwarded.
    public int Fw { get; set; }
    public ChatMedia? Media { get; set; }
}
