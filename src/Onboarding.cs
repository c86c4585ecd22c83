/*
 * Shows a guided tour over the main window in a borderless, transparent, owned window that covers
 * its content area. For each step it dims the window, leaves a rounded cutout with a highlight
 * ring around the step's target, and places a card with the step's text and buttons near it. Go
 * moves between steps and raises StepShown, and the done callback runs once, with true only when
 * the tour runs past its last step. Moving or resizing the main window, or a 700 ms timer that
 * sees the target's rectangle change, redraws the overlay. Nothing shows until Start is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlnoLio;

/// <summary>
/// Target is an element name looked up with FindName on the main window, and an empty name means no
/// target; Fallback replaces Text when the target can't be found or isn't shown.
/// </summary>
record TourStep(string Key, string Target, string Title, string Text,
  bool TryIt = false, string? Fallback = null);

/// <summary>The guided tour: a scrim with a cutout around whatever the tour is pointing at.</summary>
sealed class Spotlight {
  readonly Canvas _canvas = new();
  readonly MainWindow _main;
  readonly IReadOnlyList<TourStep> _steps;
  readonly string? _heading;
  readonly Action<bool> _done;
  readonly Window _w;
  /// <summary>
  /// _i indexes the current step; _finished makes the done callback run only once, whichever path
  /// ends the tour.
  /// </summary>
  int _i;
  bool _finished;
  Button? _hooked;
  RoutedEventHandler? _hook;
  /// <summary>
  /// Set by Try it: the card gains a hint, keeps Try it hidden, and focus is no longer moved to
  /// Next.
  /// </summary>
  bool _tryingNow;

  public event Action<TourStep>? StepShown;

  public Spotlight(MainWindow main, IReadOnlyList<TourStep> steps, string? heading, Action<bool> done) {
    _main = main; _steps = steps; _heading = heading; _done = done;
    _w = new Window {
      WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
      ShowInTaskbar = false, Owner = main, ResizeMode = ResizeMode.NoResize,
      Content = _canvas, Title = "CyvaVo tour"
    };
    _w.KeyDown += (_, e) => {
      // Enter or Right on the last step reaches Go with Count, which finishes with true; Left on
      // step 0 reaches Go(-1), which does nothing.
      if (e.Key == System.Windows.Input.Key.Escape) Finish(false);
      else if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Right) Go(_i + 1);
      else if (e.Key == System.Windows.Input.Key.Left) Go(_i - 1);
    };
    // Closing the overlay by any other route counts as a skip and reports false.
    _w.Closed += (_, _) => { Unhook(); if (!_finished) { _finished = true; _done(false); } };
    // Follow the window as it moves and the layout as it settles
    main.LocationChanged += Redraw;
    main.SizeChanged += Redraw;
    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
    // The last rectangle is captured by the tick handler; a missing target gives Rect.Empty, so a
    // target appearing or vanishing also forces a redraw.
    Rect last = Rect.Empty;
    timer.Tick += (_, _) => {
      if (_finished) return;
      var target = Target(_steps[_i]);
      var r = target == null ? Rect.Empty : new Rect(
        target.TranslatePoint(new Point(0, 0), (UIElement)main.Content), new Size(target.ActualWidth, target.ActualHeight));
      if (r != last) { last = r; if (!_tryingNow) Draw(); else DrawKeepFocus(); }
    };
    timer.Start();
    // Stops the timer and detaches from the main window so a closed overlay is never redrawn.
    _w.Closed += (_, _) => { timer.Stop(); main.LocationChanged -= Redraw; main.SizeChanged -= Redraw; };
  }

  /// <summary>
  /// Queued at Background priority so the main window's layout settles before Draw measures it.
  /// </summary>
  void Redraw(object? s, EventArgs e) =>
    _w.Dispatcher.BeginInvoke(new Action(Draw), System.Windows.Threading.DispatcherPriority.Background);

  public void Start() { _w.Show(); _w.Activate(); Go(0); }

  /// <summary>
  /// Unlike Finish, this closes the window even when the tour has already ended.
  /// </summary>
  public void Close() { if (!_finished) { _finished = true; _done(false); } _w.Close(); }

  void Finish(bool ok) { if (_finished) return; _finished = true; _done(ok); _w.Close(); }

  void Go(int i) {
    if (i < 0) return;
    if (i >= _steps.Count) { Finish(true); return; }
    Unhook();
    _tryingNow = false;   // Enter and the arrows too: a new step starts untried
    _i = i;
    StepShown?.Invoke(_steps[i]);
    Draw();
  }

  void Unhook() {
    if (_hooked != null && _hook != null) _hooked.Click -= _hook;
    _hooked = null; _hook = null;
  }

  FrameworkElement? Target(TourStep s) {
    // Only a FrameworkElement that is visible and laid out with a nonzero width counts; anything
    // else falls back to a centred card.
    if (s.Target.Length > 0 && _main.FindName(s.Target) is FrameworkElement f && f.IsVisible && f.ActualWidth > 0)
      return f;
    return null;
  }

  void DrawKeepFocus() { Draw(); }

  void Draw() {
    if (_finished) return;
    var content = (FrameworkElement)_main.Content;
    // PointToScreen returns device pixels, and this matrix turns them into the units Left and Top
    // use; identity when the window has no presentation source.
    var matrix = PresentationSource.FromVisual(_main)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
    var p = matrix.Transform(content.PointToScreen(new Point(0, 0)));
    _w.Left = p.X; _w.Top = p.Y;
    _w.Width = content.ActualWidth; _w.Height = content.ActualHeight;
    _canvas.Children.Clear();
    var step = _steps[_i];
    var target = Target(step);
    var hole = new Rect(0, 0, content.ActualWidth, content.ActualHeight);
    Rect? cut = null;
    if (target != null) {
      var t = target.TranslatePoint(new Point(0, 0), content);
      // Pads the target 6 px each side and 4 px top and bottom: a 100 by 30 target at (50, 20)
      // gives a cutout at (44, 16) sized 112 by 38.
      cut = new Rect(t.X - 6, t.Y - 4, target.ActualWidth + 12, target.ActualHeight + 8);
    }
    // With EvenOdd, the area where the cutout overlaps the full rectangle is left unfilled, so the
    // target shows through undimmed.
    var scrim = new GeometryGroup { FillRule = FillRule.EvenOdd };
    scrim.Children.Add(new RectangleGeometry(hole));
    if (cut is Rect c) scrim.Children.Add(new RectangleGeometry(c, 8, 8));
    var shade = new System.Windows.Shapes.Path { Data = scrim,
      Fill = new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)) };
    shade.MouseDown += (_, e) => e.Handled = true;     // keep the background app out of it
    _canvas.Children.Add(shade);
    if (cut is Rect h) {
      // Six pixels larger and shifted by 3 so the 3 px ring sits on the cutout's edge.
      var ring = new Border { Width = h.Width + 6, Height = h.Height + 6,
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)), BorderThickness = new Thickness(3),
        CornerRadius = new CornerRadius(10), IsHitTestVisible = false };
      Canvas.SetLeft(ring, h.X - 3); Canvas.SetTop(ring, h.Y - 3);
      _canvas.Children.Add(ring);
    }
    // The card
    string? text = target == null && step.Fallback != null ? step.Fallback : step.Text;
    if (_tryingNow) text += "\n\nGo ahead: click the lit-up button. Click Next when you're ready.";
    // For example "2 of 5"; a one-step tour shows no counter, and its Skip reads Close.
    var counter = _steps.Count > 1 ? $"{_i + 1} of {_steps.Count}" : null;
    var card = MakeCard(step.Title, text, (_heading != null ? _heading + "   " : "") + counter, out var buttons);
    card.MaxWidth = 380;
    if (_i > 0) {
      var back = CardButton("Back", false);
      back.Click += (_, _) => { _tryingNow = false; Go(_i - 1); };
      buttons.Children.Add(back);
    }
    // Offered only when the step asks for it, the target is a Button, and Try it hasn't been
    // pressed yet.
    if (step.TryIt && target is Button tb && !_tryingNow) {
      var tryIt = CardButton("Try it", false);
      tryIt.Click += (_, _) => {
        _tryingNow = true; _hooked = tb;
        _hook = (_, _) => { };
        tb.Click += _hook;
        Draw();
      };
      buttons.Children.Add(tryIt);
    }
    var next = CardButton(_i == _steps.Count - 1 ? "Finish" : "Next", true);
    next.Click += (_, _) => { _tryingNow = false; Go(_i + 1); };
    buttons.Children.Add(next);
    var skip = new Button { Content = _steps.Count > 1 ? "Skip" : "Close", Background = Brushes.Transparent,
      BorderThickness = new Thickness(0), Foreground = Ui.Muted, Cursor = System.Windows.Input.Cursors.Hand,
      Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(4, 2, 4, 2) };
    skip.Click += (_, _) => Finish(false);
    buttons.Children.Add(skip);
    _canvas.Children.Add(card);
    // Place the card below the target, above it if there isn't room, beside otherwise
    card.Measure(new Size(400, double.PositiveInfinity));
    // Example: a cutout from y 400 to 440, a card 200 high and content 600 high give cy 454; 654
    // is past 592, so the card moves above to 186. Only when above also falls under 8 does it go
    // beside, left first.
    double cw = card.DesiredSize.Width, ch = card.DesiredSize.Height, cx, cy;
    if (cut is Rect cc) {
      cx = cc.X + cc.Width / 2 - cw / 2;
      cy = cc.Bottom + 14;
      if (cy + ch > content.ActualHeight - 8) cy = cc.Y - ch - 14;
      if (cy < 8) {
        cy = Math.Max(8, cc.Y);
        cx = cc.X - cw - 14; if (cx < 8) cx = cc.Right + 14;
      }
    } else { cx = content.ActualWidth / 2 - cw / 2; cy = content.ActualHeight / 3 - ch / 2; }
    // Clamps the card inside an 8 px margin of the content area on every side.
    Canvas.SetLeft(card, Math.Max(8, Math.Min(cx, content.ActualWidth - cw - 8)));
    Canvas.SetTop(card, Math.Max(8, Math.Min(cy, content.ActualHeight - ch - 8)));
    if (!_tryingNow) next.Focus();
  }

  /// <summary>
  /// Builds the small line, title and text, and hands back the empty button row for the caller to
  /// fill.
  /// </summary>
  internal static Border MakeCard(string title, string? text, string? small, out WrapPanel buttons) {
    var panel = new StackPanel();
    if (small != null) panel.Children.Add(new TextBlock {
      Text = small, FontSize = 12, Foreground = Ui.Muted, Margin = new Thickness(0, 0, 24, 4), TextWrapping = TextWrapping.Wrap });
    panel.Children.Add(new TextBlock {
      Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Ui.Navy,
      Margin = new Thickness(0, 0, 24, 6), TextWrapping = TextWrapping.Wrap });
    panel.Children.Add(new TextBlock {
      Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
      MaxWidth = 340 });
    buttons = new WrapPanel();
    panel.Children.Add(buttons);
    return new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12),
      Padding = new Thickness(18, 14, 18, 14), MaxWidth = 380, BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07)),
      BorderThickness = new Thickness(2),
      Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.35 },
      Child = panel };
  }

  /// <summary>
  /// The main button is navy with white text; the others are pale grey with navy text.
  /// </summary>
  internal static Button CardButton(string text, bool main) => new() {
    Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 8, 0),
    Cursor = System.Windows.Input.Cursors.Hand, FontSize = 14,
    Background = main ? Ui.Navy : new SolidColorBrush(Color.FromRgb(0xEE, 0xF1, 0xF6)),
    Foreground = main ? Brushes.White : Ui.Navy, BorderThickness = new Thickness(0)
  };
}
