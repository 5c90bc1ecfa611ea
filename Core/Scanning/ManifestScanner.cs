/*
 * Fills a new run with chunks by walking the source tree depth-first. ScanIntoManifest resets the
 * counters and creates the run. Walk recurses and decides chunks bottom-up from each subtree's
 * totals. AddChunk buffers the records, and Flush writes them in batches. The walk state lives in
 * fields, so one instance should run one scan at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RoboCopyPlus.Core.Manifest;

namespace RoboCopyPlus.Core.Scanning;

public sealed record ScanProgress(long FilesScanned, long ChunksCreated, string CurrentPath);

/// <summary>
/// Walks the source and splits it into chunks: a folder whose whole subtree holds at most
/// MaxFilesPerChunk files is one Subtree chunk; a larger one gets a FilesOnly chunk for its own files
/// and its subfolders are split by the same rule.
/// </summary>
public sealed class ManifestScanner
{
    public const int MaxFilesPerChunk = 5000;

    /// <summary>
    /// Chunks are written every 1000, so memory stays bounded on large trees.
    /// </summary>
    private const int BatchSize = 1000;

    private readonly ManifestRepository _repository;
    private readonly List<ChunkRecord> _batch = [];
    private IProgress<ScanProgress>? _progress;
    private CancellationToken _token;
    private long _runId;
    private long _filesScanned;
    private long _chunksCreated;

    public ManifestScanner(ManifestRepository repository)
    {
        _repository = repository;
    }

    public long ScanIntoManifest(
        string sourceRoot, string destRoot, RunMode mode, bool spinningDisk, bool deepVerify,
        IProgress<ScanProgress>? progress, CancellationToken token)
    {
        // Checked before the run row is created, so an early cancel leaves no empty run.
        token.ThrowIfCancellationRequested();
        _progress = progress;
        _token = token;
        _filesScanned = 0;
        _chunksCreated = 0;
        _runId = _repository.CreateRun(sourceRoot, destRoot, mode, spinningDisk, deepVerify);

        (long files, long bytes) = Walk(sourceRoot, "");
        // Walk only chunks the children of a large folder, so the root is decided here. Example: a
        // source of 3,000 files becomes one Subtree chunk "". A larger root has already added its
        // own chunks.
        if (files <= MaxFilesPerChunk)
        {
            AddChunk("", ChunkKind.Subtree, files, bytes);
        }

        // Writes the remainder below BatchSize. A cancellation thrown inside Walk skips it, and
        // only the batches already flushed stay in the run.
        Flush();
        _progress?.Report(new ScanProgress(_filesScanned, _chunksCreated, ""));
        return _runId;
    }

    /// <summary>Returns the subtree's file count and bytes; a subtree over the limit has added its own chunks.</summary>
    private (long Files, long Bytes) Walk(string directory, string relativePath)
    {
        _token.ThrowIfCancellationRequested();
        long ownFiles = 0;
        long ownBytes = 0;
        var children = new List<(string RelativePath, long Files, long Bytes)>();
        try
        {
            var info = new DirectoryInfo(directory);
            foreach (FileInfo file in info.EnumerateFiles())
            {
                ownFiles++;
                ownBytes += file.Length;
            }

            // Counted before recursing, so progress shows this folder's files at once.
            _filesScanned += ownFiles;
            _progress?.Report(new ScanProgress(_filesScanned, _chunksCreated, relativePath));
            foreach (DirectoryInfo sub in info.EnumerateDirectories())
            {
                string childPath = Path.Combine(relativePath, sub.Name);
                (long files, long bytes) = Walk(sub.FullName, childPath);
                children.Add((childPath, files, bytes));
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // An inaccessible folder is skipped.
            return (0, 0);
        }

        // The totals include children that already split themselves, so every ancestor also goes
        // over the limit and keeps splitting.
        long totalFiles = ownFiles;
        long totalBytes = ownBytes;
        foreach ((_, long files, long bytes) in children)
        {
            totalFiles += files;
            totalBytes += bytes;
        }

        // Example: 200 own files and children of 3,000 and 4,000 files total 7,200. That gives a
        // FilesOnly chunk of 200 plus two Subtree chunks. At a total of 4,900 nothing is added
        // here and the parent decides.
        if (totalFiles > MaxFilesPerChunk)
        {
            if (ownFiles > 0)
            {
                AddChunk(relativePath, ChunkKind.FilesOnly, ownFiles, ownBytes);
            }

            // Children over the limit have already split themselves.
            foreach ((string childPath, long files, long bytes) in children)
            {
                if (files <= MaxFilesPerChunk)
                {
                    AddChunk(childPath, ChunkKind.Subtree, files, bytes);
                }
            }
        }

        return (totalFiles, totalBytes);
    }

    private void AddChunk(string relativePath, ChunkKind kind, long files, long bytes)
    {
        // The 0 id is ignored by AddChunks, and the database assigns the real one.
        _batch.Add(new ChunkRecord(0, _runId, relativePath, kind, files, bytes, ChunkStatus.Pending, null, null, null));
        _chunksCreated++;
        if (_batch.Count >= BatchSize)
        {
            Flush();
        }
    }

    /// <summary>
    /// Called with an empty batch, it commits an empty transaction.
    /// </summary>
    private void Flush()
    {
        _repository.AddChunks(_batch);
        _batch.Clear();
    }
}
