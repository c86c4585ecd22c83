using System.Text.Json.Serialization;

namespace AlnoLio;

// One chat: with a person ("d-" + pid), a group ("g-" + gid) or a texted
// phone number ("s-" + number).
public sealed class ChatConv
{
    public string Id { get; set; } = "";
    public string Pid { get; set; } = "";
    public string Gid { get; set; } = "";

    // E.164 number, for texts only.
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";

    // Group invitation link and my role in the group.
    public string Link { get; set; } = "";
    public string MyRole { get; set; } = "";

    // Id of the message that set the group picture, which the page asks for.
    public string PictureMsg { get; set; } = "";

    // Someone new wrote first and hasn't been accepted yet.
    public bool Request { get; set; }
    public bool Blocked { get; set; }

    // The phone service has been told to block this texter.
    public bool BlockSent { get; set; }
    public bool Invited { get; set; }
    public bool Left { get; set; }

    // Screenshots are turned off in this chat.
    public bool NoCapture { get; set; }
    public int Unread { get; set; }
    public List<GroupMember> Members { get; set; } = new();
    public ChatMedia? Picture { get; set; }
    public List<ChatMsg> Msgs { get; set; } = new();

    // When the chat last moved, for sorting; worked out from the messages, so not stored.
    [JsonIgnore]
    public DateTime Last => Msgs.Count > 0 ? Msgs[^1].At : DateTime.MinValue;
}
