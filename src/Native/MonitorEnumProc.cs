namespace AlnoLio;

/// <summary>The EnumDisplayMonitors callback: return true to go on to the next monitor.</summary>
public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, MonitorRect rect, nint data);
