using System.IO;
using Microsoft.Data.Sqlite;

namespace RoboCopyPlus.Core.Manifest;

/// <summary>The SQLite file behind one manifest; each operation opens its own (pooled) connection.</summary>
public sealed class ManifestDb
{
    /// <summary>
    /// Chunks and discrepancies each belong to a run through run_id, and both have an index on it
    /// for per-run queries. Enums are stored as their integers. The nullable chunk columns stay
    /// NULL until a chunk completes.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS runs (
            run_id INTEGER PRIMARY KEY AUTOINCREMENT,
            source_root TEXT NOT NULL,
            dest_root TEXT NOT NULL,
            mode INTEGER NOT NULL,
            spinning_disk INTEGER NOT NULL,
            deep_verify INTEGER NOT NULL,
            status INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS chunks (
            chunk_id INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id INTEGER NOT NULL REFERENCES runs (run_id),
            subtree_path TEXT NOT NULL,
            kind INTEGER NOT NULL,
            file_count INTEGER NOT NULL,
            total_bytes INTEGER NOT NULL,
            status INTEGER NOT NULL,
            robocopy_exit_code INTEGER,
            files_failed INTEGER,
            log_path TEXT);
        CREATE INDEX IF NOT EXISTS ix_chunks_run ON chunks (run_id);
        CREATE TABLE IF NOT EXISTS discrepancies (
            discrepancy_id INTEGER PRIMARY KEY AUTOINCREMENT,
            run_id INTEGER NOT NULL REFERENCES runs (run_id),
            relative_path TEXT NOT NULL,
            kind INTEGER NOT NULL,
            detail TEXT NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_discrepancies_run ON discrepancies (run_id);
        """;

    private readonly string _connectionString;

    public string DbPath { get; }

    public ManifestDb(string path)
    {
        // Resolving once against the current directory keeps DbPath stable if the working
        // directory changes later.
        DbPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        // Only DataSource is set, so the library's default open mode creates the file when it is
        // missing.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString();
        // A file that is not a SQLite database fails here.
        Execute(Schema);
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it.
    /// </summary>
    internal SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>Moves the WAL into the main file, so a copy of DbPath alone is complete.</summary>
    public void Checkpoint() => Execute("PRAGMA wal_checkpoint(TRUNCATE);");

    private void Execute(string sql)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // Microsoft.Data.Sqlite runs every statement in the text, so the whole multi-statement
        // Schema goes through one call.
        command.ExecuteNonQuery();
    }
}
