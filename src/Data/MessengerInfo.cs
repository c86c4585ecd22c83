namespace AlnoLio;

/// <summary>A messenger or site on the side strip, and how it tells you of new messages.</summary>
public class MessengerInfo
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";   // "web", "cyvavo" or a known messenger
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? ContainerId { get; set; }   // null: the normal browser
    public bool AlertBadge { get; set; } = true;
    public bool AlertPopup { get; set; }
    public bool AlertFlash { get; set; }
    public bool AlertSound { get; set; }
    public bool AlertTaskbar { get; set; }
}
