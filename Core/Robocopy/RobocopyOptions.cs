using System.Collections.Generic;
using System.Text;
using RoboCopyPlus.Core.Manifest;

namespace RoboCopyPlus.Core.Robocopy;

/// <summary>The settings of a copy run, turned into robocopy's switches.</summary>
public sealed class RobocopyOptions
{
    public bool SpinningDisk { get; init; }
    public bool Restartable { get; init; }
    public int Retries { get; init; }
    public int RetryWaitSeconds { get; init; }
    public int ThreadCountSsd { get; init; }
    public int ThreadCountSpinningDisk { get; init; }
    public double ThrottleMegabytesPerSecond { get; init; }
    public bool Compress { get; init; }
    public bool CopySecurity { get; init; }
    public string? AdditionalSwitches { get; init; }

    private int ThreadCount => SpinningDisk ? ThreadCountSpinningDisk : ThreadCountSsd;

    /// <summary>
    /// robocopy's pause between 64 KiB packets (16 per MiB) that keeps all threads together at the
    /// throttle; 0 when there is no throttle, and also when the rate is too high to enforce.
    /// </summary>
    public int InterPacketGapMilliseconds =>
        ThrottleMegabytesPerSecond <= 0 ? 0 : (int)(1000.0 * ThreadCount / (16 * ThrottleMegabytesPerSecond));

    /// <summary>A Subtree chunk gets /E; without it robocopy copies the folder's own files only.</summary>
    public List<string> BuildSwitches(ChunkKind kind, string logPath, bool perFileDetail)
    {
        var switches = new List<string>();
        if (kind == ChunkKind.Subtree)
        {
            switches.Add("/E");
        }

        switches.AddRange([$"/MT:{ThreadCount}", $"/R:{Retries}", $"/W:{RetryWaitSeconds}"]);
        if (Restartable)
        {
            switches.Add("/Z");
        }

        if (Compress)
        {
            switches.Add("/COMPRESS");
        }

        switches.Add(CopySecurity ? "/SEC" : "/COPY:DAT");
        if (InterPacketGapMilliseconds > 0)
        {
            switches.Add($"/IPG:{InterPacketGapMilliseconds}");
        }

        switches.AddRange(["/NP", "/BYTES", "/FP", "/NDL"]);
        if (!perFileDetail)
        {
            switches.Add("/NFL");
        }

        switches.AddRange([$"/LOG:{logPath}", "/TEE"]);
        switches.AddRange(SplitSwitches(AdditionalSwitches ?? ""));
        return switches;
    }

    /// <summary>Splits on spaces outside quotes; the quotes go, since each switch is passed as one argument.</summary>
    private static IEnumerable<string> SplitSwitches(string text)
    {
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char c in text + " ")
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == ' ' && !quoted)
            {
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
            }
            else
            {
                current.Append(c);
            }
        }
    }
}
