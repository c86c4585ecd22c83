namespace AlnoLio.AdBlock;

// What a request loads, as the $script, $image, ... options name it. One bit
// each, so a rule's types are a mask that a request's single bit is tested against.
[Flags]
public enum ReqType
{
    None = 0,
    Other = 1,
    Script = 2,
    Image = 4,
    Stylesheet = 8,
    Object = 16,
    Xhr = 32,
    SubDocument = 64,
    Ping = 128,
    Media = 256,
    Font = 512,
    WebSocket = 1024,
    Document = 2048,
    Popup = 4096,
    // A rule with no type option: every load but the page itself and popups.
    AllNormal = Other | Script | Image | Stylesheet | Object | Xhr | SubDocument | Ping | Media | Font | WebSocket,
}
