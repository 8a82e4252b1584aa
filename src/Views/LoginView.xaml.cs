/*
 * User control whose constructor only loads its markup through InitializeComponent.
 */
using TorleVex.ViewModels;
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
