/*
 * Maps manifest records to SQL on a ManifestDb. Each public method opens its own connection, runs
 * parameterized commands and disposes everything before returning, so no state is kept between
 * calls. Each batch insert uses one transaction per call. Reads map columns by position, so every
 * SELECT column list must follow the record constructor's order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace RoboCopyPlus.Core.Manifest;

/// <summary>Reads and writes runs, chunks and discrepancies; every value goes in as a parameter.</summary>
public sealed class ManifestRepository
{
    /// <summary>
    /// The order matches the ordinals ReadChunks reads, 0 to 9.
    /// </summary>
    private const string ChunkColumns =
        "chunk_id, run_id, subtree_path, kind, file_count, total_bytes, status, robocopy_exit_code, files_failed, log_path";

    private readonly ManifestDb _db;

    public ManifestRepository(ManifestDb db)
    {
        _db = db;
    }

    public long CreateRun(string sourceRoot, string destRoot, RunMode mode, bool spinningDisk, bool deepVerify)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = Command(connection,
            "INSERT INTO runs (source_root, dest_root, mode, spinning_disk, deep_verify, status) " +
            "VALUES ($source, $dest, $mode, $spinning, $deep, $status); SELECT last_insert_rowid();",
            ("$source", sourceRoot), ("$dest", destRoot), ("$mode", (int)mode), ("$spinning", spinningDisk),
            ("$deep", deepVerify), ("$status", (int)RunStatus.Running));
        // The INSERT and last_insert_rowid() run on one connection, so the scalar is the new run's
        // id. SQLite returns it as Int64.
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// An unknown runId updates no row and raises nothing.
    /// </summary>
    public void FinishRun(long runId, RunStatus status) =>
        Execute("UPDATE runs SET status = $status WHERE run_id = $run", ("$status", (int)status), ("$run", runId));

    public RunRecord? GetLatestRun()
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = Command(connection,
            "SELECT run_id, source_root, dest_root, mode, spinning_disk, deep_verify, status FROM runs " +
            "ORDER BY run_id DESC LIMIT 1");
        using SqliteDataReader reader = command.ExecuteReader();
        // Ids only grow, so the highest run_id is the newest run. Returns null when the manifest
        // holds no run.
        return reader.Read()
            ? new RunRecord(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), (RunMode)reader.GetInt32(3),
                reader.GetBoolean(4), reader.GetBoolean(5), (RunStatus)reader.GetInt32(6))
            : null;
    }

    /// <summary>Adds the chunks (their ChunkId is ignored) in one transaction.</summary>
    public void AddChunks(IEnumerable<ChunkRecord> chunks) =>
        InsertBatch(
            "INSERT INTO chunks (run_id, subtree_path, kind, file_count, total_bytes, status, robocopy_exit_code, " +
            "files_failed, log_path) VALUES ($run, $path, $kind, $files, $bytes, $status, $exit, $failed, $log)",
            chunks,
            chunk => [("$run", chunk.RunId), ("$path", chunk.SubtreePath), ("$kind", (int)chunk.Kind),
                ("$files", chunk.FileCount), ("$bytes", chunk.TotalBytes), ("$status", (int)chunk.Status),
                ("$exit", chunk.RobocopyExitCode), ("$failed", chunk.FilesFailed), ("$log", chunk.LogPath)]);

    /// <summary>
    /// Ordering by chunk_id gives insertion order, which is the order in which the scanner added
    /// the chunks.
    /// </summary>
    public List<ChunkRecord> GetAllChunks(long runId) =>
        ReadChunks($"SELECT {ChunkColumns} FROM chunks WHERE run_id = $id ORDER BY chunk_id", runId);

    public ChunkRecord? GetChunk(long chunkId)
    {
        List<ChunkRecord> chunks = ReadChunks($"SELECT {ChunkColumns} FROM chunks WHERE chunk_id = $id", chunkId);
        // chunk_id is the primary key, so the list holds at most one row.
        return chunks.Count > 0 ? chunks[0] : null;
    }

    public void MarkChunkRunning(long chunkId) =>
        Execute("UPDATE chunks SET status = $status WHERE chunk_id = $chunk",
            ("$status", (int)ChunkStatus.Running), ("$chunk", chunkId));

    /// <summary>
    /// Also used to put a chunk back to Pending. A null filesFailed is stored as NULL.
    /// </summary>
    public void CompleteChunk(long chunkId, ChunkStatus status, int exitCode, string logPath, long? filesFailed) =>
        Execute("UPDATE chunks SET status = $status, robocopy_exit_code = $exit, files_failed = $failed, " +
                "log_path = $log WHERE chunk_id = $chunk",
            ("$status", (int)status), ("$exit", exitCode), ("$failed", filesFailed), ("$log", logPath),
            ("$chunk", chunkId));

    /// <summary>Adds the discrepancies in one transaction.</summary>
    public void AddDiscrepancies(long runId, IEnumerable<DiscrepancyRecord> discrepancies) =>
        InsertBatch(
            "INSERT INTO discrepancies (run_id, relative_path, kind, detail) VALUES ($run, $path, $kind, $detail)",
            discrepancies,
            discrepancy => [("$run", runId), ("$path", discrepancy.RelativePath), ("$kind", (int)discrepancy.Kind),
                ("$detail", discrepancy.Detail)]);

    /// <summary>Ordered by path; a null limit returns them all.</summary>
    public List<DiscrepancyRecord> GetDiscrepancies(long runId, int? limit = null)
    {
        using SqliteConnection connection = _db.Open();
        // SQLite reads a negative LIMIT as no limit.
        using SqliteCommand command = Command(connection,
            "SELECT relative_path, kind, detail FROM discrepancies WHERE run_id = $run " +
            "ORDER BY relative_path, discrepancy_id LIMIT $limit",
            ("$run", runId), ("$limit", limit ?? -1));
        using SqliteDataReader reader = command.ExecuteReader();
        var records = new List<DiscrepancyRecord>();
        while (reader.Read())
        {
            records.Add(new DiscrepancyRecord(reader.GetString(0), (DiscrepancyKind)reader.GetInt32(1), reader.GetString(2)));
        }

        // Empty when the run has no discrepancies or runId matches no run.
        return records;
    }

    /// <summary>Discrepancies that have a source file to copy: all but MissingInSource.</summary>
    public long CountRepairable(long runId)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = Command(connection,
            "SELECT COUNT(*) FROM discrepancies WHERE run_id = $run AND kind <> $extra",
            ("$run", runId), ("$extra", (int)DiscrepancyKind.MissingInSource));
        // COUNT(*) comes back as Int64, hence the cast.
        return (long)command.ExecuteScalar()!;
    }

    private List<ChunkRecord> ReadChunks(string sql, long id)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = Command(connection, sql, ("$id", id));
        using SqliteDataReader reader = command.ExecuteReader();
        var chunks = new List<ChunkRecord>();
        while (reader.Read())
        {
            // The three nullable columns are checked with IsDBNull, so NULL becomes null rather
            // than a number.
            chunks.Add(new ChunkRecord(
                reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), (ChunkKind)reader.GetInt32(3),
                reader.GetInt64(4), reader.GetInt64(5), (ChunkStatus)reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetInt32(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.IsDBNull(9) ? null : reader.GetString(9)));
        }

        return chunks;
    }

    /// <summary>
    /// Uses one connection and one transaction for the whole sequence, with a new command for each
    /// item. If an insert throws, disposing the uncommitted transaction rolls it back, so none of
    /// the batch is kept. An empty sequence commits an empty transaction. The items are enumerated
    /// once, inside the transaction.
    /// </summary>
    private void InsertBatch<T>(string sql, IEnumerable<T> items, Func<T, (string Name, object? Value)[]> parameters)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        foreach (T item in items)
        {
            using SqliteCommand command = Command(connection, sql, parameters(item));
            // Microsoft.Data.Sqlite refuses to run a command without its Transaction set while the
            // connection has a transaction open.
            command.Transaction = transaction;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Shared by the single-statement updates. The changed-row count is ignored.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using SqliteConnection connection = _db.Open();
        using SqliteCommand command = Command(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller disposes the returned command. Parameter names must match the $ names in the SQL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
        {
            // Null maps to DBNull so optional values are stored as SQL NULL. Booleans are stored
            // as integers 0 and 1.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }
}
