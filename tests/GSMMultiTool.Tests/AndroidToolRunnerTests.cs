/*
 * Tests AndroidToolRunner directly against the tools StubPhones points ANDROID_HOME at. One test
 * checks that streaming hands each non-blank line to the callback in order. The other checks that
 * a fastboot run waiting on an absent device stops at the timeout with TimedOut set, and that it
 * throws instead when the caller's token is cancelled.
 */
using GSMMultiTool.Core.Enums;
using GSMMultiTool.DeviceServices.Android;
using Xunit;

namespace GSMMultiTool.Tests;

public sealed class AndroidToolRunnerTests
{
    [Fact]
    public async Task HandsOnEachOutputLineAsItComes()
    {
        using var phones = new StubPhones();
        phones.Add("R58N", "device", "ro.product.model=Note 13");
        var lines = new List<string>();

        var result = await new AndroidToolRunner().RunStreamingAsync(
            AndroidTool.Adb, "devices -l", TimeSpan.FromSeconds(10), lines.Add, CancellationToken.None);

        Assert.True(result.Success, result.StandardError);
        // Lines arrive raw, before any parsing: the device row keeps its spacing and the
        // underscore in the model.
        Assert.Equal(["List of devices attached", "R58N                   device model:Note_13"], lines);
    }

    [Fact]
    public async Task KillsARunPastItsTimeoutOrOnCancellation()
    {
        using var phones = new StubPhones();
        var runner = new AndroidToolRunner();

        // fastboot waits for a phone that is not attached until it is stopped.
        var result = await runner.RunAsync(AndroidTool.Fastboot, "-s GONE getvar all", TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.True(result.TimedOut);
        Assert.False(result.Success);
        Assert.Equal("< waiting for GONE >", result.FirstLine);
        Assert.True(result.Duration < TimeSpan.FromSeconds(5), $"Took {result.Duration}.");

        // Cancellation takes a different path from the timeout: it throws rather than returning a
        // TimedOut result.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.RunAsync(AndroidTool.Fastboot, "-s GONE getvar all", TimeSpan.FromMinutes(1), cancellation.Token));
    }
}
