using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>
/// The monitor's RECT handed to an EnumDisplayMonitors callback. A class, not a struct: a formatted class
/// passed by value is marshalled as the pointer (LPRECT) Windows passes, so the callback needs no ref.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public sealed class MonitorRect
{
    public int L;
    public int T;
    public int R;
    public int B;

    public int X => L;
    public int Y => T;
    public int Width => R - L;
    public int Height => B - T;
}
