namespace AlnoLio;

// The call this browser is ringing or in: the server's call id, who is
// called, the tab with the call page, and the code that was dialled.
public record OutgoingCall(string Id, string Name, BrowserTab Tab, string Code);
