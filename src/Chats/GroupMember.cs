namespace AlnoLio;

// One person in a group chat, as the server lists them.
public sealed class GroupMember
{
    public string Pid { get; set; } = "";

    // "member", "invited", ...
    public string State { get; set; } = "";

    // As the server lists them, for the page and for "… joined" notes.
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}
