namespace AlnoLio;

/// <summary>The EnumWindows callback, called once per top-level window: return true to go on to the next.</summary>
public delegate bool EnumWindowsProc(nint hwnd, nint data);
