/*
 * Writes discrepancy records to a CSV file, replacing any existing one, as a header row and one
 * row per record. Path and detail pass through Field for quoting, while Kind is written unquoted
 * as its ToString text.
 */
using System.Collections.Generic;
using System.IO;
using RoboCopyPlus.Core.Manifest;

namespace RoboCopyPlus.Core.Verification;

public static class DiscrepancyCsvExporter
{
    public static void Export(IEnumerable<DiscrepancyRecord> records, string path)
    {
        using var writer = new StreamWriter(path, append: false);
        writer.WriteLine("RelativePath,Kind,Detail");
        foreach (DiscrepancyRecord record in records)
        {
            writer.WriteLine($"{Field(record.RelativePath)},{record.Kind},{Field(record.Detail)}");
        }
    }

    /// <summary>A field with a comma, quote or line break is quoted, its quotes doubled.</summary>
    private static string Field(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
