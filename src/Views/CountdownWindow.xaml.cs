using System.Windows;
using Recap.Core;

namespace Recap.Views;

// The number that counts down in the middle of the screen before recording
// actually starts, so the user has a moment to get ready.

public partial class CountdownWindow
{
  private int remaining;
  private readonly System.Windows.Threading.DispatcherTimer timer =
    new() { Interval = TimeSpan.FromSeconds(1) };
  private readonly TaskCompletionSource<bool> result = new();

  private CountdownWindow(int seconds)
  {
    InitializeComponent();
    remaining = seconds;
    Number.Text = seconds.ToString();
    SourceInitialized += (_, _) =>
    {
      Native.MakeToolWindow(this, interactive: false); // Don't take focus away
      Native.ExcludeFromCapture(this); // And never shows up in the recording
    };
    timer.Tick += (_, _) =>
    {
      // Decrement comes before display. With 3 seconds the window shows 3, 2 and 1, and finishes
      // on the third tick. A count of 1 or less finishes on the first tick.
      if (--remaining <= 0) Finish(true);
      else Number.Text = remaining.ToString();
    };
  }

  public static Task<bool> RunAsync(System.Windows.Forms.Screen screen, int seconds)
  {
    var window = new CountdownWindow(seconds);
    window.Show();
    var size = window.ToPixels(window.Width, window.Height);
    // Centred on the full screen bounds, not the working area.
    var area = screen.Bounds;
    window.PlaceInPixels(new System.Drawing.Rectangle(
      area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2,
      size.Width, size.Height));
    window.timer.Start();
    return window.result.Task;
  }

  private void Finish(bool go)
  {
    timer.Stop();
    Close();
    // TrySetResult keeps a repeated Finish from throwing, and the first outcome wins.
    result.TrySetResult(go); // False if cancelled
  }

  private void OnCancel(object sender, RoutedEventArgs e) => Finish(false);
  private void OnSkip(object sender, RoutedEventArgs e) => Finish(true);
}
