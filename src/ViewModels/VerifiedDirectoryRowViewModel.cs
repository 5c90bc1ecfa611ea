/*
 * Read-only display row copied from a VerifiedDirectory, showing the empty root path as "(root)"
 * and passing the counts through unchanged.
 */
using RoboCopyPlus.Core.Verification;

namespace RoboCopyPlus.App.ViewModels;

public sealed class VerifiedDirectoryRowViewModel
{
    public string RelativePath { get; }
    public long FilesChecked { get; }
    public long Issues { get; }

    public VerifiedDirectoryRowViewModel(VerifiedDirectory directory)
    {
        // An empty path is the verify root.
        RelativePath = string.IsNullOrEmpty(directory.RelativePath) ? "(root)" : directory.RelativePath;
        FilesChecked = directory.FilesChecked;
        Issues = directory.Issues;
    }
}
