/*
 * Builds two trees that differ in known ways, runs VerificationEngine in metadata and deep-hash
 * modes into a Verify run, and checks the discrepancies stored in the manifest. RepairEngine then
 * copies what verify found through robocopy, and a further verify shows only the destination-only
 * file left. Also covers CSV quoting of discrepancies and cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Robocopy;
using RoboCopyPlus.Core.Scheduling;
using RoboCopyPlus.Core.Verification;
using Xunit;

namespace RoboCopyPlus.Core.Tests;

public class VerificationTests
{
    /// <summary>Keeps every report as it comes, on the reporting thread.</summary>
    private sealed class Reports<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];

        public void Report(T value)
        {
            // Unlike Progress<T>, which posts to a synchronization context or the thread pool,
            // this adds each report at once, so every report is in the list when RunAsync
            // completes; the lock covers verifying on two threads.
            lock (Items)
            {
                Items.Add(value);
            }
        }
    }

    private static ManifestRepository TwoTrees(TempFolder folder)
    {
        // Each file covers one case: only in source, only in destination, different size, same
        // size but different bytes, identical, and a source-only folder with a comma in a file
        // name.
        folder.Write("src/missing.txt", "m");
        folder.Write("dst/extra.txt", "e");
        folder.Write("src/size.txt", "abc");
        folder.Write("dst/size.txt", "abcd");
        folder.Write("src/same.txt", "AAAA");
        folder.Write("dst/same.txt", "BBBB");
        folder.Write("src/match.txt", "ok");
        folder.Write("dst/match.txt", "ok");
        folder.Write("src/only/x.txt", "x");
        folder.Write("src/only/a,b.txt", "ab");
        // Copying the source times makes the metadata check pass same.txt, so only the deep hash
        // can catch its content.
        foreach (string name in new[] { "size.txt", "same.txt", "match.txt" })
        {
            File.SetLastWriteTimeUtc(folder["dst/" + name], File.GetLastWriteTimeUtc(folder["src/" + name]));
        }

        return new ManifestRepository(new ManifestDb(folder["m.rcpmanifest"]));
    }

    private static async Task<(long RunId, VerifyProgress Last, List<string> Folders)> VerifyAsync(
        ManifestRepository repository, TempFolder folder, bool deep, CancellationToken token = default)
    {
        long runId = repository.CreateRun(folder["src"], folder["dst"], RunMode.Verify, false, deep);
        var progress = new Reports<VerifyProgress>();
        var folders = new Reports<IReadOnlyList<VerifiedDirectory>>();
        await new VerificationEngine(repository, folder["src"], folder["dst"],
                new VerificationOptions { DeepHashVerify = deep, VerifyParallelism = 2 })
            .RunAsync(runId, progress, new Progress<ActivitySnapshot>(), folders, token);
        // Reports may arrive out of order, so the one with the most folders done stands for the
        // final state.
        return (runId, progress.Items.MaxBy(p => p.DirsDone)!, folders.Items.SelectMany(b => b).Select(d => d.RelativePath).ToList());
    }

    private static List<string> Found(ManifestRepository repository, long runId) =>
        repository.GetDiscrepancies(runId).Select(d => $"{d.RelativePath}:{d.Kind}").ToList();

    [Fact]
    public async Task VerifyRecordsEachDifferenceAndDeepVerifyAlsoTheContent()
    {
        using var folder = new TempFolder();
        ManifestRepository repository = TwoTrees(folder);
        string[] metadataFinds =
        [
            "extra.txt:MissingInSource", "missing.txt:MissingInDest", "only/a,b.txt:MissingInDest",
            "only/x.txt:MissingInDest", "size.txt:Mismatch"
        ];

        (long metadataRun, VerifyProgress last, List<string> folders) = await VerifyAsync(repository, folder, deep: false);
        (long deepRun, _, _) = await VerifyAsync(repository, folder, deep: true);

        // Metadata mode finds the missing, extra and resized files; deep mode adds same.txt, whose
        // size and time match.
        Assert.Equal(metadataFinds, Found(repository, metadataRun));
        Assert.Equal([.. metadataFinds[..4], "same.txt:Mismatch", "size.txt:Mismatch"], Found(repository, deepRun));
        Assert.Equal(new VerifyProgress(7, 2, 1, 3, 1, 0, 2, 2), last);
        // The verified folders are the root, as an empty path, and only.
        Assert.Equal(["", "only"], folders.Order());
    }

    [Fact]
    public async Task RepairCopiesWhatVerifyFoundAndLeavesExtrasAlone()
    {
        using var folder = new TempFolder();
        ManifestRepository repository = TwoTrees(folder);
        (long runId, _, _) = await VerifyAsync(repository, folder, deep: true);
        // Five are repairable, every discrepancy except extra.txt, which exists only in the
        // destination.
        Assert.Equal(5, repository.CountRepairable(runId));

        RepairSummary summary = await new RepairEngine(repository, new RobocopyProcessRunner(), folder["src"], folder["dst"],
                folder["logs"], new RobocopyOptions { ThreadCountSsd = 2 })
            .RunAsync(runId, new Progress<RepairProgress>(), new Progress<ActivitySnapshot>(), CancellationToken.None);

        Assert.Equal(new RepairSummary(5, 5, 0), summary);
        (long after, _, _) = await VerifyAsync(repository, folder, deep: true);
        // After repair only the extra file is left, so repair copied from the source but did not
        // delete.
        Assert.Equal(["extra.txt:MissingInSource"], Found(repository, after));
    }

    [Fact]
    public void CsvHasARowPerDiscrepancyWithQuotedFields()
    {
        using var folder = new TempFolder();

        DiscrepancyCsvExporter.Export(
            [new("only/a,b.txt", DiscrepancyKind.MissingInDest, "Not in destination"), new("c.txt", DiscrepancyKind.Error, "say \"no\"")],
            folder["d.csv"]);

        // The header comes first, a field with a comma is quoted, and quotes inside a field are
        // doubled within a quoted field.
        Assert.Equal(
            ["RelativePath,Kind,Detail", "\"only/a,b.txt\",MissingInDest,Not in destination", "c.txt,Error,\"say \"\"no\"\"\""],
            File.ReadAllLines(folder["d.csv"]));
    }

    [Fact]
    public async Task CancelledVerifyThrows()
    {
        using var folder = new TempFolder();
        ManifestRepository repository = TwoTrees(folder);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => VerifyAsync(repository, folder, deep: false, new CancellationToken(true)));
    }
}
