using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 RECT inside MONITORINFO; the monitor code reads it with the short names.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    public int L;
    public int T;
    public int R;
    public int B;
}
