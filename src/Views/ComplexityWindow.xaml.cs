/*
 * Window whose constructor only loads its markup through InitializeComponent.
 */
using System.Windows;

namespace TorleVex.Views
{
    public partial class ComplexityWindow : Window
    {
        public ComplexityWindow()
        {
            InitializeComponent();
        }
    }
}
