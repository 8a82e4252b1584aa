/*
 * On a button click, switches the control's Tabs to the second tab, then moves focus to that tab.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class MainUtilityView : UserControl
    {
        public MainUtilityView()
        {
            InitializeComponent();
        }

        private void OpenComplexityTab_Click(object sender, RoutedEventArgs e)
        {
            // Index 1 requires at least two tabs.
            if (this.Tabs != null && this.Tabs.Items.Count > 1)
            {
                this.Tabs.SelectedIndex = 1;
                // Focus is queued on the dispatcher so it runs after the selection change is
                // processed.
                this.Dispatcher.InvokeAsync(() =>
                {
                    var tab = this.Tabs.SelectedItem as TabItem;
                    tab?.Focus();
                });
            }
        }
    }
}
