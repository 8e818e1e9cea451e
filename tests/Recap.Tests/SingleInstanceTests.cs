/*
 * Checks that the second SingleInstance defers to the first and that Forward delivers arguments to
 * the listening first one.
 */
using Recap.Core;
using Xunit;

namespace Recap.Tests;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondLaunchHandsItsArgumentsToTheFirst()
    {
        using var first = new SingleInstance();
        var received = new TaskCompletionSource<string[]>();
        first.ArgumentsReceived += args => received.TrySetResult(args);
        first.Listen();

        using (var second = new SingleInstance())
        {
            Assert.True(first.IsFirst);
            Assert.False(second.IsFirst);
            SingleInstance.Forward(["recap://settings/cloud"]);
        }

        // Delivery is asynchronous, so the test waits up to ten seconds.
        Assert.Equal(["recap://settings/cloud"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
