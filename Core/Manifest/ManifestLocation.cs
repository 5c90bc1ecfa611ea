/*
 * Maps a source/destination pair to a manifest file and a log folder under the app folder. Both
 * are named by a short hash of the pair, so the same pair always finds the same files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RoboCopyPlus.Core.Manifest;

/// <summary>Where the manifest and logs of one source/destination pair live.</summary>
public static class ManifestLocation
{
    public static string GetManifestDbPath(string sourceRoot, string destRoot) =>
        Path.Combine(AppStorage.Folder, "Manifests", PairKey(sourceRoot, destRoot) + ".rcpmanifest");

    public static string GetLogDirectory(string sourceRoot, string destRoot) =>
        Path.Combine(AppStorage.Folder, "Logs", PairKey(sourceRoot, destRoot));

    /// <summary>
    /// Normalizing makes "C:\Src\" and "C:\Src" the same key. The newline keeps ("a","bc") apart
    /// from ("ab","c"). The first 8 hash bytes give 16 lowercase hex characters.
    /// </summary>
    private static string PairKey(string sourceRoot, string destRoot)
    {
        string pair = Normalize(sourceRoot) + "\n" + Normalize(destRoot);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(pair));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
