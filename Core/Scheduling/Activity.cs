/*
 * Tracks jobs in flight for display. A dictionary keyed by id holds a ChunkActivity per job,
 * alongside running totals of files and bytes. Each Start, Add or Finish changes it under a lock
 * and reports an ActivitySnapshot. Records are replaced with new ones, never mutated, so a
 * snapshot already reported does not change.
 */
using System;
using System.Collections.Generic;

namespace RoboCopyPlus.Core.Scheduling;

/// <summary>One job in flight: a chunk being copied, or a folder being verified or repaired.</summary>
public sealed record ChunkActivity(
    long ChunkId, string SubtreePath, long FilesDone, long BytesDone, DateTime StartedUtc, bool PerFileDetail,
    string? CurrentFile);

public sealed record ActivitySnapshot(IReadOnlyList<ChunkActivity> Running, long LiveFilesCopied, long LiveBytesCopied);

/// <summary>Keeps the jobs in flight and reports a snapshot on every change; safe across threads.</summary>
internal sealed class ActivityTracker
{
    private readonly IProgress<ActivitySnapshot> _progress;
    private readonly Dictionary<long, ChunkActivity> _running = [];
    private long _files;
    private long _bytes;

    public ActivityTracker(IProgress<ActivitySnapshot> progress)
    {
        _progress = progress;
    }

    public void Start(long id, string path, bool perFileDetail) =>
        Update(() => _running[id] = new ChunkActivity(id, path, 0, 0, DateTime.UtcNow, perFileDetail, null));

    public void Add(long id, long files, long bytes, string? currentFile) =>
        Update(() =>
        {
            // Start must come first for this id, or the indexer throws. Negative counts are
            // accepted and subtract, which the scheduler uses for end-of-chunk corrections.
            ChunkActivity activity = _running[id];
            _running[id] = activity with
            {
                FilesDone = activity.FilesDone + files,
                BytesDone = activity.BytesDone + bytes,
                CurrentFile = currentFile ?? activity.CurrentFile
            };
            _files += files;
            _bytes += bytes;
        });

    public void Finish(long id) => Update(() => _running.Remove(id));

    private void Update(Action change)
    {
        ActivitySnapshot snapshot;
        lock (_running)
        {
            change();
            // The list is copied so the snapshot does not share the live dictionary.
            snapshot = new ActivitySnapshot([.. _running.Values], _files, _bytes);
        }

        // Reported outside the lock so a slow handler cannot hold up other threads. Snapshots from
        // different threads may therefore arrive out of order.
        _progress.Report(snapshot);
    }
}
