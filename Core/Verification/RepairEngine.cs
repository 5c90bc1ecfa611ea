/*
 * Re-copies the files behind a run's discrepancies. It reads the discrepancies from the manifest
 * and drops those missing in source. The rest are grouped by folder into batches of at most 50
 * names, and robocopy runs once per batch, four batches at a time or one on a spinning disk.
 * Per-file callbacks feed the ActivityTracker and a set of names robocopy reported copying. After
 * each batch, the shared counters are updated under a lock and a RepairProgress is reported. The
 * summary gives the targeted, copied and failed file counts.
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

namespace RoboCopyPlus.Core.Verification;

public sealed record RepairProgress(long FilesAttempted, long FilesTotal, long FilesCopied, long FilesFailed, string CurrentDirectory);

public sealed record RepairSummary(long FilesTargeted, long FilesCopied, long FilesFailed);

/// <summary>
/// Re-copies every discrepancy of a run that has a source file, one robocopy per folder with the file
/// names; extras in the destination are left alone.
/// </summary>
public sealed class RepairEngine
{
    private const int ParallelFolders = 4;

    /// <summary>Keeps each command line well under Windows' limit.</summary>
    private const int MaxNamesPerRun = 50;

    private readonly ManifestRepository _repository;
    private readonly IRobocopyProcessRunner _runner;
    private readonly string _sourceRoot;
    private readonly string _destRoot;
    private readonly string _logDirectory;
    private readonly RobocopyOptions _options;

    public RepairEngine(
        ManifestRepository repository, IRobocopyProcessRunner runner, string sourceRoot, string destRoot,
        string logDirectory, RobocopyOptions options)
    {
        _repository = repository;
        _runner = runner;
        _sourceRoot = sourceRoot;
        _destRoot = destRoot;
        _logDirectory = logDirectory;
        _options = options;
    }

    public async Task<RepairSummary> RunAsync(
        long runId, IProgress<RepairProgress> progress, IProgress<ActivitySnapshot> activity, CancellationToken token)
    {
        Directory.CreateDirectory(_logDirectory);
        // Example: discrepancies a/x, a/y and b/z give ("a", [x, y]) with Id 1 and ("b", [z]) with
        // Id 2, while a folder of 120 names splits into batches of 50, 50 and 20. Root-level files
        // fall under "". Ids number batches from 1 in list order and make each log name unique.
        var batches = _repository.GetDiscrepancies(runId)
            .Where(d => d.Kind != DiscrepancyKind.MissingInSource)
            .GroupBy(d => Path.GetDirectoryName(d.RelativePath) ?? "")
            .SelectMany(folder => folder.Select(d => Path.GetFileName(d.RelativePath)).Chunk(MaxNamesPerRun)
                .Select(names => (Folder: folder.Key, Names: names)))
            .Select((batch, index) => (batch.Folder, batch.Names, Id: (long)index + 1))
            .ToList();
        long total = batches.Sum(b => b.Names.Length);
        long attempted = 0, copied = 0, failed = 0;
        var tracker = new ActivityTracker(activity);
        var counterLock = new object();
        // Batches are the unit of parallelism, and each batch's batchToken is derived from token,
        // so cancelling stops new batches and reaches the running robocopy call.
        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = _options.SpinningDisk ? 1 : ParallelFolders,
            CancellationToken = token
        };

        await Parallel.ForEachAsync(batches, parallel, async (batch, batchToken) =>
        {
            tracker.Start(batch.Id, batch.Folder, perFileDetail: true);
            var copiedNames = new HashSet<string>();
            string logPath = Path.Combine(_logDirectory, $"repair-{runId}-{batch.Id}.log");
            // /IS /IT copy even when size and time match: a deep-hash mismatch has both equal.
            RobocopyResult result = await _runner.RunAsync(
                Path.Combine(_sourceRoot, batch.Folder), Path.Combine(_destRoot, batch.Folder), batch.Names,
                [.. _options.BuildSwitches(ChunkKind.FilesOnly, logPath, perFileDetail: true), "/IS", "/IT"],
                (size, path) =>
                {
                    // Only the bare name is kept, because batch.Names holds names without their
                    // folder.
                    copiedNames.Add(Path.GetFileName(path));
                    tracker.Add(batch.Id, 1, size, path);
                },
                batchToken);
            tracker.Finish(batch.Id);

            // A name robocopy did not report copying counts as failed.
            long batchCopied = result.ExitCode is >= 0 and < 8 ? batch.Names.Count(copiedNames.Contains) : 0;
            RepairProgress report;
            // The parallel batches share these counters, so the counters are updated and the
            // snapshot is taken under one lock, and the report is sent outside it.
            lock (counterLock)
            {
                // Every name counts as attempted, and the names not counted as copied go to
                // failed, which is all of them when the exit code is negative or 8 and up.
                // Example: 3 names, exit 1 and two copy callbacks give copied 2 and failed 1.
                attempted += batch.Names.Length;
                copied += batchCopied;
                failed += batch.Names.Length - batchCopied;
                report = new RepairProgress(attempted, total, copied, failed, batch.Folder);
            }

            progress.Report(report);
        });

        return new RepairSummary(total, copied, failed);
    }
}
