/*
 * Creates one MainViewModel at startup and passes it to every secondary window it opens, so they
 * all bind to the same state. The license window is modal, a new modeless expert window opens on
 * each click, and the activity window is kept to one instance at a time.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RoboCopyPlus.App.ViewModels;

namespace RoboCopyPlus.App;

public partial class MainWindow : Window
{
    /// <summary>Non-null while the Activity window is open.</summary>
    private ActivityWindow? _activityWindow;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        Title = AppInfo.WindowTitle;
    }

    private void OnOpenHomeUrl(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo(AppInfo.HomeUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open {AppInfo.HomeUrl}\n\n{ex.Message}",
                AppInfo.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOpenExpertMode(object sender, RoutedEventArgs e)
    {
        var win = new ExpertModeWindow(DataContext) { Owner = this };
        win.Show();
    }

    private void OnOpenLicense(object sender, RoutedEventArgs e)
    {
        // LicenseWindow needs the concrete MainViewModel, not just an object.
        if (DataContext is MainViewModel main)
        {
            var win = new LicenseWindow(main) { Owner = this };
            win.ShowDialog();
        }
    }

    /// <summary>
    /// Open (or bring to front) the separate Activity window.
    /// </summary>
    private void OnShowActivity(object sender, RoutedEventArgs e)
    {
        if (_activityWindow is null)
        {
            _activityWindow = new ActivityWindow(DataContext) { Owner = this };
            // Clearing the field on close lets the next click build a fresh window; without it,
            // Activate would be called on a window that is already closed.
            _activityWindow.Closed += (_, _) => _activityWindow = null;
            _activityWindow.Show();
        }
        else
        {
            _activityWindow.Activate();
        }
    }
}
