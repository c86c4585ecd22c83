using System.Runtime.InteropServices;

namespace AlnoLio;

/// <summary>The shell's IShellItemImageFactory, which draws a Start-menu app's icon as an HBITMAP.</summary>
[ComImport]
[Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItemImageFactory
{
    // PreserveSig: the caller checks the HRESULT itself rather than catching an exception.
    [PreserveSig]
    int GetImage(SIZE size, int flags, out nint phbm);
}
