using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 SIZE, the size of the icon asked of the shell.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SIZE
{
    public int cx;
    public int cy;
}
