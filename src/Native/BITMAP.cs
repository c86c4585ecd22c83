using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 BITMAP from GetObject, to copy a shell icon's pixels (bmBits) into WPF.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BITMAP
{
    public int bmType;
    public int bmWidth;
    public int bmHeight;
    public int bmWidthBytes;
    public ushort bmPlanes;
    public ushort bmBitsPixel;
    public nint bmBits;
}
