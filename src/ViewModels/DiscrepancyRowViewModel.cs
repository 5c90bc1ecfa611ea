/*
 * Copies a discrepancy record's path, kind and detail into a read-only row for display.
 */
using RoboCopyPlus.Core.Manifest;

namespace RoboCopyPlus.App.ViewModels;

public sealed class DiscrepancyRowViewModel
{
    public string RelativePath { get; }
    public DiscrepancyKind Kind { get; }
    public string Detail { get; }

    public DiscrepancyRowViewModel(DiscrepancyRecord record)
    {
        RelativePath = record.RelativePath;
        Kind = record.Kind;
        Detail = record.Detail;
    }
}
