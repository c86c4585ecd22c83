using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 MONITORINFO for GetMonitorInfo; cbSize must be set to its size first.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MONITORINFO
{
    public int cbSize;
    public RECT rcMonitor;
    public RECT rcWork;
    public uint dwFlags;
}
