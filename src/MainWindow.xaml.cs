/*
 * Loads the main window's markup, then binds it to a new shell view model.
 */
using System.Windows;
using TorleVex.ViewModels;

namespace TorleVex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new ShellViewModel();
        }
    }
}
