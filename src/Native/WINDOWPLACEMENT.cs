using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>Win32 WINDOWPLACEMENT: where a window was and how it was shown, so a held program can go back.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WINDOWPLACEMENT
{
    /// <summary>
    /// Must be set to the struct's size before calling Get/SetWindowPlacement.
    /// </summary>
    public int length;
    public int flags;
    public int showCmd;
    public POINT ptMinPosition;
    public POINT ptMaxPosition;
    public RECT rcNormalPosition;
}
