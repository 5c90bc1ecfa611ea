/*
 * Checks AppStorage.MigrateLegacyFolder against the real app folder. Because of that, tests that
 * touch the folder share one collection that runs without parallelism.
 */
using System.IO;
using Xunit;

namespace RoboCopyPlus.Core.Tests;

/// <summary>Tests that change AppStorage's folder run one at a time.</summary>
[CollectionDefinition("AppStorage", DisableParallelization = true)]
public class AppStorageCollection;

[Collection("AppStorage")]
public class AppStorageTests
{
    [Fact]
    public void MigrateMovesTheLegacyFolderOnlyWhenTheNewOneIsMissing()
    {
        // The legacy folder is a sibling named RoboCopyPlus beside AppStorage.Folder.
        string legacy = Path.Combine(Path.GetDirectoryName(AppStorage.Folder)!, "RoboCopyPlus");
        if (Directory.Exists(AppStorage.Folder))
        {
            Directory.Delete(AppStorage.Folder, recursive: true);
        }
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "old.txt"), "old");

        AppStorage.MigrateLegacyFolder();

        Assert.False(Directory.Exists(legacy));
        Assert.True(File.Exists(Path.Combine(AppStorage.Folder, "old.txt")));

        // In the second pass the new folder exists, so migration must leave the legacy folder and
        // its file in place, and the test then deletes them itself.
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "older.txt"), "older");

        AppStorage.MigrateLegacyFolder();

        Assert.True(File.Exists(Path.Combine(legacy, "older.txt")));
        Assert.False(File.Exists(Path.Combine(AppStorage.Folder, "older.txt")));
        Directory.Delete(legacy, recursive: true);
    }
}
