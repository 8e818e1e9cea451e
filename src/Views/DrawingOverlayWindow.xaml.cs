using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Recap.Core;

namespace Recap.Views;

/// <summary>
/// A transparent window over the recorded screen for drawing markup with the
/// mouse. While drawing is off it lets clicks through to what lies beneath.
/// Strokes start fading three seconds after they are finished.
/// </summary>
public sealed class DrawingOverlayWindow : System.Windows.Window
{

  private readonly Canvas canvas;
  /// <summary>
  /// finished stays null while a stroke is drawn and holds its finish time after pen up. Only
  /// stamped strokes fade.
  /// </summary>
  private readonly List<(Polyline line, DateTime? finished)> strokes = new();
  private readonly System.Windows.Threading.DispatcherTimer fade;

  public static readonly Color[] Palette = new[]
  {
    Color.FromRgb(255, 59, 48), Color.FromRgb(255, 149, 0), Color.FromRgb(255, 204, 0),
    Color.FromRgb(52, 199, 89), Color.FromRgb(10, 132, 255), Color.FromRgb(175, 82, 222),
    Colors.White, Colors.Black
  };

  public Color Color { get; set; } = Colors.Red;
  private const double HoldSeconds = 3, FadeSeconds = 1;
  private Polyline? current;
  private bool drawing;

  /// <summary>
  /// Not excluded from capture, unlike the other overlays: the drawings are meant to be recorded.
  /// </summary>
  public DrawingOverlayWindow()
  {
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    Topmost = true;
    canvas = new Canvas { Background = Brushes.Transparent };
    canvas.MouseLeftButtonDown += OnPenDown;
    canvas.MouseMove += OnPenMove;
    canvas.MouseLeftButtonUp += OnPenUp;
    Content = canvas;
    fade = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
    fade.Tick += OnFadeTick;
    SourceInitialized += OnHandleReady;
  }

  public bool IsDrawing
  {
    get => drawing;
    set
    {
      drawing = value;
      canvas.Background = value
        ? new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) // Nearly invisible, still clickable
        : Brushes.Transparent;
      // Click-through follows the drawing flag, so the overlay takes mouse input only while
      // drawing.
      Native.SetClickThrough(this, !value);
      Cursor = value ? Cursors.Pen : Cursors.Arrow;
    }
  }

  public void ShowOn(System.Windows.Forms.Screen screen)
  {
    if (!IsVisible) Show();
    this.PlaceInPixels(screen.Bounds);
  }

  public void Clear()
  {
    canvas.Children.Clear();
    strokes.Clear();
  }

  public void HideOverlay()
  {
    IsDrawing = false;
    Clear();
    Hide();
  }

  // Strokes vanish a few seconds after they stop being added to.

  private void FadeStrokes()
  {
    var now = DateTime.Now;
    // Backwards, so RemoveAt does not shift entries still to be visited.
    for (var i = strokes.Count - 1; i >= 0; i--)
    {
      if (strokes[i].finished is not { } t) continue;
      var age = (now - t).TotalSeconds;
      if (age > HoldSeconds + FadeSeconds)
      {
        canvas.Children.Remove(strokes[i].line);
        strokes.RemoveAt(i);
      }
      else if (age > HoldSeconds)
      {
        // Opacity falls linearly. At age 3.25 s it is 0.75, and at 4 s the stroke is removed.
        strokes[i].line.Opacity = 1 - (age - HoldSeconds) / FadeSeconds;
      }
    }
    // The timer idles with no strokes, and OnPenDown starts it again.
    if (strokes.Count == 0) fade.Stop();
  }

  private void OnHandleReady(object sender, EventArgs e)
  {
    Native.MakeToolWindow(this);
    Native.SetClickThrough(this, true);
  }

  private void OnPenDown(object sender, MouseButtonEventArgs e)
  {
    if (!drawing) return;
    current = new Polyline
    {
      Stroke = new SolidColorBrush(Color), StrokeThickness = 5,
      StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
      StrokeEndLineCap = PenLineCap.Round
    };
    current.Points.Add(e.GetPosition(canvas));
    canvas.Children.Add(current);
    strokes.Add((current, null));
    // Capture keeps move and up events coming even if the pointer leaves the canvas mid-stroke.
    canvas.CaptureMouse();
    fade.Start();
  }

  private void OnPenMove(object sender, MouseEventArgs e)
  {
    if (current is null || e.LeftButton != MouseButtonState.Pressed) return;
    current.Points.Add(e.GetPosition(canvas));
  }

  private void OnPenUp(object sender, MouseButtonEventArgs e)
  {
    canvas.ReleaseMouseCapture();
    // Lookup by reference. A pen up with no stroke in progress matches nothing.
    var index = strokes.FindIndex(s => s.line == current);
    if (index >= 0) strokes[index] = (strokes[index].line, DateTime.Now);
    current = null;
  }

  private void OnFadeTick(object sender, EventArgs e) => FadeStrokes();
}
