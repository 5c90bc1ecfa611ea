/*
 * Runs ChunkScheduler end to end with the real robocopy runner over a temporary folder holding
 * src, dst, logs and a manifest file. Manifests are built either by scanning src or by adding
 * subtree chunks directly. The tests check copied files, chunk statuses, exit codes and log names,
 * and what later runs over the same manifest do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Robocopy;
using RoboCopyPlus.Core.Scanning;
using RoboCopyPlus.Core.Scheduling;
using Xunit;

namespace RoboCopyPlus.Core.Tests;

public class ChunkSchedulerTests
{
    private static readonly RobocopyOptions Options = new() { ThreadCountSsd = 4, Retries = 0 };

    /// <summary>
    /// The decoration puts "pre-" and "-post" around file names, which the first test expects in
    /// every log path.
    /// </summary>
    private static Task<CopyRunSummary> RunAsync(
        ManifestRepository repository, TempFolder folder, long runId, RobocopyOptions options, CancellationToken token) =>
        new ChunkScheduler(repository, new RobocopyProcessRunner(), folder["src"], folder["dst"], folder["logs"],
                options, new FileNameDecoration("pre-", "-post"))
            .RunAsync(runId, new Progress<CopyProgress>(), new Progress<ActivitySnapshot>(), token);

    private static (ManifestRepository Repository, long RunId) ManifestWithChunks(TempFolder folder, params string[] subtrees)
    {
        var repository = new ManifestRepository(new ManifestDb(folder["m.rcpmanifest"]));
        long runId = repository.CreateRun(folder["src"], folder["dst"], RunMode.Copy, false, false);
        // Each named subtree becomes one Pending Subtree chunk of the new run.
        repository.AddChunks(subtrees.Select(s =>
            new ChunkRecord(0, runId, s, ChunkKind.Subtree, 1, 1, ChunkStatus.Pending, null, null, null)));
        return (repository, runId);
    }

    [Fact]
    public async Task CopiesEveryChunkThenASecondRunFindsItUpToDate()
    {
        using var folder = new TempFolder();
        // One file at the top and one two folders down, so the copy must recurse.
        folder.Write("src/a.txt", "alpha");
        folder.Write("src/sub/deep/b.txt", "beta!");
        var repository = new ManifestRepository(new ManifestDb(folder["m.rcpmanifest"]));
        long runId = new ManifestScanner(repository).ScanIntoManifest(
            folder["src"], folder["dst"], RunMode.Copy, false, false, null, CancellationToken.None);

        CopyRunSummary first = await RunAsync(repository, folder, runId, Options, CancellationToken.None);

        Assert.Equal("alpha", File.ReadAllText(folder["dst/a.txt"]));
        Assert.Equal("beta!", File.ReadAllText(folder["dst/sub/deep/b.txt"]));
        Assert.All(repository.GetAllChunks(runId), c =>
        {
            Assert.Equal(ChunkStatus.Done, c.Status);
            Assert.Matches(@"pre-.+-post\.log$", c.LogPath);
            Assert.True(File.Exists(c.LogPath));
        });
        // The files are "alpha" and "beta!", five bytes each, so 10 bytes in total.
        Assert.Equal((2L, 10L), (first.FilesCopied, first.BytesCopied));

        CopyRunSummary second = await RunAsync(repository, folder, runId, Options, CancellationToken.None);

        Assert.Equal((0L, 2L, 0L), (second.FilesCopied, second.FilesSeen, second.ChunksFailed));
    }

    [Fact]
    public async Task MissingSourceIsSkippedAndAFailedChunkWaitsForItsReset()
    {
        using var folder = new TempFolder();
        folder.Write("src/ok/a.txt", "a");
        folder.Write("src/blocked/b.txt", "b");
        // The destination folder's path is taken by a file, so robocopy cannot copy into it.
        folder.Write("dst/blocked", "in the way");
        (ManifestRepository repository, long runId) = ManifestWithChunks(folder, "ok", "blocked", "gone");

        CopyRunSummary first = await RunAsync(repository, folder, runId, Options, CancellationToken.None);

        Dictionary<string, ChunkRecord> chunks = repository.GetAllChunks(runId).ToDictionary(c => c.SubtreePath);
        Assert.Equal((1L, 1L, 1L), (first.FilesCopied, first.ChunksMissingSource, first.ChunksFailed));
        Assert.Equal(ChunkStatus.Done, chunks["ok"].Status);
        Assert.Equal((ChunkStatus.Failed, (int?)16), (chunks["blocked"].Status, chunks["blocked"].RobocopyExitCode));
        // A chunk whose source folder is missing is counted as such but left Pending, neither Done
        // nor Failed.
        Assert.Equal(ChunkStatus.Pending, chunks["gone"].Status);

        // Removing the obstacle is not enough on its own: the Failed chunk is skipped on the next
        // run.
        File.Delete(folder["dst/blocked"]);
        CopyRunSummary second = await RunAsync(repository, folder, runId, Options, CancellationToken.None);

        Assert.Equal(0L, second.FilesCopied);
        Assert.False(File.Exists(folder["dst/blocked/b.txt"]));

        // Setting the chunk back to Pending is the reset that lets the third run copy b.txt.
        repository.CompleteChunk(chunks["blocked"].ChunkId, ChunkStatus.Pending, 0, "", null);
        CopyRunSummary third = await RunAsync(repository, folder, runId, Options, CancellationToken.None);

        Assert.Equal((1L, 0L), (third.FilesCopied, third.ChunksFailed));
        Assert.Equal("b", File.ReadAllText(folder["dst/blocked/b.txt"]));
    }

    [Fact]
    public async Task CancellingPutsRunningChunksBackToPendingAndThrows()
    {
        using var folder = new TempFolder();
        // At this throttle the 256 KiB file cannot finish before the one-second cancellation
        // fires.
        folder.Write("src/slow/big.bin", new string('x', 256 * 1024));
        (ManifestRepository repository, long runId) = ManifestWithChunks(folder, "slow");
        // A throttle this low makes robocopy pause for seconds between packets.
        var slow = new RobocopyOptions { ThreadCountSsd = 1, ThrottleMegabytesPerSecond = 0.05 };
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RunAsync(repository, folder, runId, slow, cancel.Token));

        ChunkRecord chunk = Assert.Single(repository.GetAllChunks(runId));
        Assert.Equal((ChunkStatus.Pending, (int?)-1), (chunk.Status, chunk.RobocopyExitCode));
    }
}
