/*
 * Runs a legacy storage-folder migration before normal application startup proceeds, and AppInfo
 * builds the version and title strings used by the UI.
 */
using System.Reflection;
using System.Windows;

namespace RoboCopyPlus.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Core.AppStorage.MigrateLegacyFolder();
        base.OnStartup(e);
    }
}

/// <summary>Build metadata for UI labels (version + homepage).</summary>
public static class AppInfo
{
    public const string ProductName = "Many Copy";
    public const string HomeUrl = "https://product-home.example";

    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "" : $"{v.Major}.{v.Minor}";
        }
    }

    public static string VersionLabel => "v" + Version;

    public static string WindowTitle => $"{ProductName} {VersionLabel}";
}
