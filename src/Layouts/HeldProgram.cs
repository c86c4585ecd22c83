using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlnoLio;

/// <summary>Another program's window, held over a box while the layout shows it.</summary>
public class HeldProgram
{
    public nint Hwnd { get; set; }

    public string Title { get; set; } = "";

    public string? ExePath { get; set; }

    public ImageSource? Icon { get; set; }

    /// <summary>Its Start-menu id, when it was started from there, so a saved layout can start it again.</summary>
    public string? AppId { get; set; }

    // A field, not a property: it is passed by ref to Get/SetWindowPlacement, so the window goes back where it was.
    public WINDOWPLACEMENT Before;

    public bool Closed { get; set; }

    /// <summary>The user minimised it, so it is left minimised.</summary>
    public bool UserMinimised { get; set; }

    /// <summary>We minimised it while its box could not be seen.</summary>
    public bool MinimisedByUs { get; set; }

    /// <summary>Counts the follower's steps, so the title is read only now and then.</summary>
    public int TitleTick { get; set; }

    /// <summary>The title in the box's bar.</summary>
    public TextBlock? TitleText { get; set; }

    /// <summary>The area the window is kept over; null while the box is not drawn.</summary>
    public FrameworkElement? Hole { get; set; }
}
