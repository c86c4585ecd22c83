namespace AlnoLio;

/// <summary>A PDF handed to the sign page: its name, its bytes (a PDF shown in a tab) or its path (a download),
/// and the tab it came from, for "Back".</summary>
public record SignFile(string Name, byte[]? Bytes, string Path, BrowserTab? Tab);
