using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 RECT, in screen pixels: a window's as GetWindowRect, DwmGetWindowAttribute and WINDOWPLACEMENT
/// give it, or a monitor's inside MONITORINFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    /// <summary>
    /// Field order is Win32's; Sequential layout keeps it when marshalling.
    /// </summary>
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
