namespace AlnoLio;

/// <summary>A visible top-level window of another program. A value type, so "none found" is a default with hwnd 0;
/// the box code reads it as .hwnd and the Start-menu code as .Hwnd.</summary>
public readonly record struct OpenWin(nint hwnd, string title)
{
    public nint Hwnd => hwnd;
}
