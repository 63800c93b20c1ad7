/*
 * Runs real short shell commands through ToolRunner and checks the exit code, both captured
 * streams, that arguments arrive intact, that cancellation ends the process, and that failure
 * messages redact passwords.
 */
using System.Diagnostics;
using Office3Convert.Core;

namespace Office3Convert.Tests;

public class ToolRunnerTests
{
    // A real short-lived process: the platform's shell running one line.
    private static Task<ToolProcessResult> Shell(string unix, string windows, CancellationToken token = default,
        params string[] extra) => OperatingSystem.IsWindows()
        ? new ToolRunner().RunAsync("cmd.exe", ["/c", windows, .. extra], Path.GetTempPath(), token)
        : new ToolRunner().RunAsync("/bin/sh", ["-c", unix, "sh", .. extra], Path.GetTempPath(), token);

    [Fact]
    public async Task ReturnsTheExitCodeAndBothStreams()
    {
        var result = await Shell("echo out; echo err >&2; exit 3", "echo out& echo err 1>&2& exit /b 3");

        Assert.Equal(3, result.ExitCode);
        Assert.False(result.Succeeded);
        Assert.Equal("out", result.StandardOutput.Trim());
        Assert.Equal("err", result.StandardError.Trim());
    }

    [Fact]
    public async Task FailureMessageHidesEveryPasswordEvenOneInsideAnother()
    {
        // "s3cret" is a prefix of "s3cret-long", so redaction must replace the longer value whole
        // rather than leave "-long" visible.
        var result = await Shell("echo owner=s3cret-long user=s3cret >&2; exit 1", "echo owner=s3cret-long user=s3cret 1>&2& exit /b 1");

        var error = Assert.Throws<InvalidOperationException>(() => ExternalToolLogHelper.EnsureToolSucceeded(result, "tool", ["s3cret", "s3cret-long"]));
        Assert.Contains("owner=<redacted> user=<redacted>", error.Message);
    }

    [Fact]
    public async Task EachArgumentArrivesWhole()
    {
        // printf prints each argument followed by "|", so the embedded space and quote survive and
        // the empty last argument produces the final "||".
        var result = await Shell("printf '%s|' \"$@\"", "", default, "a b", "c\"d", "");

        Assert.True(result.Succeeded);
        Assert.Equal("a b|c\"d||", result.StandardOutput);
    }

    [Fact]
    public async Task CancellationEndsTheProcessAndSurfacesAsCanceled()
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var clock = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Shell("sleep 30", "ping -n 30 127.0.0.1 >nul", cancel.Token));
        // The 20-second bound is well under the 30-second sleep, so passing shows the process was
        // ended, not waited out.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }
}
