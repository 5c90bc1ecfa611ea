using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCopyPlus.Core.Robocopy;

/// <summary>One row of robocopy's closing table: Total, Copied, Skipped, Mismatch, FAILED, Extras.</summary>
public sealed record RobocopyCounts(long Total, long Copied, long Skipped, long Mismatch, long Failed, long Extras);

/// <summary>ExitCode is robocopy's, or -2 when it could not be started and -1 when cancelled.</summary>
public sealed record RobocopyResult(int ExitCode, RobocopyCounts? Files, RobocopyCounts? Bytes);

public interface IRobocopyProcessRunner
{
    /// <summary>Runs one robocopy; onFile gets the size and path of each file line as it is printed.</summary>
    Task<RobocopyResult> RunAsync(
        string sourceDirectory, string destDirectory, IReadOnlyList<string> fileNames, IReadOnlyList<string> switches,
        Action<long, string>? onFile, CancellationToken token);
}

/// <summary>Starts robocopy by name from PATH and reads its output line by line.</summary>
public sealed class RobocopyProcessRunner : IRobocopyProcessRunner
{
    private const int NotStartedExitCode = -2;
    public const int CancelledExitCode = -1;

    public async Task<RobocopyResult> RunAsync(
        string sourceDirectory, string destDirectory, IReadOnlyList<string> fileNames, IReadOnlyList<string> switches,
        Action<long, string>? onFile, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo("robocopy")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(sourceDirectory);
        startInfo.ArgumentList.Add(destDirectory);
        foreach (string argument in fileNames.Concat(switches))
        {
            startInfo.ArgumentList.Add(argument);
        }

        if (token.IsCancellationRequested)
        {
            return new RobocopyResult(CancelledExitCode, null, null);
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new RobocopyResult(NotStartedExitCode, null, null);
        }

        RobocopyCounts? files = null;
        RobocopyCounts? bytes = null;
        // Killing the tree closes its output, which ends the read loop below.
        using (token.Register(() => Kill(process)))
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync()) != null)
            {
                if (TryParseFileLine(line, out long size, out string path))
                {
                    onFile?.Invoke(size, path);
                }

                files = TryParseTableRow(line, "Files :") ?? files;
                bytes = TryParseTableRow(line, "Bytes :") ?? bytes;
            }

            await process.WaitForExitAsync();
        }

        return new RobocopyResult(token.IsCancellationRequested ? CancelledExitCode : process.ExitCode, files, bytes);
    }

    /// <summary>A file line is "\t  New File  \t\t  size\tpath"; dir lines and *EXTRA lines are not files copied.</summary>
    private static bool TryParseFileLine(string line, out long size, out string path)
    {
        string[] parts = line.Split('\t');
        path = parts[^1];
        size = 0;
        return parts.Length >= 4
            && parts[1].Trim() is { Length: > 0 } label
            && !label.Contains("EXTRA") && !label.Contains("Dir")
            && long.TryParse(parts[^2].Trim(), out size);
    }

    /// <summary>Reads e.g. "   Files :   10   8   2   0   0   0"; the header's "Files : *.*" does not parse.</summary>
    private static RobocopyCounts? TryParseTableRow(string line, string label)
    {
        string trimmed = line.TrimStart();
        if (!trimmed.StartsWith(label, StringComparison.Ordinal))
        {
            return null;
        }

        string[] fields = trimmed[label.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var values = new long[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            if (!long.TryParse(fields[i], out values[i]))
            {
                return null;
            }
        }

        if (values.Length != 6)
        {
            return null;
        }

        return new RobocopyCounts(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    private static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It has already exited.
        }
    }
}
