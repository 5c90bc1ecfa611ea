/*
 * Shows the expert-mode view over the main window's view model and closes on request.
 */
using System.Windows;

namespace RoboCopyPlus.App;

public partial class ExpertModeWindow : Window
{
    public ExpertModeWindow(object mainViewModel)
    {
        InitializeComponent();
        DataContext = mainViewModel;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
