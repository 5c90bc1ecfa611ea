/*
 * Turns scheduler and manifest records into display rows. ActivityRowViewModel is a one-time
 * snapshot of a running chunk, formatted when it is constructed. ChunkRowViewModel keeps a chunk's
 * fixed identity and refreshes its mutable fields through UpdateFrom, raising change notifications
 * so the derived ErrorDisplay text stays current.
 */
using System;
using System.IO;
using RoboCopyPlus.Core.Manifest;

namespace RoboCopyPlus.App.ViewModels;

public sealed class ActivityRowViewModel
{
    public string  SubtreePath { get; }
    public long    FilesDone   { get; }
    public string  MbDone      { get; }
    public string  Elapsed     { get; }
    public string? CurrentFile { get; }

    public ActivityRowViewModel(RoboCopyPlus.Core.Scheduling.ChunkActivity activity)
    {
        SubtreePath = string.IsNullOrEmpty(activity.SubtreePath) ? "(root)" : activity.SubtreePath;
        FilesDone   = activity.FilesDone;
        // Bytes become mebibytes with one decimal, so 1,572,864 bytes gives "1.5".
        MbDone      = (activity.BytesDone / (1024.0 * 1024.0)).ToString("N1");
        var elapsed = DateTime.UtcNow - activity.StartedUtc;
        // Under an hour, 90 seconds shows as "1:30"; from one hour up, 75 minutes shows as
        // "1:15:00".
        Elapsed     = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"m\:ss");
        // With per-file detail off, a fixed note replaces the file name; otherwise only the
        // file-name part is shown, or an empty string when no file is set.
        CurrentFile = activity.PerFileDetail
            ? (activity.CurrentFile is null ? "" : Path.GetFileName(activity.CurrentFile))
            : "(fast mode — small files, per-file detail off)";
    }
}

public sealed class ChunkRowViewModel : ObservableObject
{
    public long ChunkId { get; }
    public string SubtreePath { get; }
    public ChunkKind Kind { get; }
    public long FileCount { get; }

    private ChunkStatus _status;
    public ChunkStatus Status
    {
        get => _status;
        // ErrorDisplay depends on this value, so it is re-announced whenever SetField reports a
        // change.
        set { if (SetField(ref _status, value)) { RaisePropertyChanged(nameof(ErrorDisplay)); } }
    }

    private int? _exitCode;
    public int? ExitCode
    {
        get => _exitCode;
        set { if (SetField(ref _exitCode, value)) { RaisePropertyChanged(nameof(ErrorDisplay)); } }
    }

    private long? _filesFailed;
    public long? FilesFailed
    {
        get => _filesFailed;
        set { if (SetField(ref _filesFailed, value)) { RaisePropertyChanged(nameof(ErrorDisplay)); } }
    }

    public string ErrorDisplay
    {
        get
        {
            // Checks run in order. No exit code shows "…" while running; -2 or a code of 16 and up
            // shows JOB ERROR, and -1 shows CANCELLED. Otherwise a positive failure count is
            // shown, so exit code 1 with 3 failures gives "3".
            if (ExitCode is null) return Status == ChunkStatus.Running ? "…" : "—";
            if (ExitCode == -2) return "JOB ERROR";
            if (ExitCode == -1) return "CANCELLED";
            if (ExitCode >= 16) return "JOB ERROR";
            if (FilesFailed is > 0) return $"{FilesFailed:N0}";
            if (FilesFailed is 0) return "—";
            if (Status == ChunkStatus.Failed) return "JOB ERROR";
            return "—";
        }
    }

    private string? _logPath;
    public string? LogPath
    {
        get => _logPath;
        set => SetField(ref _logPath, value);
    }

    public ChunkRowViewModel(ChunkRecord record)
    {
        ChunkId = record.ChunkId;
        SubtreePath = string.IsNullOrEmpty(record.SubtreePath) ? "(root)" : record.SubtreePath;
        Kind = record.Kind;
        FileCount = record.FileCount;
        _status = record.Status;
        _exitCode = record.RobocopyExitCode;
        _filesFailed = record.FilesFailed;
        _logPath = record.LogPath;
    }

    public void UpdateFrom(ChunkRecord record)
    {
        // Only the mutable fields are refreshed; ChunkId, SubtreePath, Kind and FileCount keep
        // their constructor values.
        Status = record.Status;
        ExitCode = record.RobocopyExitCode;
        FilesFailed = record.FilesFailed;
        LogPath = record.LogPath;
    }
}
