using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 RECT as GetWindowRect, DwmGetWindowAttribute and WINDOWPLACEMENT give it, in screen pixels.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct NRECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
