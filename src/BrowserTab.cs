using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace AlnoLio;

/// <summary>One open page: its WebView2, its header in the tab strip, and what each part of
/// the browser remembers about it. Compared by reference: tabs are set and dictionary keys.</summary>
public class BrowserTab(WebView2 view)
{
    public WebView2 View { get; } = view;
    public MainWindow Win { get; set; } = null!;
    public bool IsPrivate { get; set; }
    public string? ContainerId { get; set; }
    public string? ContainerOnceSite { get; set; }   // the site a one-off container visit is for
    public bool OpenedByPage { get; set; }

    // The header in the tab strip; null once the tab is closed.
    public Border? Header { get; set; }
    public TextBlock? TitleText { get; set; }
    public Button QrButton { get; set; } = null!;
    public TextBlock RefreshBadge { get; set; } = null!;

    public BarMessage? Bar { get; set; }   // the info bar on show
    public string? FullSel { get; set; }   // the element kept full-screen in a layout box
    public int RefreshSecs { get; set; }
    public string? GeneratedPw { get; set; }
    public bool DarkApplied { get; set; }
    public string? PrivacyScriptId { get; set; }   // the camera, microphone and cookie-banner script, replaced when they change
    public bool PipOn { get; set; }
    public bool PipAuto { get; set; }

    public string? AdScriptId { get; set; }
    public string? AdPageUrl { get; set; }
    public bool AdPageOff { get; set; }
    public long AdPageCount { get; set; }

    public bool TrOn { get; set; }
    public string TrLang { get; set; } = "";
    public string TrFrom { get; set; } = "";

    // What the autofill script found on the page.
    public bool AfAddress { get; set; }
    public bool AfCard { get; set; }
}
