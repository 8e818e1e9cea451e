using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WfRect = System.Drawing.Rectangle;
using WfScreen = System.Windows.Forms.Screen;
using Recap.Core;

namespace Recap.Views;

/// <summary>
/// Choose an area of the screen to record. Drag to select, then confirm — or press Escape to
/// cancel. The returned rectangle is in physical pixels, because capture works in pixels.
/// </summary>
public partial class AreaSelectorWindow : Window
{
    private WpfPoint? start;
    private WpfRect selection;
    private readonly TaskCompletionSource<WfRect?> result = new();

    private AreaSelectorWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Native.ExcludeFromCapture(this);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Finish(null); };
        // Closed some other way (Alt+F4), the selection counts as cancelled, so the caller never waits forever.
        Closed += (_, _) => result.TrySetResult(null);
        // Until Measure runs, DesiredSize is zero, so the hint is measured before centring.
        // Activate and Focus let Escape reach KeyDown.
        Loaded += (_, _) =>
        {
            FullRect.Rect = new WpfRect(0, 0, ActualWidth, ActualHeight);
            Hint.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(Hint, (ActualWidth - Hint.DesiredSize.Width) / 2);
            Canvas.SetTop(Hint, (ActualHeight - Hint.DesiredSize.Height) / 2);
            Activate();
            Focus();
        };
    }

    public static Task<WfRect?> SelectAsync(WfScreen screen)
    {
        var window = new AreaSelectorWindow();
        window.Show();
        Native.PlaceInPixels(window, screen.Bounds);
        return window.result.Task;
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        start = e.GetPosition(Surface);
        Actions.Visibility = Visibility.Collapsed;
        Hint.Visibility = Visibility.Collapsed;
        Surface.CaptureMouse();
    }

    private void OnMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (start is not { } origin || e.LeftButton != MouseButtonState.Pressed) return;
        var point = e.GetPosition(Surface);
        // This constructor normalises the corners, so dragging up or left still gives a positive
        // width and height.
        selection = new WpfRect(origin, point);

        HoleRect.Rect = selection;
        Selection.Visibility = SizeLabel.Visibility = Visibility.Visible;
        Canvas.SetLeft(Selection, selection.X);
        Canvas.SetTop(Selection, selection.Y);
        Selection.Width = selection.Width;
        Selection.Height = selection.Height;

        // The label shows physical pixels, because that is what gets recorded.
        var scale = Screens.Scale(this);
        // At 150% scale, a 200 × 100 DIP drag reads "300 × 150".
        SizeText.Text = $"{(int)(selection.Width * scale)} × {(int)(selection.Height * scale)}";
        Canvas.SetLeft(SizeLabel, selection.X);
        Canvas.SetTop(SizeLabel, Math.Max(0, selection.Y - 24));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        Surface.ReleaseMouseCapture();
        start = null;
        // A drag under 40 DIPs on either side offers no Record button. Record is reachable only
        // through Actions, so a confirmed area is at least 40 × 40.
        if (selection.Width < 40 || selection.Height < 40) return;
        Actions.Visibility = Visibility.Visible;
        Actions.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(Actions, selection.X);
        // The buttons sit 10 DIPs below the selection, but never closer than 10 DIPs to the window
        // bottom.
        Canvas.SetTop(Actions, Math.Min(selection.Bottom + 10, ActualHeight - Actions.DesiredSize.Height - 10));
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Finish(null);

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var scale = Screens.Scale(this);
        // The result is relative to the chosen screen's top-left, with fractions truncated. For
        // example, X = 100.6 DIPs at 1.25 gives 125 pixels.
        Finish(new WfRect((int)(selection.X * scale), (int)(selection.Y * scale),
                          (int)(selection.Width * scale), (int)(selection.Height * scale)));
    }

    private void Finish(WfRect? rect)
    {
        // Set before Close, whose Closed handler would otherwise answer null first. TrySetResult
        // tolerates a second Finish and that handler, which SetResult would reject.
        result.TrySetResult(rect);
        Close();
    }
}
