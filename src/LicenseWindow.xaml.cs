/*
 * Lets the user enter or remove a license key through MainViewModel, which does the validation and
 * storage, and reports each outcome in a colored result line. The key box starts out showing the
 * currently activated key.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RoboCopyPlus.App.ViewModels;

namespace RoboCopyPlus.App;

public partial class LicenseWindow : Window
{
    private readonly MainViewModel _viewModel;

    public LicenseWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        KeyBox.Text = viewModel.ActivatedKey;
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is trimmed before the key reaches TryActivateLicense, so stray
        // spaces or a trailing newline from pasting are not part of it.
        string key = KeyBox.Text.Trim();
        if (_viewModel.TryActivateLicense(key))
        {
            ShowResult("License activated — thank you! The speed cap is removed.", ok: true);
        }
        else
        {
            ShowResult("That key isn't valid. Check it's exactly as sent in your purchase.", ok: false);
        }
    }

    private void OnDeactivate(object sender, RoutedEventArgs e)
    {
        _viewModel.DeactivateLicense();
        // The box is cleared after deactivation so it no longer shows the removed key, and the
        // message uses the failure styling.
        KeyBox.Clear();
        ShowResult("License removed — back to trial mode.", ok: false);
    }

    private void ShowResult(string message, bool ok)
    {
        ResultText.Text = message;
        ResultText.Foreground = new SolidColorBrush(ok
            ? Color.FromRgb(27, 94, 32)
            : Color.FromRgb(176, 0, 32));
        ResultText.Visibility = Visibility.Visible;
    }

    private void OnOpenPurchaseUrl(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marking the event handled stops the hyperlink's own navigation, and UseShellExecute lets
        // the shell open the URL in the default browser.
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo(AppInfo.HomeUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
