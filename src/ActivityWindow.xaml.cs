/*
 * Hosts the activity view, bound to whichever view model it receives.
 */
using System.Windows;

namespace RoboCopyPlus.App;

public partial class ActivityWindow : Window
{
    public ActivityWindow(object viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
