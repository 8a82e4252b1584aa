/*
 * Application startup that asks the bootstrapper to get the local service running and shows an
 * error dialog if that fails.
 */
using TorleVex.Services;
using System;
using System.Windows;

namespace TorleVex
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                await LocalServiceBootstrapper.EnsureRunningAsync();
            }
            catch (Exception ex)
            {
                // The failure is only reported, and startup goes on without the service.
                MessageBox.Show(
                    "Failed to start local service.\n\n" + ex.Message,
                    "VELTAVEX Sync",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }
}
