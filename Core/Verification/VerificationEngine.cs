/*
 * Verifies a copy by walking the source and destination trees breadth first. The folders of one
 * level are checked in parallel, or one at a time on a spinning disk. Within each folder, files
 * are matched by name across both sides and compared by size, then by SHA-256 or last-write time.
 * Each result bumps shared counters, and discrepancies are written to the manifest under the run
 * id in batches of 500. Progress is reported after each folder, and verified-folder rows are
 * reported in batches of 500 plus a final remainder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Scheduling;

namespace RoboCopyPlus.Core.Verification;

public sealed class VerificationOptions
{
    public bool DeepHashVerify { get; init; }
    public bool SpinningDisk { get; init; }
    public int VerifyParallelism { get; init; } = 1;
}

public sealed record VerifyProgress(
    long FilesChecked, long Matched, long Mismatched, long MissingInDest, long MissingInSource, long Errors,
    long DirsDone, long DirsTotal);

public sealed record VerifiedDirectory(string RelativePath, long FilesChecked, long Issues);

/// <summary>
/// Compares source and destination folder by folder over the union of both trees, and records every
/// discrepancy in the manifest under the run.
/// </summary>
public sealed class VerificationEngine
{
    private const int BatchSize = 500;

    /// <summary>Without a deep hash, last-write times further apart than this count as a mismatch.</summary>
    private static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

    private readonly ManifestRepository _repository;
    private readonly string _sourceRoot;
    private readonly string _destRoot;
    private readonly VerificationOptions _options;

    public VerificationEngine(ManifestRepository repository, string sourceRoot, string destRoot, VerificationOptions options)
    {
        _repository = repository;
        _sourceRoot = sourceRoot;
        _destRoot = destRoot;
        _options = options;
    }

    public async Task RunAsync(
        long runId, IProgress<VerifyProgress> progress, IProgress<ActivitySnapshot> activity,
        IProgress<IReadOnlyList<VerifiedDirectory>> directories, CancellationToken token)
    {
        var tracker = new ActivityTracker(activity);
        var counts = new long[6];
        // dirsTotal starts at 1 for the root and grows as subfolders are found, so DirsTotal
        // counts only the folders discovered so far. nextId gives each folder a tracker id
        // starting at 1.
        long dirsDone = 0, dirsTotal = 1, nextId = 0;
        var discrepancies = new List<DiscrepancyRecord>();
        var verified = new List<VerifiedDirectory>();
        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = _options.SpinningDisk ? 1 : Math.Max(1, _options.VerifyParallelism),
            CancellationToken = token
        };

        // One level of the tree at a time; each folder adds its subfolders to the next level.
        List<string> level = [""];
        while (level.Count > 0)
        {
            var next = new List<string>();
            await Parallel.ForEachAsync(level, parallel, (relativePath, folderToken) =>
            {
                long id = Interlocked.Increment(ref nextId);
                tracker.Start(id, relativePath, perFileDetail: true);
                (List<DiscrepancyRecord> found, long filesChecked, List<string> subfolders) =
                    VerifyFolder(relativePath, id, tracker, counts, folderToken);
                tracker.Finish(id);

                VerifyProgress report;
                // counts doubles as the lock for next, the two lists and the folder totals. Its
                // slots are bumped with Interlocked by folders still running, so a snapshot can
                // include files from unfinished folders.
                lock (counts)
                {
                    next.AddRange(subfolders);
                    discrepancies.AddRange(found);
                    verified.Add(new VerifiedDirectory(relativePath, filesChecked, found.Count));
                    dirsTotal += subfolders.Count;
                    dirsDone++;
                    report = new VerifyProgress(counts[0], counts[1], counts[2], counts[3], counts[4], counts[5], dirsDone, dirsTotal);
                    // The flush runs inside the lock, so repository writes never overlap, and
                    // other folders wait while 500 or more records are written.
                    if (discrepancies.Count >= BatchSize)
                    {
                        _repository.AddDiscrepancies(runId, discrepancies);
                        discrepancies.Clear();
                    }

                    if (verified.Count >= BatchSize)
                    {
                        // A copy is reported because the list is cleared next, and Progress<T>
                        // hands values to its handler later.
                        directories.Report([.. verified]);
                        verified.Clear();
                    }
                }

                progress.Report(report);
                return ValueTask.CompletedTask;
            });
            // The next level starts only after every folder of this level is done, so parallel
            // work never spans two depths.
            level = next;
        }

        // These final flushes pass on whatever is left, even an empty list. They are not reached
        // on cancellation, because ForEachAsync throws.
        _repository.AddDiscrepancies(runId, discrepancies);
        directories.Report([.. verified]);
    }

    /// <summary>counts: FilesChecked, Matched, Mismatched, MissingInDest, MissingInSource, Errors.</summary>
    private (List<DiscrepancyRecord> Found, long FilesChecked, List<string> Subfolders) VerifyFolder(
        string relativePath, long id, ActivityTracker tracker, long[] counts, CancellationToken token)
    {
        var found = new List<DiscrepancyRecord>();
        Dictionary<string, FileInfo> sourceFiles, destFiles;
        HashSet<string> subfolders;
        try
        {
            var source = new DirectoryInfo(Path.Combine(_sourceRoot, relativePath));
            var dest = new DirectoryInfo(Path.Combine(_destRoot, relativePath));
            // A side that does not exist gives an empty map, so every file on the other side is
            // reported as missing there. Keys compare by exact name.
            sourceFiles = source.Exists ? source.EnumerateFiles().ToDictionary(f => f.Name) : [];
            destFiles = dest.Exists ? dest.EnumerateFiles().ToDictionary(f => f.Name) : [];
            // Subfolders come from both trees, so a folder that exists only in the destination is
            // still walked and its files are reported as missing in source.
            subfolders = (source.Exists ? source.EnumerateDirectories().Select(d => d.Name) : [])
                .Union(dest.Exists ? dest.EnumerateDirectories().Select(d => d.Name) : [])
                .ToHashSet();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be listed counts one error and ends its branch, because none of
            // its subfolders are queued.
            Interlocked.Increment(ref counts[5]);
            return ([new DiscrepancyRecord(relativePath, DiscrepancyKind.Error, ex.Message)], 0, []);
        }

        long filesChecked = 0;
        foreach (string name in sourceFiles.Keys.Union(destFiles.Keys).Order(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            sourceFiles.TryGetValue(name, out FileInfo? source);
            destFiles.TryGetValue(name, out FileInfo? dest);
            (DiscrepancyKind? kind, string detail, long bytesHashed) = Compare(source, dest);
            Interlocked.Increment(ref counts[0]);
            // Slots follow the order in the summary above, and Error or any other kind goes to
            // slot 5.
            Interlocked.Increment(ref counts[kind switch
            {
                null => 1,
                DiscrepancyKind.Mismatch => 2,
                DiscrepancyKind.MissingInDest => 3,
                DiscrepancyKind.MissingInSource => 4,
                _ => 5
            }]);
            if (kind is not null)
            {
                found.Add(new DiscrepancyRecord(Path.Combine(relativePath, name), kind.Value, detail));
            }

            filesChecked++;
            // bytesHashed is nonzero only after a deep hash, and then it is twice the file size,
            // since both copies are read.
            tracker.Add(id, 1, bytesHashed, name);
        }

        return (found, filesChecked, subfolders.Select(s => Path.Combine(relativePath, s)).ToList());
    }

    /// <summary>A null kind means the two match.</summary>
    private (DiscrepancyKind? Kind, string Detail, long BytesHashed) Compare(FileInfo? source, FileInfo? dest)
    {
        if (dest is null)
        {
            return (DiscrepancyKind.MissingInDest, "Not in destination", 0);
        }

        if (source is null)
        {
            return (DiscrepancyKind.MissingInSource, "Not in source", 0);
        }

        try
        {
            // Sizes that differ are a mismatch in both modes, without reading contents. Example:
            // 1,024 against 1,000 gives "Size 1,024 in source, 1,000 in destination", formatted
            // with the current culture.
            if (source.Length != dest.Length)
            {
                return (DiscrepancyKind.Mismatch, $"Size {source.Length:N0} in source, {dest.Length:N0} in destination", 0);
            }

            if (_options.DeepHashVerify)
            {
                bool same = Hash(source).AsSpan().SequenceEqual(Hash(dest));
                return (same ? null : DiscrepancyKind.Mismatch, same ? "" : "SHA-256 differs", 2 * source.Length);
            }

            // Example: times 1.5 s apart match and 3 s apart mismatch, in either order because of
            // Duration. Files of equal size with close times pass here even if their contents
            // differ.
            return (source.LastWriteTimeUtc - dest.LastWriteTimeUtc).Duration() > TimeTolerance
                ? (DiscrepancyKind.Mismatch, "Last-write times differ", 0)
                : (null, "", 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (DiscrepancyKind.Error, ex.Message, 0);
        }
    }

    private static byte[] Hash(FileInfo file)
    {
        using FileStream stream = file.OpenRead();
        return SHA256.HashData(stream);
    }
}
