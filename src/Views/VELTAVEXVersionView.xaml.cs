/*
 * User control whose constructor only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class VELTAVEXVersionView : UserControl
    {
        public VELTAVEXVersionView()
        {
            InitializeComponent();
        }
    }
}
