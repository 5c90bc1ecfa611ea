/*
 * Records and enums for manifest rows. Each enum is stored as its number, so reordering or
 * inserting members changes what rows already stored mean.
 */
namespace RoboCopyPlus.Core.Manifest;

public enum RunMode
{
    Copy,
    Verify
}

public enum RunStatus
{
    Running,
    Completed
}

public enum ChunkStatus
{
    /// <summary>
    /// A cancelled chunk also returns to Pending, so a later run picks it up.
    /// </summary>
    Pending,
    Running,
    Done,
    Failed
}

public enum ChunkKind
{
    Subtree,
    FilesOnly
}

public enum DiscrepancyKind
{
    Mismatch,
    MissingInDest,
    MissingInSource,
    Error
}

public sealed record RunRecord(
    long RunId, string SourceRoot, string DestRoot, RunMode Mode, bool SpinningDisk, bool DeepVerify, RunStatus Status);

/// <summary>SubtreePath is relative to the source root; "" is the root itself.</summary>
public sealed record ChunkRecord(
    long ChunkId, long RunId, string SubtreePath, ChunkKind Kind, long FileCount, long TotalBytes,
    ChunkStatus Status, int? RobocopyExitCode, long? FilesFailed, string? LogPath);

public sealed record DiscrepancyRecord(string RelativePath, DiscrepancyKind Kind, string Detail);
