/*
 * Exercises the manifest layer, where ManifestScanner walks a source tree and stores a run plus
 * its chunks through ManifestRepository into a ManifestDb file. The tests check how files are
 * grouped into chunks, that a scan stops on cancellation, and where a source and destination pair
 * keeps its database. They also check that a checkpointed file can be copied and reopened, that a
 * chunk reset to Pending reads back Pending, and how non-database and absent files behave.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using RoboCopyPlus.Core.Manifest;
using RoboCopyPlus.Core.Scanning;
using Xunit;

namespace RoboCopyPlus.Core.Tests;

public class ManifestTests
{
    /// <summary>
    /// Each repository gets its own database file inside the test's temporary folder, so runs never
    /// leak between tests.
    /// </summary>
    private static ManifestRepository NewRepository(TempFolder folder) =>
        new(new ManifestDb(folder["manifest.rcpmanifest"]));

    [Fact]
    public void SmallTreeIsOneRootSubtreeChunk()
    {
        using var folder = new TempFolder();
        folder.Write("src/a.txt", "aa");
        folder.Write("src/sub/b.txt", "bbb");
        ManifestRepository repository = NewRepository(folder);

        long runId = new ManifestScanner(repository).ScanIntoManifest(
            folder["src"], folder["dst"], RunMode.Copy, false, false, null, CancellationToken.None);

        ChunkRecord chunk = Assert.Single(repository.GetAllChunks(runId));
        // Both files fit in one chunk rooted at the empty path, counting 2 files and 2 + 3 = 5
        // bytes, and the scan leaves the run marked Running.
        Assert.Equal(("", ChunkKind.Subtree, 2L, 5L, ChunkStatus.Pending),
            (chunk.SubtreePath, chunk.Kind, chunk.FileCount, chunk.TotalBytes, chunk.Status));
        Assert.Equal(RunStatus.Running, repository.GetLatestRun()!.Status);
    }

    [Fact]
    public void LargeTreeIsSplitIntoChunksThatCoverEveryFileOnce()
    {
        using var folder = new TempFolder();
        folder.Write("src/root1.txt", "1");
        folder.Write("src/root2.txt", "22");
        Directory.CreateDirectory(folder["src/big"]);
        // Exactly MaxFilesPerChunk files in big, plus three files elsewhere, push the whole tree
        // over the limit, so the root must be split.
        for (int i = 0; i < ManifestScanner.MaxFilesPerChunk; i++)
        {
            File.WriteAllText(Path.Combine(folder["src/big"], $"f{i}.txt"), "x");
        }
        folder.Write("src/small/deep/c.txt", "ccc");
        ManifestRepository repository = NewRepository(folder);

        long runId = new ManifestScanner(repository).ScanIntoManifest(
            folder["src"], folder["dst"], RunMode.Copy, false, false, null, CancellationToken.None);

        // Sorting by path keeps the check independent of the order in which the repository returns
        // chunks; the root's empty path sorts first.
        var chunks = repository.GetAllChunks(runId)
            .Select(c => (c.SubtreePath, c.Kind, c.FileCount))
            .OrderBy(c => c.SubtreePath)
            .ToList();
        // The split gives the root's own two files a FilesOnly chunk, while big and small each
        // become a Subtree chunk holding everything below them.
        Assert.Equal(
            [("", ChunkKind.FilesOnly, 2L), ("big", ChunkKind.Subtree, ManifestScanner.MaxFilesPerChunk), ("small", ChunkKind.Subtree, 1L)],
            chunks);
        // The bytes add up to 1 + 2 from the root, one per file in big and 3 in small, so no file
        // is counted twice or dropped.
        Assert.Equal(3L + ManifestScanner.MaxFilesPerChunk + 3, repository.GetAllChunks(runId).Sum(c => c.TotalBytes));
    }

    [Fact]
    public void CancelledScanThrows()
    {
        using var folder = new TempFolder();
        folder.Write("src/a.txt", "a");

        Assert.ThrowsAny<System.OperationCanceledException>(() => new ManifestScanner(NewRepository(folder)).ScanIntoManifest(
            folder["src"], folder["dst"], RunMode.Copy, false, false, null, new CancellationToken(true)));
    }

    [Fact]
    public void ManifestPathBelongsToThePair()
    {
        string path = ManifestLocation.GetManifestDbPath("/data/src", "/backup/dst");

        // Trailing separators must not change the path, but a different destination must, and the
        // file sits under AppStorage.Folder.
        Assert.Equal(path, ManifestLocation.GetManifestDbPath("/data/src/", "/backup/dst/"));
        Assert.NotEqual(path, ManifestLocation.GetManifestDbPath("/data/src", "/backup/other"));
        Assert.StartsWith(AppStorage.Folder, path);
    }

    [Fact]
    public void CheckpointedCopyOpensWithTheSameRunAndChunks()
    {
        using var folder = new TempFolder();
        folder.Write("src/a.txt", "a");
        var db = new ManifestDb(folder["manifest.rcpmanifest"]);
        var repository = new ManifestRepository(db);
        long runId = new ManifestScanner(repository).ScanIntoManifest(
            folder["src"], folder["dst"], RunMode.Copy, true, true, null, CancellationToken.None);

        // Only DbPath is copied, so the test depends on Checkpoint leaving all committed data in
        // that one file.
        db.Checkpoint();
        File.Copy(db.DbPath, folder["saved.rcpmanifest"]);
        var copy = new ManifestRepository(new ManifestDb(folder["saved.rcpmanifest"]));

        Assert.Equal(repository.GetLatestRun(), copy.GetLatestRun());
        Assert.Equal(repository.GetAllChunks(runId), copy.GetAllChunks(runId));
    }

    [Fact]
    public void ChunkResetToPendingReadsBackPending()
    {
        using var folder = new TempFolder();
        ManifestRepository repository = NewRepository(folder);
        long runId = repository.CreateRun("/s", "/d", RunMode.Copy, false, false);
        // The ChunkId passed here is not relied on; the stored id is read back on the next line.
        repository.AddChunks([new ChunkRecord(0, runId, "a", ChunkKind.Subtree, 1, 1, ChunkStatus.Pending, null, null, null)]);
        long chunkId = repository.GetAllChunks(runId)[0].ChunkId;
        repository.CompleteChunk(chunkId, ChunkStatus.Failed, 8, "/logs/a.log", 1);

        // Resetting to Pending passes a null failure count; the readback shows the count cleared,
        // the exit code 0 and the log path kept.
        repository.CompleteChunk(chunkId, ChunkStatus.Pending, 0, "/logs/a.log", null);

        ChunkRecord chunk = Assert.Single(repository.GetAllChunks(runId));
        Assert.Equal((ChunkStatus.Pending, (int?)0, (long?)null, "/logs/a.log"),
            (chunk.Status, chunk.RobocopyExitCode, chunk.FilesFailed, chunk.LogPath));
    }

    [Fact]
    public void FileThatIsNotADatabaseThrowsAndAnEmptyOneHasNoRun()
    {
        using var folder = new TempFolder();
        // 4096 bytes of text lack the SQLite file header, so opening the file must fail with
        // SqliteException, while a path with no file yields a database without any run.
        string notDb = folder.Write("notes.rcpmanifest", new string('x', 4096));

        Assert.Throws<SqliteException>(() => new ManifestDb(notDb));
        Assert.Null(NewRepository(folder).GetLatestRun());
    }
}
