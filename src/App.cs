using System.Windows;

namespace AlnoLio;

/// <summary>The start. One copy runs per Windows user (and profile); a later start hands its
/// links to that copy and leaves.</summary>
public class App : Application
{
    static Mutex? _oneCopy;   // held for as long as this copy runs

    [STAThread]
    public static void Main(string[] args)
    {
        Profile.Init(args);
        // A restart (--after) waits for the old copy to go, so Setup can put a downloaded update in.
        AlnoLio.MainWindow.WaitForPreviousCopy();
        // Before the mutex: Setup's own "is Bothy open?" test would otherwise see this copy.
        if (Setup.HandleStartup(args)) return;
        var links = AlnoLio.MainWindow.LinksFrom(args);
        _oneCopy = new Mutex(true, $"Local\\AlnoLio-{Environment.UserName}{Profile.Suffix}", out bool first);
        if (!first)
        {
            if (args.Contains("--after"))
            {
                // A restart: the old copy is on its way out, so wait for it to let go.
                try { _oneCopy.WaitOne(TimeSpan.FromSeconds(20)); } catch (AbandonedMutexException) { }
            }
            else
            {
                // The running copy listens only once its first tabs are open, so give it a moment.
                for (int i = 0; i < 10; i++)
                {
                    if (AlnoLio.MainWindow.HandOverToRunningCopy(links)) return;
                    Thread.Sleep(500);
                }
                return;
            }
        }
        AlnoLio.MainWindow.LinksToOpen.AddRange(links);
        // Windows are peers: the last one to close shuts the app down itself.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        AlnoLio.MainWindow.OpenWindow(false, null);
        Setup.StartChecking();
        Setup.RenameToBothy();
        Setup.ReportOpenedFine(args);
        app.Run();
    }
}
