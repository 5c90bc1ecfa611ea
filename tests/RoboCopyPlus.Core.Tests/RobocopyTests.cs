/*
 * Checks how RobocopyOptions turns settings into robocopy switches and an inter-packet gap, then
 * runs the real robocopy through RobocopyProcessRunner to see exit codes, file and byte counts,
 * and per-file callbacks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Robocopy;
using Xunit;

namespace RoboCopyPlus.Core.Tests;

public class RobocopyTests
{
    [Fact]
    public void SwitchesFollowTheOptions()
    {
        var plain = new RobocopyOptions { Retries = 2, RetryWaitSeconds = 3, ThreadCountSsd = 32, ThreadCountSpinningDisk = 4 };
        var expert = new RobocopyOptions
        {
            SpinningDisk = true, Restartable = true, Retries = 1, RetryWaitSeconds = 0, ThreadCountSsd = 32,
            ThreadCountSpinningDisk = 4, ThrottleMegabytesPerSecond = 10, Compress = true, CopySecurity = true,
            AdditionalSwitches = "/XF *.tmp  /XD \"/my dir/x\""
        };

        // A Subtree chunk adds /E, the SSD thread count applies, and perFileDetail true leaves out
        // /NFL.
        Assert.Equal(
            ["/E", "/MT:32", "/R:2", "/W:3", "/COPY:DAT", "/NP", "/BYTES", "/FP", "/NDL", "/LOG:/l/a.log", "/TEE"],
            plain.BuildSwitches(ChunkKind.Subtree, "/l/a.log", perFileDetail: true));
        // FilesOnly drops /E, SpinningDisk picks 4 threads, /SEC takes the place of /COPY:DAT, and
        // 10 MB/s over 4 threads gives /IPG:25. The extra switches split on unquoted whitespace
        // with the quotes dropped, and the double space adds no empty item.
        Assert.Equal(
            ["/MT:4", "/R:1", "/W:0", "/Z", "/COMPRESS", "/SEC", "/IPG:25", "/NP", "/BYTES", "/FP", "/NDL", "/NFL",
                "/LOG:/l/b.log", "/TEE", "/XF", "*.tmp", "/XD", "/my dir/x"],
            expert.BuildSwitches(ChunkKind.FilesOnly, "/l/b.log", perFileDetail: false));
    }

    /// <summary>
    /// The expected gaps fit 62.5 ms × threads ÷ MB/s: 62.5 × 32 ÷ 50 = 40, and 62.5 × 32 ÷ 5000 =
    /// 0.4, which comes out as 0; a throttle of 0 means no gap.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(50, 40)]
    [InlineData(5000, 0)]
    public void InterPacketGapSpreadsTheThrottleOverAllThreads(double megabytesPerSecond, int expectedGap)
    {
        var options = new RobocopyOptions { ThreadCountSsd = 32, ThrottleMegabytesPerSecond = megabytesPerSecond };

        Assert.Equal(expectedGap, options.InterPacketGapMilliseconds);
    }

    [Fact]
    public async Task RunnerReportsFilesAndTotalsThroughRobocopy()
    {
        using var folder = new TempFolder();
        folder.Write("src/a.txt", "hello");
        folder.Write("src/sub/b.txt", "robocopy");
        List<string> switches = new RobocopyOptions { ThreadCountSsd = 2 }.BuildSwitches(ChunkKind.Subtree, folder["a.log"], true);
        var runner = new RobocopyProcessRunner();
        var reported = new List<(long, string)>();

        // The callback may be called from several copy threads, so additions are locked and the
        // list is sorted before comparison.
        RobocopyResult first = await runner.RunAsync(folder["src"], folder["dst"], [], switches,
            (size, path) => { lock (reported) { reported.Add((size, path)); } }, CancellationToken.None);
        RobocopyResult second = await runner.RunAsync(folder["src"], folder["dst"], [], switches, null, CancellationToken.None);
        RobocopyResult missing = await runner.RunAsync(folder["nope"], folder["dst"], [], switches, null, CancellationToken.None);

        // Robocopy exit code 1 means files were copied; the second run skips both unchanged files
        // and returns 0, and a missing source gives 16, a fatal error.
        Assert.Equal(1, first.ExitCode);
        Assert.Equal(new RobocopyCounts(2, 2, 0, 0, 0, 0), first.Files);
        Assert.Equal(new RobocopyCounts(13, 13, 0, 0, 0, 0), first.Bytes);
        Assert.Equal([(5L, folder["src/a.txt"]), (8L, folder["src/sub/b.txt"])], reported.Order());
        Assert.Equal("robocopy", File.ReadAllText(folder["dst/sub/b.txt"]));
        Assert.Equal((0, new RobocopyCounts(2, 0, 2, 0, 0, 0)), (second.ExitCode, second.Files));
        Assert.Equal(16, missing.ExitCode);
    }
}
