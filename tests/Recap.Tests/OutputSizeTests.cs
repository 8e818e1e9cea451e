using System.Drawing;
using Recap.Capture;
using Xunit;

namespace Recap.Tests;

public class OutputSizeTests
{
    [Fact]
    public void ScalesDownToTheQualityKeepingTheRatioInEvenPixels()
    {
        Assert.Equal(new Size(1280, 720), ScreenCapture.OutputSize(new Size(2560, 1440), 720));
        // 1280 x 1024 at 720 is 900 x 720.
        Assert.Equal(new Size(900, 720), ScreenCapture.OutputSize(new Size(1280, 1024), 720));
        // 1366 x 768 at 480 is 853.33 x 480: rounded to the even 854.
        Assert.Equal(new Size(854, 480), ScreenCapture.OutputSize(new Size(1366, 768), 480));
        // A shorter source is never scaled up, only evened.
        Assert.Equal(new Size(800, 600), ScreenCapture.OutputSize(new Size(801, 601), 1080));
    }
}
