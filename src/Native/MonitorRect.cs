using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>
/// The monitor's RECT handed to an EnumDisplayMonitors callback. A class, not a struct: a formatted class
/// passed by value is marshalled as the pointer (LPRECT) Windows passes, so the callback needs no ref.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public sealed class MonitorRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public int X => Left;
    public int Y => Top;
    /// <summary>
    /// Right and Bottom are exclusive: Left 0 and Right 1920 give Width 1920.
    /// </summary>
    public int Width => Right - Left;
    public int Height => Bottom - Top;
}
