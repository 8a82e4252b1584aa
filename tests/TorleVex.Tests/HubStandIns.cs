/*
 * Starts moto's S3 server and the companion service once for the HUB test collection, and points
 * the AWS variables at them. It waits until both answer and kills both on Dispose. The variables
 * are set first because HubStorageOptions reads them when an instance is built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using TorleVex.Services;
using Xunit;

namespace TorleVex.Tests
{
    /// <summary>
    /// Starts the stand-ins the HUB tests run against: moto's S3 server on a free loopback port,
    /// with the bucket made, and the companion service stand-in on a fresh seeded database.
    /// </summary>
    public sealed class HubStandIns : IDisposable
    {
        private readonly Process _storage;
        private readonly Process _service;

        public HubStandIns()
        {
            // The OS picks an unused loopback port for the S3 server.
            int port = FreePort();
            // Points S3 clients that honour AWS_ENDPOINT_URL_S3 at the local server.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", $"http://127.0.0.1:{port}");
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
            Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");

            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TorleVex.slnx"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // The test assembly's build configuration picks the matching service output folder, so
            // the service has to be built in that configuration for net10.0.
            string configuration = typeof(HubStandIns).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            string serviceDll = Path.Combine(root, "stubs", "LocalService", "bin", configuration, "net10.0", "VELTAVEX.Sync.LocalService.dll");
            // A new database file for each run makes the service seed it afresh from seed.sql.
            string database = Path.Combine(Path.GetTempPath(), $"torlevex-hub-{Guid.NewGuid():N}.db");

            _storage = Start("moto_server", $"-p {port}");
            // The service reads --HubDatabase as its HubDatabase setting.
            _service = Start("dotnet", $"\"{serviceDll}\" --HubDatabase=\"{database}\"");

            using HttpClient http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            // A PUT on the bucket path creates the bucket and also shows that moto is up. It is
            // retried until it succeeds.
            WaitFor(() => http.PutAsync($"http://127.0.0.1:{port}/{new HubStorageOptions().BucketName}", null).Result);
            // Posting to /clients succeeds only once the service listens on HTTPS and its database
            // is ready.
            WaitFor(() => http.PostAsync(new HubApiOptions().BaseUrl + "/clients", null).Result);
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free port, and LocalEndpoint after Start gives the port
            // it chose.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Process Start(string file, string arguments)
        {
            // Output and error are redirected and drained by empty handlers, so a full pipe cannot
            // stall the child process.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            // The double underscore maps to the Logging:LogLevel:Default setting, which keeps the
            // web host's startup logging down.
            info.Environment["Logging__LogLevel__Default"] = "Warning";
            Process process = Process.Start(info);
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void WaitFor(Func<HttpResponseMessage> request)
        {
            // Makes up to 61 attempts 500 ms apart, about 30 seconds. Connection failures arrive
            // from .Result as AggregateException and are swallowed until attempt 60, when the
            // filter lets them through. A non-success reply also retries, and at attempt 60 it
            // raises TimeoutException.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (request().IsSuccessStatusCode) return;
                }
                catch (AggregateException) when (attempt < 60)
                {
                }
                if (attempt >= 60) throw new TimeoutException("A HUB stand-in did not start.");
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes of each started process.
            _service.Kill(true);
            _storage.Kill(true);
        }
    }

    /// <summary>
    /// Every test in the HUB collection shares one HubStandIns instance, and xUnit runs that
    /// collection's tests one at a time.
    /// </summary>
    [CollectionDefinition("HUB")]
    public sealed class HubCollection : ICollectionFixture<HubStandIns>
    {
    }
}
