/*
 * Runs the copy stage. RunAsync loads the run's chunks, seeds its counters from those already Done
 * or Failed, and copies the rest in parallel, one robocopy per chunk into the matching folder
 * under the destination. Each chunk is marked Running, then completed with its exit code, failed
 * count and log path, so an interrupted run can resume from the manifest. ActivityTracker carries
 * live per-file progress, and a CopyProgress report goes out after each chunk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Robocopy;

namespace RoboCopyPlus.Core.Scheduling;

/// <summary>Names each chunk's log file: prefix + chunk name + suffix + ".log".</summary>
public sealed record FileNameDecoration(string Prefix, string Suffix)
{
    public string LogFileName(string chunkName) => Prefix + chunkName + Suffix + ".log";
}

public sealed record CopyProgress(
    long ChunksTotal, long ChunksDone, long ChunksFailed, long FilesPlanned, long FilesProcessed, long BytesPlanned,
    long BytesProcessed, string CurrentChunkPath, long? CompletedChunkId);

/// <summary>FilesSeen adds robocopy's file totals of the chunks run now to the planned files of chunks already done.</summary>
public sealed record CopyRunSummary(
    long FilesCopied, long BytesCopied, long FilesSkipped, long FilesSeen, long ChunksFailed, long ChunksMissingSource);

/// <summary>Runs a run's chunks that are neither Done nor Failed, one robocopy each, a few at once.</summary>
public sealed class ChunkScheduler
{
    private const int ParallelChunks = 4;

    /// <summary>Below this average file size a chunk runs without per-file output (fast mode).</summary>
    private const long SmallAverageFileBytes = 64 * 1024;

    private readonly ManifestRepository _repository;
    private readonly IRobocopyProcessRunner _runner;
    private readonly string _sourceRoot;
    private readonly string _destRoot;
    private readonly string _logDirectory;
    private readonly RobocopyOptions _options;
    private readonly FileNameDecoration _decoration;

    public ChunkScheduler(
        ManifestRepository repository, IRobocopyProcessRunner runner, string sourceRoot, string destRoot,
        string logDirectory, RobocopyOptions options, FileNameDecoration decoration)
    {
        _repository = repository;
        _runner = runner;
        _sourceRoot = sourceRoot;
        _destRoot = destRoot;
        _logDirectory = logDirectory;
        _options = options;
        _decoration = decoration;
    }

    public async Task<CopyRunSummary> RunAsync(
        long runId, IProgress<CopyProgress> progress, IProgress<ActivitySnapshot> activity, CancellationToken token)
    {
        Directory.CreateDirectory(_logDirectory);
        var chunks = _repository.GetAllChunks(runId);
        // Chunks left Pending or Running by an interrupted run are not in this list, so they run
        // again.
        var finished = chunks.Where(c => c.Status is ChunkStatus.Done or ChunkStatus.Failed).ToList();
        long chunksDone = finished.Count(c => c.Status == ChunkStatus.Done);
        long chunksFailed = finished.Count - chunksDone;
        long filesPlanned = chunks.Sum(c => c.FileCount);
        long bytesPlanned = chunks.Sum(c => c.TotalBytes);
        long filesProcessed = finished.Sum(c => c.FileCount);
        long bytesProcessed = finished.Sum(c => c.TotalBytes);
        long filesCopied = 0, bytesCopied = 0, filesSkipped = 0, missingSource = 0;
        // Earlier chunks have no robocopy totals here, so their planned file counts stand in.
        long filesSeen = finished.Where(c => c.Status == ChunkStatus.Done).Sum(c => c.FileCount);
        var tracker = new ActivityTracker(activity);
        var counterLock = new object();

        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = _options.SpinningDisk ? 1 : ParallelChunks,
            CancellationToken = token
        };
        // On cancellation ForEachAsync stops starting chunks and throws
        // OperationCanceledException, so no summary is returned.
        await Parallel.ForEachAsync(chunks.Except(finished), parallel, async (chunk, chunkToken) =>
        {
            string source = Path.Combine(_sourceRoot, chunk.SubtreePath);
            if (!Directory.Exists(source))
            {
                // The chunk stays Pending in the manifest and counts neither as done nor as
                // failed.
                Interlocked.Increment(ref missingSource);
                return;
            }

            _repository.MarkChunkRunning(chunk.ChunkId);
            string logPath = Path.Combine(_logDirectory, _decoration.LogFileName($"chunk-{chunk.ChunkId}"));
            // Example: 100 files of 3 MiB in all average 31,457 bytes, below 65,536, so robocopy
            // runs without file lines. Checking FileCount 0 first avoids dividing by zero.
            bool perFileDetail = chunk.FileCount == 0 || chunk.TotalBytes / chunk.FileCount >= SmallAverageFileBytes;
            tracker.Start(chunk.ChunkId, chunk.SubtreePath, perFileDetail);
            long linesFiles = 0, linesBytes = 0;
            RobocopyResult result = await _runner.RunAsync(
                source, Path.Combine(_destRoot, chunk.SubtreePath), [],
                _options.BuildSwitches(chunk.Kind, logPath, perFileDetail),
                (size, path) =>
                {
                    // The runner invokes this callback sequentially for one chunk, so these locals
                    // need no lock.
                    linesFiles++;
                    linesBytes += size;
                    tracker.Add(chunk.ChunkId, 1, size, path);
                },
                chunkToken);

            if (result.ExitCode == RobocopyProcessRunner.CancelledExitCode)
            {
                // A cancelled chunk goes back to Pending with no failed count and sends no
                // progress report.
                _repository.CompleteChunk(chunk.ChunkId, ChunkStatus.Pending, result.ExitCode, logPath, null);
                tracker.Finish(chunk.ChunkId);
                return;
            }

            // robocopy codes 0 to 7 report no failed copies. 8 and above, and -2 when robocopy
            // could not start, mark the chunk Failed.
            bool done = result.ExitCode is >= 0 and < 8;
            _repository.CompleteChunk(
                chunk.ChunkId, done ? ChunkStatus.Done : ChunkStatus.Failed, result.ExitCode, logPath, result.Files?.Failed);
            // Fast-mode chunks print no file lines, so their copies count here, at the end.
            tracker.Add(chunk.ChunkId, (result.Files?.Copied ?? 0) - linesFiles, (result.Bytes?.Copied ?? 0) - linesBytes, null);
            // Example: a fast-mode chunk with no lines and 120 copied adds 120 above. A detailed
            // chunk with 40 lines and 40 copied adds 0.
            tracker.Finish(chunk.ChunkId);

            CopyProgress report;
            // Shared counters are updated under one lock so each report is consistent.
            lock (counterLock)
            {
                chunksDone += done ? 1 : 0;
                chunksFailed += done ? 0 : 1;
                filesProcessed += chunk.FileCount;
                bytesProcessed += chunk.TotalBytes;
                filesCopied += result.Files?.Copied ?? 0;
                bytesCopied += result.Bytes?.Copied ?? 0;
                filesSkipped += result.Files?.Skipped ?? 0;
                filesSeen += result.Files?.Total ?? 0;
                report = new CopyProgress(chunks.Count, chunksDone, chunksFailed, filesPlanned, filesProcessed,
                    bytesPlanned, bytesProcessed, chunk.SubtreePath, chunk.ChunkId);
            }

            progress.Report(report);
        });

        // ChunksFailed includes failures from earlier runs. FilesCopied, BytesCopied and
        // FilesSkipped cover this call only.
        return new CopyRunSummary(filesCopied, bytesCopied, filesSkipped, filesSeen, chunksFailed, missingSource);
    }
}
