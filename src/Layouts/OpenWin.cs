namespace AlnoLio;

/// <summary>A visible top-level window of another program. A value type, so "none found" is a default with Hwnd 0.</summary>
public readonly record struct OpenWin(nint Hwnd, string Title);
