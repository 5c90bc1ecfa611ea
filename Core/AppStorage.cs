using System;
using System.IO;

namespace RoboCopyPlus.Core;

/// <summary>The per-user data folder that holds settings, licence, manifests and logs.</summary>
public static class AppStorage
{
    public static string Folder => Path.Combine(LocalApplicationData, "Many Copy");

    private static string LegacyFolder => Path.Combine(LocalApplicationData, "RoboCopyPlus");

    // Create: on Linux the folder may not exist yet, and without it the path comes back empty.
    private static string LocalApplicationData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>Moves the folder of the program's earlier name, unless the new one already exists.</summary>
    public static void MigrateLegacyFolder()
    {
        if (Directory.Exists(LegacyFolder) && !Directory.Exists(Folder))
        {
            Directory.Move(LegacyFolder, Folder);
        }
    }
}
