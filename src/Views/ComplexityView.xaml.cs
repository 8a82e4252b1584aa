/*
 * Code-behind for a user control whose button handler writes a message to the console.
 */
using System;
using TorleVex.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class ComplexityView : UserControl
    {
        public ComplexityView()
        {
            InitializeComponent();
        }

        private void RunMicroVELTAVEXButton_Click(object sender, RoutedEventArgs e)
        {
            // The message is written only when the control's data context is a
            // ComplexityViewModel.
            if (DataContext is ComplexityViewModel vm)
            {
                Console.WriteLine("Running MicroVELTAVEX...");
            }
        }
    }
}
