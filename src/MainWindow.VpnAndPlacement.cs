using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;

namespace AlnoLio
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Serves the messages page's own files from this process. It returns false for any name it
		/// doesn't handle, so other handlers can try it, and true once e.Response is set.
		/// </summary>
		private bool ServeVoicemail(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs e, string name)
		{
			if (name != "voicemail.json" && !name.StartsWith("vm/")) return false;
			// Only a page loaded from StartUrl may read these files. Any other page gets 403, even
			// for a valid id, because the files are decrypted right here.
			if (!(core.Source ?? "").StartsWith(MainWindow.StartUrl)) { e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", ""); return true; }
			if (name == "voicemail.json")
			{
				// The list carries only metadata, newest Received first. The Heard time is sent as
				// a yes/no, never as the time itself.
				var json = JsonSerializer.Serialize(new
				{
					messages = LoadMessages().OrderByDescending(m => m.Received).Select(m => new { m.Id, m.From, m.FromCode, m.Kind, m.Seconds, m.Sent, heard = m.Heard.HasValue }),
					keep = S.VoicemailKeep,
				});
				e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(json)), 200, "OK",
					"Content-Type: application/json\nCache-Control: no-store");
				return true;
			}
			// "vm/" is three characters, so "vm/abc" gives the id "abc".
			var id = name.Substring(3);
			// The id must pass SafeId before it is turned into a file path. It must also be in the
			// index, so a file with no index entry is never served.
			var msg = SafeId(id) ? LoadMessages().FirstOrDefault(x => x.Id == id) : null;
			byte[] audio = null;
			// A missing or undecryptable file leaves audio null and is answered with 404, the same
			// as an unknown id.
			try { if (msg != null) audio = Protected.Unprotect(File.ReadAllBytes(MessageFile(id))); } catch { }
			if (msg == null || audio == null) { e.Response = core.Environment.CreateWebResourceResponse(null, 404, "Not found", ""); return true; }
			// Only "video" and "text" are named. Any other kind is served as webm audio.
			var mime = msg.Kind == "video" ? "video/webm" : msg.Kind == "text" ? "text/plain; charset=utf-8" : "audio/webm";
			e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(audio), 200, "OK",
				"Content-Type: " + mime + "\nCache-Control: no-store");
			return true;
		}

		/// <summary>
		/// Handles commands from the messages page, keyed by "t". An unknown type or id does
		/// nothing.
		/// </summary>
		private void OnMessagesPageMessage(JsonElement msg)
		{
			string type = Str(msg, "t"), id = Str(msg, "id");
			var all = LoadMessages();
			switch (type)
			{
				case "vm-heard":
					{
						var m = all.FirstOrDefault(x => x.Id == id);
						// Heard is set once. A repeat vm-heard keeps the first time and skips the
						// save.
						if (m != null && m.Heard == null) { m.Heard = DateTime.Now; SaveMessages(all); UpdateCallsBadge(); }
					}
					break;
				case "vm-delete":
					{
						var m = all.FirstOrDefault(x => x.Id == id);
						// The index entry is removed and saved even if deleting the file throws.
						if (m != null) { try { File.Delete(MessageFile(m.Id)); } catch { } all.Remove(m); SaveMessages(all); UpdateCallsBadge(); RefreshMessagesPages(); }
					}
					break;
				case "vm-keep":
					{
						var value = Str(msg, "value");
						// Only these keep values are stored. Any other value from the page is
						// ignored.
						if (value == "forever" || value == "365" || value == "90" || value == "30" || value == "heard")
						{
							S.VoicemailKeep = value;
							S.Save();
						}
					}
					break;
				case "vm-callback":
					var caller = all.FirstOrDefault(x => x.Id == id);
					// A message with no FromCode has nothing to call back.
					if (caller != null && caller.FromCode?.Length > 0) CallCodeAsync(caller.FromCode);
					break;
			}
		}
		/// <summary>
		/// Asks the calls service to start a message to code, then opens the page it returns. That
		/// page goes into inTab if it is still open, otherwise into a normal tab. Any failure is
		/// shown in a message box.
		/// </summary>
		private async Task LeaveMessageAsync(string code, BrowserTab inTab = null)
		{
			try
			{
				var start = await CallsCall("/vm/start", new { code }, false);
				AllowCallMedia();
				string page = Str(start, "page");
				if (TabAlive(inTab)) { ClearBar(inTab, "call"); inTab.View.CoreWebView2?.Navigate(page); FocusTab(inTab); }
				else await NewNormalTabAsync(page);
			}
			catch (Exception e) { MessageBox.Show(this, e.Message, "Leave a message"); }
		}
		private static string VpnDir => Path.Combine(DataDir, "vpn");

		/// <summary>
		/// A saved code counts only while its .conf file exists. An unreadable choice file gives
		/// null, which means no VPN.
		/// </summary>
		private static Country SavedChoice()
		{
			try
			{
				string code = File.ReadAllText(VpnChoiceFile).Trim();
				return Countries.FirstOrDefault(c => c.Code == code && File.Exists(Path.Combine(VpnDir, c.Code + ".conf")));
			}
			catch { return null; }
		}

		private static IEnumerable<Country> AvailableCountries() =>
			Countries.Where(c => File.Exists(Path.Combine(VpnDir, c.Code + ".conf")));

		// bottles the chosen country at launch and returns the Chromium proxy arguments;
		// with no country chosen it returns the secure-DNS arguments instead
		private static string StartVpn()
		{
			_vpn = SavedChoice();
			if (_vpn == null)
			{
				return SecureDnsArgs();
			}
			// Every process with this name is killed, including ones this run never started.
			foreach (var stale in Process.GetProcessesByName("cyvavo-vpn"))
				try { stale.Kill(); } catch { }
			try
			{
				_tunnel = Process.Start(new ProcessStartInfo(VpnExe, "-c \"" + Path.Combine(VpnDir, _vpn.Code + ".conf") + "\"")
					{ CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
				_tunnel?.BeginOutputReadLine();
				_tunnel?.BeginErrorReadLine();
			}
			catch { _tunnel = null; }
			// wait briefly for the local proxy to listen
			for (int i = 0; i < 40 && !PortOpen(_vpn.Port); i++) Thread.Sleep(100);
			// Reached after at most about 10 s of probing: 40 tries × (150 ms connect + 100 ms
			// sleep). If the tunnel failed to start, these arguments are still returned, so pages
			// fail rather than going out directly. The bypass rule sends loopback through the
			// proxy too.
			return $"--proxy-server=socks5://127.0.0.1:{_vpn.Port} --proxy-bypass-list=<-loopback> " +
				"--force-webrtc-ip-handling-policy=disable_non_proxied_udp";
		}
		/// <summary>
		/// "off" gives an empty string, which means no proxy. Any unrecognised setting is treated
		/// as the default. u only decides on or off; the relay is given the setting name itself.
		/// </summary>
		private static string SecureDnsArgs()
		{
			string u;
			switch (S.SecureDns)
			{
				case "quad9": u = "https://dns.quad9.net/dns-query"; break;
				case "off":   u = null; break;
				default:      u = "https://cloudflare-dns.com/dns-query"; break;
			}
			if (u == null) return "";
			int port = SecureDnsRelay.Start(S.SecureDns);
			return $"--proxy-server=socks5://127.0.0.1:{port}";
		}

		/// <summary>
		/// Waits at most 150 ms. The client is disposed when the connect finishes, not when this
		/// returns. Reading t.Exception marks a failed connect as observed.
		/// </summary>
		private static bool PortOpen(int port)
		{
			var client = new TcpClient();
			try
			{
				var attempt = client.ConnectAsync("127.0.0.1", port);
				bool ok = attempt.Wait(150) && client.Connected;
				// always dispose the client once the connect attempt finishes
				attempt.ContinueWith(t => { var _ = t.Exception; client.Dispose(); });
				return ok;
			}
			catch { client.Dispose(); return false; }
		}

		/// <summary>
		/// Only the process this run started is killed.
		/// </summary>
		private static void StopVpn()
		{
			try { if (_tunnel != null && !_tunnel.HasExited) _tunnel.Kill(); } catch { }
		}

		private static UIElement VpnIcon(Color? dot)
		{
			var g = new Grid();
			g.Children.Add(new TextBlock { Text = "🌍", FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 17, VerticalAlignment = VerticalAlignment.Center });
			if (dot is Color c)
				g.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(c), Stroke = Brushes.White, StrokeThickness = 1.2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -3, -2) });
			return g;
		}

		private static void SetUpVpnButton()
		{
			foreach (var w in _windows) w.SetUpVpnButtonHere();
		}
		private void SetUpVpnButtonHere()
		{
			// Countries with a local .conf, plus the account's ready countries when it has VPN,
			// each listed once.
			var available = AvailableCountries().ToList(); // bottled countries, to everyone
			if (_account?.vpn == true)
				foreach (var ci in _account.countries.Where(ci => ci.ready))
					if (Countries.FirstOrDefault(c => c.Code == ci.code) is { } country && !available.Contains(country))
						available.Add(country);
			VpnButton.Opacity = 1;
			// A null ContextMenu is what Vpn_Click reads as "offer the upgrade".
			if (available.Count == 0) { VpnButton.Content = VpnIcon(null); VpnButton.ToolTip = "VPN: browse as if you were in the USA or UK - £3.99 a month, first month free when Bothy is your default browser. Click to find out more."; VpnButton.Foreground = Brushes.White; VpnButton.ContextMenu = null; return; }
			bool chosen = _vpn != null;
			// Connected needs a live process and a listening port. Every refresh probes the port,
			// for up to 150 ms on this thread.
			bool connected = chosen && _tunnel != null && !_tunnel.HasExited && PortOpen(_vpn.Port);
			Color? dot = chosen ? (connected ? Color.FromRgb(61, 214, 90) : Color.FromRgb(229, 28, 35)) : null;
			VpnButton.Content = VpnIcon(dot);
			// green = connected; orange = tunnel down while a country is chosen (pages won't load)
			VpnButton.Foreground = !chosen ? Brushes.White : connected ? new SolidColorBrush(Color.FromRgb(124, 224, 138)) : Brushes.OrangeRed;
			VpnButton.ToolTip = !chosen ? "VPN: off. Click to choose a country." : connected ? "VPN: " + _vpn.Name + ". Your browsing appears to come from there. Click to change." : "VPN: " + _vpn.Name + " isn't connected, so pages won't load (nothing goes out unprotected). Click to change.";
			var menu = new ContextMenu();
			MenuItem Add(string text, string code, bool current)
			{
				var item = new MenuItem { Header = text, IsChecked = current };
				item.Click += (_, _) => SwitchVpn(code);
				menu.Items.Add(item); return item;
			}
			Add("Off", "off", !chosen);
			foreach (var c in available) Add(c.Name, c.Code, _vpn?.Code == c.Code);
			VpnButton.ContextMenu = menu;
		}

		private void Vpn_Click(object sender, RoutedEventArgs e)
		{
			// with no country available there is no menu: offer the upgrade instead
			if (VpnButton.ContextMenu == null)
			{
				UpgradeAsync("vpn");
				return;
			}
			// open the menu at the button
			VpnButton.ContextMenu.PlacementTarget = VpnButton;
			VpnButton.ContextMenu.IsOpen = true;
		}

		private async void SwitchVpn(string code)
		{
			// Picking the current choice, including "off" while off, does nothing and asks
			// nothing.
			if ((_vpn?.Code ?? "off") == code) return;
			// switching bottles reopens the tabs, which drops anything half-typed in a form.
			// Say so in plain English first.
			if (MessageBox.Show(this, "Changing the VPN reopens your tabs (any half-typed forms will be lost). Carry on?",
				"Bothy", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
			{
				// Rebuilds the menu from the real state after a cancel.
				SetUpVpnButton();
				return;
			}
			// A country not bottled here is fetched through the account first. If that fails,
			// nothing is saved and no restart happens.
			if (code != "off" && !File.Exists(Path.Combine(VpnDir, code + ".conf")) &&
				!await SetUpCustomerVpnAsync(code)) { SetUpVpnButton(); return; }	// not here yet - get it from the account
			Directory.CreateDirectory(DataDir);
			// StartVpn reads this only at launch, so the choice takes effect only through the
			// restart.
			File.WriteAllText(VpnChoiceFile, code);
			RestartBrowser();
		}

		internal void RestartBrowser()
		{
			Directory.CreateDirectory(DataDir);
			_restarting = true;   // the dying copy must not touch placement.txt with its own position
			SaveAllPlacements();  // every window goes back where it was, including full screen
			// A null list is written as "[]", so PagesToReopen reads it as an empty window list
			// and not as the line format.
			File.WriteAllText(Path.Combine(DataDir, "reopen.txt"), JsonSerializer.Serialize(WindowsNow(true) ?? new List<SavedWindow>())); // every window's pages, private windows included
			// Must come after the two saves above: SaveAllPlacements returns at once when
			// _appEnding is set.
			_appEnding = true;
			// --after <pid of this copy>: the new copy waits for us to be
			// fully gone before it opens the secure profile, so two copies can never
			// be running against the secure profile together.
			Process.Start(new ProcessStartInfo(Environment.ProcessPath, $"--after {Environment.ProcessId}" + (Profile.Demo ? " --demo" : "")) { UseShellExecute = false });
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Waits up to 15 s for the --after process. A pid that is no longer running throws and is
		/// skipped. The half-second pause happens either way.
		/// </summary>
		internal static void WaitForPreviousCopy()
		{
			string[] args = Environment.GetCommandLineArgs();
			int i = Array.IndexOf(args, "--after");
			if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int pid)) return;
			try { Process.GetProcessById(pid).WaitForExit(15000); } catch { }
			Thread.Sleep(500);
		}

		// accepts the saved-window list AND the old one-address-per-line format
		private static List<SavedWindow> PagesToReopen()
		{
			string file = Path.Combine(DataDir, "reopen.txt");
			try
			{
				string raw = File.ReadAllText(file);
				// Deleted as soon as it is read, so only one start ever reopens these pages.
				File.Delete(file);
				if (raw.TrimStart().StartsWith('['))	// a saved window list
					return ReadSavedWindows(raw);
				// Old format: one address per line, all into one window. Blank lines are dropped,
				// and Trim also removes a trailing "\r".
				var urls = raw.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
				return urls.Count == 0 ? new List<SavedWindow>() : new List<SavedWindow> { new SavedWindow { Urls = urls } };
			}
			catch { return new List<SavedWindow>(); }
		}

		private void RestorePlacement()
		{
			try
			{
				// Only the first non-blank line is used, and it belongs to the first saved window.
				string first = File.ReadAllLines(PlaceFile).FirstOrDefault(l => l.Trim().Length > 0);
				if (first != null) ApplyPlacement(first);
			}
			catch { }
		}

		/// <summary>
		/// Format "left,top,width,height[,max]" in invariant culture, e.g. "100,50,1200,800,max".
		/// Anything under 400×300, off every screen, or unparsable returns false and changes
		/// nothing.
		/// </summary>
		private bool ApplyPlacement(string text)
		{
			try
			{
				string[] p = text.Trim().Split(',');
				double N(int i) => double.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);
				var b = new Rect(N(0), N(1), N(2), N(3));
				if (b.Width < 400 || b.Height < 300) return false;
				// off every screen (a disconnected monitor, a changed resolution): the
				// saved placement is not used rather than putting it somewhere unreachable
				if (!OnAScreen(b)) return false;
				WindowStartupLocation = WindowStartupLocation.Manual;
				// a freshly created window may not be in the Normal state before it has
				// been shown; establishing the Normal state first makes the placement
				// below apply before the window has ever been displayed.
				if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
				Left = b.Left; Top = b.Top; Width = b.Width; Height = b.Height;
				// Any fifth field other than "max", including "normal", leaves the window Normal.
				if (p.Length > 4 && p[4] == "max") WindowState = WindowState.Maximized;
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Places this window 30 units right and down of o's normal bounds, e.g. (100,100) becomes
		/// (130,130). It copies o's maximised state; if o is full screen, the state from before
		/// full screen is used.
		/// </summary>
		private void CascadeFrom(MainWindow o)
		{
			Rect b = o.NormalBounds();
			if (b.IsEmpty || b.Width < 400) return;
			var n = new Rect(b.Left + 30, b.Top + 30, b.Width, b.Height);
			if (!OnAScreen(n)) n = b;	// stacked exactly on top rather than off the side
			if (!OnAScreen(n)) return;	// off every screen too: let Windows place it
			WindowStartupLocation = WindowStartupLocation.Manual;
			Left = n.Left; Top = n.Top; Width = n.Width; Height = n.Height;
			bool max = o._fullScreen ? o._fsState == WindowState.Maximized : o.WindowState == WindowState.Maximized;
			if (max) WindowState = WindowState.Maximized;
		}

		/// <summary>
		/// The size to return to: the live bounds when Normal, RestoreBounds when maximised or
		/// minimised, and the bounds kept on entering full screen.
		/// </summary>
		private Rect NormalBounds()
		{
			if (!_fullScreen)
				return WindowState == WindowState.Normal
					? new Rect(Left, Top, Width, Height)
					: RestoreBounds;
			return _fsBounds;
		}

		private string PlaceString()
		{
			Rect b = NormalBounds();
			// Left is NaN until the window has a position, so no line is produced then.
			if (b.IsEmpty || b.Width < 100 || double.IsNaN(b.Left)) return null;
			bool max = _fullScreen ? _fsState == WindowState.Maximized : WindowState == WindowState.Maximized;
			return PlaceText(b, max);
		}

		// explicit culture: a comma-decimal system must not write a placement
		// the next InvariantCulture parse reads back as "nothing saved"
		private static string PlaceText(Rect r, bool max)
			=> string.Join(",", r.Left.ToString(System.Globalization.CultureInfo.InvariantCulture),
				r.Top.ToString(System.Globalization.CultureInfo.InvariantCulture),
				r.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
				r.Height.ToString(System.Globalization.CultureInfo.InvariantCulture), max ? "max" : "normal");

		private void SavePlacement() => SaveAllPlacements();

		private static void SaveAllPlacements()
		{
			if (_appEnding) return;
			// Private and closing windows are skipped. Lines follow _windows order, and
			// RestorePlacement uses only the first.
			var lines = _windows.Where(w => !w.IsPrivateWindow && !w._goingAway).Select(w => w.PlaceString()).Where(s => s != null).ToList();
			if (lines.Count == 0) return;	// don't wipe a good placement file
			try { Directory.CreateDirectory(DataDir); File.WriteAllLines(PlaceFile, lines); } catch { }
			// One line per window, empty when it has no layout. SavedLayoutShape reads only the
			// first line.
			var shapes = _windows.Where(w => !w.IsPrivateWindow && !w._goingAway).Select(w => w.LayoutSpec() ?? "").ToList();
			try { File.WriteAllLines(LayoutFile, shapes); } catch { }
		}

		private static string SavedLayoutShape()
		{
			try { return File.ReadLines(LayoutFile).FirstOrDefault(); } catch { return null; }
		}

		private void KeepOnScreen()
		{
			Loaded += (_, _) => FitOnScreen();
			// Deferred to the dispatcher, so the refit runs after the DPI change has been handled.
			DpiChanged += (_, _) => Dispatcher.BeginInvoke((Action)FitOnScreen);
		}

		private void FitOnScreen()
		{
			try
			{
				if (_fullScreen || WindowState != WindowState.Normal) return;
				nint h = new WindowInteropHelper(this).Handle;
				if (h == nint.Zero) return;
				var mon = MonitorFromWindow(h, 2);	// nearest monitor
				var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
				if (!GetMonitorInfo(mon, ref mi)) return;
				// The work area is in device pixels. This matrix converts it to WPF units.
				Matrix m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
				var work = new Rect(m.Transform(new Point(mi.rcWork.Left, mi.rcWork.Top)), m.Transform(new Point(mi.rcWork.Right, mi.rcWork.Bottom)));
				if (work.Width < 200 || work.Height < 150) return;
				// E.g. a 1400-wide window on a 1280-wide work area becomes 1280 wide, and its Left
				// is clamped to the work area's left edge.
				double w = Math.Min(Width, work.Width), ht = Math.Min(Height, work.Height);
				double l = Math.Max(work.Left, Math.Min(Left, work.Right - w));
				double t = Math.Max(work.Top, Math.Min(Top, work.Bottom - ht));
				// only assign actual changes: needless assignments re-trigger DPI events
				if (w != Width) Width = w;
				if (ht != Height) Height = ht;
				if (l != Left) Left = l;
				if (t != Top) Top = t;
			}
			catch { }
		}

		private static bool OnAScreen(Rect r)
		{
			try
			{
				// DPI-aware check: the monitor rectangles are in DEVICE pixels but WPF's
				// placement is in 96-dpi units, so the placement is scaled first
				double scale = Math.Max(1u, GetDpiForSystem()) / 96.0;
				var px = new Rect(r.X * scale, r.Y * scale, r.Width * scale, r.Height * scale);
				// the top strip must be visibly on a screen, or the window is off
				var bar = new Rect(px.X, px.Y, px.Width, 38 * scale);
				bool ok = false;
				EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (mon, _, rc, _) =>
				{
					if (ok || rc.Width <= 0)
						return true;
					var work = new Rect(rc.X, rc.Y, rc.Width, rc.Height);
					var part = Rect.Intersect(px, work);
					if (!part.IsEmpty && part.Width >= 200 && part.Height >= 150 && work.Contains(bar))
						ok = true;
					return true;
				}, IntPtr.Zero);
				return ok;
			}
			catch
			{
				// Used only if the native calls throw. It checks in WPF units against the whole
				// virtual screen, with no top-strip test.
				var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
					SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
				var part = Rect.Intersect(r, screen);
				return !part.IsEmpty && part.Width >= 200 && part.Height >= 150;
			}
		}
		// ---- multiple windows ----
		// one process, several windows; AllTabs is every window's tabs together
		internal bool IsPrivateWindow { get; }
		internal Task Ready => _ready.Task;
		/// <summary>
		/// Turns false as soon as closing begins, even while the window is still in _windows.
		/// </summary>
		bool IsOpen => _windows.Contains(this) && !_goingAway;
		static Dispatcher UiThread => Application.Current.Dispatcher;
		/// <summary>
		/// A copy, so callers can iterate it while tabs open and close.
		/// </summary>
		internal static List<BrowserTab> AllTabs => _windows.SelectMany(w => w._tabs).ToList();
		static bool TabAlive(BrowserTab t) { var w = t?.Win; return w != null && w.IsOpen && w._tabs.Contains(t); }
		static MainWindow RecentWindow(bool? isPrivate = false)	// false = normal only (the default, so nothing decides to put a tab into a private window by accident); null = either
			=> _recent.LastOrDefault(w => w.IsOpen && (isPrivate is bool b ? w.IsPrivateWindow == b : true));
		/// <summary>
		/// The most recent normal window, else a private one; null when none is open.
		/// </summary>
		internal static MainWindow Host => RecentWindow(false) ?? RecentWindow(null);
		static async Task<MainWindow> NormalWindowAsync()	// a NORMAL window, used wherever a new tab is opening
		{
			var w = RecentWindow(false);
			if (w != null) return w;
			w = OpenWindow(false, new List<string>(), null, null);
			// Waits for Ready so the caller's tab goes into a window that has finished loading.
			await w.Ready;
			return w;
		}
		// a normal tab in a NORMAL window: this one if it's normal, otherwise the most
		// recent normal window (opened if there is none)
		async Task<BrowserTab> NewNormalTabAsync(string url)
		{
			// A private or closing window never receives the tab.
			var w = (!IsPrivateWindow && IsOpen) ? this : await NormalWindowAsync();
			var tab = await w.NewTabAsync(url, false);
			if (w != this) w.BringForward();
			return tab;
		}
	}
}
