/*
 * Shows the floating control bar for a running recording and mirrors the coordinator's state into
 * it. Each coordinator property change triggers Refresh, which rewrites the timer, button glyphs,
 * tooltips and visibility in a single pass. Button handlers forward to the coordinator, while the
 * draw toggle and colour picks write directly to coordinator.Drawing. ShowOn is what makes the bar
 * visible and positions it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Recap.Capture;
using Recap.Core;

namespace Recap.Views;

// The little panel that appears while a recording runs: the finish button,
// the live timer, and the rest. The recording itself is driven by the
// coordinator; this window only reflects its state and buttons.

public partial class ControlBarWindow
{
  private readonly RecordingCoordinator coordinator;

  public ControlBarWindow(RecordingCoordinator coordinator)
  {
    this.coordinator = coordinator;
    InitializeComponent();
    PaletteList.ItemsSource = DrawingOverlayWindow.Palette;
    SourceInitialized += (_, _) =>
    {
      Native.MakeToolWindow(this); // Doesn't take focus away
      Native.ExcludeFromCapture(this); // And never shows up in the recording
    };
    // Refresh touches UI elements, so it is always run on the window's dispatcher thread,
    // whichever thread raised the event.
    coordinator.PropertyChanged += (_, _) => Dispatcher.Invoke(Refresh);
    Refresh();
  }

  /// <summary>
  /// Place the bar in the lower-left corner of a screen's working area.
  /// </summary>
  public void ShowOn(System.Windows.Forms.Screen screen)
  {
    // Refresh comes before measuring so that the size reflects the current content, such as
    // whether the camera button is collapsed.
    Refresh();
    if (!IsVisible) Show();
    // ActualWidth and ActualHeight are only valid after layout, so layout is forced before
    // converting them to pixels.
    UpdateLayout();
    var size = this.ToPixels(ActualWidth, ActualHeight);
    var area = screen.WorkingArea;
    // The margin is scaled to device pixels, so a scale of 1.5 gives 18 pixels.
    var margin = (int)(12 * this.Scale());
    this.PlaceInPixels(new System.Drawing.Rectangle(
      area.X + margin, area.Bottom - size.Height - margin * 2, size.Width, size.Height));
  }

  private void Refresh()
  {
    var paused = coordinator.Phase == RecordingPhase.Paused;
    Timer.Text = FormatTime(coordinator.Elapsed);
    Timer.Foreground = paused ? Brushes.Orange : Brushes.White;
    PauseButton.Content = paused ? "\uE768" : "\uE769"; // Play / Pause
    PauseButton.ToolTip = Tip(paused ? "Resume Recording" : "Pause", ShortcutAction.PauseResume);
    FinishButton.ToolTip = Tip("Finish Recording", ShortcutAction.StartStop);
    RestartButton.ToolTip = Tip("Restart", ShortcutAction.Restart);
    CancelButton.ToolTip = Tip("Cancel", ShortcutAction.Cancel);
    // The drawing tools appear only in modes that record the screen, and the palette appears only
    // while drawing is on.
    DrawSection.Visibility = coordinator.Mode.UsesScreen() ? Visibility.Visible : Visibility.Collapsed;
    PaletteList.Visibility = coordinator.Drawing.IsDrawing ? Visibility.Visible : Visibility.Collapsed;
    DrawButton.Foreground = (Brush)(coordinator.Drawing.IsDrawing
      ? FindResource("Brand") : FindResource("TextMuted"));
    CameraButton.Visibility = coordinator.Mode == RecordingMode.ScreenAndCamera
      ? Visibility.Visible : Visibility.Collapsed;
    CameraButton.Content = coordinator.CameraHidden ? "\uE8AA" : "\uE714"; // Eye-off / Video
    CameraButton.ToolTip = coordinator.CameraHidden ? "Show camera" : "Hide camera";
    // All buttons inside this panel are disabled whenever the coordinator is not recording.
    Buttons.IsEnabled = coordinator.IsRecording;
  }

  private string Tip(string title, ShortcutAction action)
  {
    var shortcut = coordinator.Settings.ShortcutFor(action);
    // Gives just the title when no shortcut is assigned, otherwise appends the shortcut's display
    // text in parentheses.
    return shortcut is null ? title : title + " (" + shortcut.Display + ")";
  }

  /// <summary>
  /// 75 seconds shows as "1:15", and 3725 seconds crosses an hour and shows as "1:02:05".
  /// </summary>
  internal static string FormatTime(TimeSpan t) =>
    t.TotalHours >= 1 ? t.ToString("h\\:mm\\:ss") : t.ToString("m\\:ss");

  private void OnDrag(object sender, MouseButtonEventArgs e)
  {
    if (e.ButtonState == MouseButtonState.Pressed) DragMove();
  }

  private void OnFinish(object sender, RoutedEventArgs e) => coordinator.FinishAsync();
  private void OnPause(object sender, RoutedEventArgs e) => coordinator.TogglePause();
  private void OnRestart(object sender, RoutedEventArgs e) => coordinator.RestartAsync();
  private void OnCancel(object sender, RoutedEventArgs e) => coordinator.CancelAsync();

  private void OnDraw(object sender, RoutedEventArgs e)
  {
    coordinator.Drawing.IsDrawing = !coordinator.Drawing.IsDrawing;
    // Refreshed directly so that the palette and the button colour follow the toggle at once.
    Refresh();
  }

  private void OnColor(object sender, RoutedEventArgs e)
  {
    // Only a Tag holding a Color changes the pen, and any other sender is ignored.
    if (sender is FrameworkElement { Tag: Color color })
      coordinator.Drawing.Color = color;
  }

  private void OnCamera(object sender, RoutedEventArgs e) => coordinator.ToggleCamera();
}
