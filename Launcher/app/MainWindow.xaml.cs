/*
 * Builds the main window and binds it to a new main view model.
 */
using System.Windows;

namespace Launcher;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new Launcher.UI.ViewModels.MainViewModel();
    }
}
