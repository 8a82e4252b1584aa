/*
 * Makes sure the local sync service is reachable. A health probe decides whether to launch its
 * executable from the app directory. Polling then waits until the probe succeeds, or throws once
 * ten seconds pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

public static class LocalServiceBootstrapper
{
    private const string ServiceExeName = "VELTAVEX.Sync.LocalService.exe";
    private const string HealthUrl = "https://localhost:18080/clients";

    public static async Task EnsureRunningAsync()
    {
        // An already healthy service is left alone, so no second process is started.
        if (await IsServiceHealthyAsync())
            return;

        StartServiceProcess();
        await WaitForServiceAsync();
    }

    private static void StartServiceProcess()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var exePath = Path.Combine(baseDir, ServiceExeName);

        // Throwing here lets the caller see a missing-file error rather than a later timeout.
        if (!File.Exists(exePath))
            throw new FileNotFoundException("Local service executable not found", exePath);

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        Process.Start(psi);
    }

    private static async Task<bool> IsServiceHealthyAsync()
    {
        try
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true
            };

            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(1)
            };

            // Any 2xx reply counts as healthy, while connection errors or the one-second timeout
            // fall to the catch and read as not healthy.
            var response = await client.PostAsync(HealthUrl, null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static async Task WaitForServiceAsync()
    {
        var timeout = TimeSpan.FromSeconds(10);
        var start = DateTime.UtcNow;

        while (DateTime.UtcNow - start < timeout)
        {
            if (await IsServiceHealthyAsync())
                return;

            // Each probe is followed by a half-second pause, so about twenty probes at most fit in
            // the ten-second window.
            await Task.Delay(500);
        }

        throw new TimeoutException("Local service failed to become ready");
    }
}
