using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 POINT, in screen pixels.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    public int X;
    public int Y;
}
