/*
 * Shows the camera preview in one of two layouts. In camera-only mode it is a 720 × 405 DIP
 * rounded rectangle centred in the screen's working area, and otherwise it is a circle whose
 * diameter comes from BubbleSize. Sizes are worked out in DIPs plus a shadow margin on every side,
 * converted to physical pixels, and applied through Native.PlaceInPixels. The bubble's pixel
 * position is remembered on hide and reused when the layout is unchanged. The size and close
 * buttons only raise events, and the owner responds by calling Resize, ShowOn or HideBubble.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Recap.Core;
using WfPoint = System.Drawing.Point;
using WfScreen = System.Windows.Forms.Screen;

namespace Recap.Views;

/// <summary>
/// The camera preview: a small always-on-top circle, or a larger rounded preview
/// centred on the screen when only the camera is shown. The window is sized in DIPs
/// and placed in physical pixels, so it behaves on high-DPI and multi-monitor setups.
/// </summary>
public partial class CameraBubbleWindow : Window
{
    /// <summary>
    /// Added on every side. For example, a circle with diameter d occupies a window of d + 20 by d
    /// + 20 DIPs.
    /// </summary>
    private const double ShadowMargin = 10;     // room for the soft drop shadow
    /// <summary>
    /// Set by ShowOn, this flag controls Resize, the hover controls and whether the position is
    /// saved on hide.
    /// </summary>
    private bool cameraOnly;
    private WfPoint? lastPosition;

    public event Action<BubbleSize>? SizeRequested;
    public event Action? CloseRequested;

    public CameraBubbleWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Native.MakeToolWindow(this, true);
        // The size and close controls never appear in camera-only mode.
        MouseEnter += (_, _) => Controls.Visibility = cameraOnly ? Visibility.Collapsed : Visibility.Visible;
        MouseLeave += (_, _) => Controls.Visibility = Visibility.Collapsed;
    }

    public void SetSource(ImageSource? source)
    {
        CameraBrush.ImageSource = source;
        Placeholder.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetMirrored(bool mirrored) => Mirror.ScaleX = mirrored ? -1 : 1;

    public void ShowOn(WfScreen screen, bool camOnly, BubbleSize size)
    {
        // Read before cameraOnly is overwritten, so a switch between layouts can be detected.
        var changedStyle = cameraOnly != camOnly;
        cameraOnly = camOnly;
        // A radius of 1000 exceeds half of any size used here, so the frame becomes a circle.
        Frame.CornerRadius = new CornerRadius(camOnly ? 18 : 1000);
        if (!IsVisible) Show();

        var area = screen.WorkingArea;
        var dips = BubbleDipSize(camOnly, size);
        // In camera-only mode this is 740 × 425 DIPs, which at 150% scale is about 1110 × 637.5
        // pixels before ToPixels rounds it.
        var pixelSize = Screens.ToPixels(this, dips.Width + 2 * ShadowMargin, dips.Height + 2 * ShadowMargin);

        WfPoint position;
        if (camOnly)
        {
            position = new WfPoint(area.X + (area.Width - pixelSize.Width) / 2,
                                   area.Y + (area.Height - pixelSize.Height) / 2);
        }
        else if (!changedStyle && lastPosition is { } remembered && area.Contains(remembered))
        {
            position = remembered;
        }
        else
        {
            // The default spot is 84 DIPs from the working area's left edge and 24 DIPs above its
            // bottom.
            position = new WfPoint(area.X + Scale(84), area.Bottom - pixelSize.Height - Scale(24));
        }

        Native.PlaceInPixels(this, new System.Drawing.Rectangle(position, pixelSize));
        UpdateSizeDots(size);
    }

    public void Resize(BubbleSize size)
    {
        // The camera-only preview has a fixed size, so size requests are ignored in that mode.
        if (cameraOnly) return;
        var bounds = Native.PixelBounds(this);
        var pixelSize = Screens.ToPixels(this, BubbleDipSize(false, size).Width + 2 * ShadowMargin,
                                                BubbleDipSize(false, size).Height + 2 * ShadowMargin);
        // Grow and shrink around the bottom-left corner.
        Native.PlaceInPixels(this, new System.Drawing.Rectangle(bounds.X, bounds.Bottom - pixelSize.Height,
                                                                pixelSize.Width, pixelSize.Height));
        UpdateSizeDots(size);
    }

    public void HideBubble()
    {
        if (!IsVisible) return;
        // The position is saved only in bubble mode, so the centred camera-only spot never
        // replaces the user's placement.
        if (!cameraOnly) lastPosition = Native.PixelBounds(this).Location;
        Hide();
    }

    private static System.Windows.Size BubbleDipSize(bool camOnly, BubbleSize size) =>
        camOnly ? new System.Windows.Size(720, 405) : new System.Windows.Size(size.Diameter(), size.Diameter());

    /// <summary>
    /// The cast truncates, so fractional pixels are dropped.
    /// </summary>
    private int Scale(double dips) => (int)(dips * Screens.Scale(this));

    private void UpdateSizeDots(BubbleSize size)
    {
        // The selected size shows at full opacity, and the other two are dimmed to 0.45.
        DotSmall.Opacity = size == BubbleSize.Small ? 1 : 0.45;
        DotMedium.Opacity = size == BubbleSize.Medium ? 1 : 0.45;
        DotLarge.Opacity = size == BubbleSize.Large ? 1 : 0.45;
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is down, because WPF's DragMove throws
        // otherwise.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// These handlers only raise events, so the owner decides whether and how to resize or close.
    /// </summary>
    private void OnSmall(object sender, RoutedEventArgs e) => SizeRequested?.Invoke(BubbleSize.Small);
    private void OnMedium(object sender, RoutedEventArgs e) => SizeRequested?.Invoke(BubbleSize.Medium);
    private void OnLarge(object sender, RoutedEventArgs e) => SizeRequested?.Invoke(BubbleSize.Large);
    private void OnClose(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
}
