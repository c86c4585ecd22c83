using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace AlnoLio;

// Containers: tabs that keep their own logins and cookies. The dialog itself is ContainersDialog.
public partial class MainWindow
{
    /// <summary>The colours a container can have; a new one takes the first not yet used.</summary>
    static readonly (string name, string hex)[] ContainerColours =
    {
        ("Blue", "#3B82F6"), ("Green", "#22A35A"), ("Orange", "#F08C1A"), ("Red", "#E0453A"),
        ("Purple", "#8E5BD8"), ("Pink", "#E0589B"), ("Teal", "#159E9E"), ("Yellow", "#D9B21C"),
    };

    static ContainerInfo? ContainerById(string? id) =>
        id == null ? null : S.Containers.FirstOrDefault(c => c.Id == id);

    /// <summary>Redraws the colour stripe and tooltip of every tab, after a container is renamed or recoloured.</summary>
    static void RepaintStripes()
    {
        foreach (var tab in AllTabs)
        {
            if (tab.Header is not { } h) continue;
            var stripe = StripeFor(tab);
            h.BorderBrush = stripe;
            h.BorderThickness = stripe != null ? new Thickness(0, 3, 0, 0) : new Thickness(0);
            h.ToolTip = ContainerById(tab.ContainerId) is { } inf ? $"Container: {inf.Name}" : null;
        }
    }

    /// <summary>Wipes what a container's sites stored (cookies, logins, cache): each container is
    /// a browser profile of its own, cleared without touching the others.</summary>
    private async Task ClearContainerAsync(string id)
    {
        try
        {
            var env = await GetEnvironmentAsync();
            var options = env.CreateCoreWebView2ControllerOptions();
            options.ProfileName = ProfileFor(id);
            var controller = await env.CreateCoreWebView2ControllerAsync(new WindowInteropHelper(this).Handle, options);
            try { await controller.CoreWebView2.Profile.ClearBrowsingDataAsync(); }
            finally { controller.Close(); }
        }
        catch (Exception ex) { LogError("Clearing a container: " + ex.Message); }
    }

    /// <summary>The Settings section: a button opening the containers dialog.</summary>
    private void AddContainerSettings(StackPanel stack)
    {
        stack.Children.Add(Ui.Heading("Containers"));
        stack.Children.Add(Ui.Note("A container keeps its own logins and cookies, apart from your other tabs, " +
            "so you can be signed in to one site twice (say, work and personal)."));
        stack.Children.Add(Ui.Row(Ui.Btn("Containers…", () => ShowContainers(Window.GetWindow(stack) ?? this))));
    }

    private void ShowContainers(Window owner)
    {
        var d = new ContainersDialog { owner = this, w = Ui.MakeWindow(owner, "Containers", 520, 480), list = new StackPanel() };
        d.Refresh();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(d.list);
        panel.Children.Add(Ui.Row(Ui.Btn("New container…", d.AddContainer)));
        d.w.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        d.w.ShowDialog();
    }
}
