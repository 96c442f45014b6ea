using System.Configuration;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Tests.Web
{
    /// <summary>
    /// Starts the web-service stand-in (stubs/WebServiceStandIn) on a free 127.0.0.1 port with its
    /// data file and a fresh store folder, and points 001's URL settings at it.
    /// </summary>
    public sealed class WebServiceStandInFixture : IDisposable
    {
        public string BaseUrl { get; }
        public string StoreDir { get; } = Path.Combine(Path.GetTempPath(), "webstandin-" + Guid.NewGuid().ToString("N"));
        readonly WebApplication _app;

        public WebServiceStandInFixture()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped so Build can bind it.
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _app = WebServiceStandIn.StandIn.Build(port, Path.Combine(AppContext.BaseDirectory, "data", "standin-data.json"), StoreDir);
            _app.StartAsync().GetAwaiter().GetResult();

            ApplicationSettingsBase settings = DealerDiagnosticSystem.Properties.Settings.Default;
            foreach (SettingsProperty p in settings.Properties)
                if (settings[p.Name] is string url && url.StartsWith("http://127.0.0.1:5080/"))
                    settings[p.Name] = BaseUrl + url.Substring("http://127.0.0.1:5080/".Length);
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Returns an empty array until something of that kind has been stored.
        /// </summary>
        public string[] Stored(string kind) =>
            Directory.Exists(Path.Combine(StoreDir, kind)) ? Directory.GetFiles(Path.Combine(StoreDir, kind)) : new string[0];

        /// <summary>Starts a worker with the callbacks it is given and waits for the first one to run.</summary>
        public static T Await<T>(Action<Action<T>, DealerDiagnosticSystem.OnErrorDel> start)
        {
            // TrySet* lets only the first callback count, and later calls do nothing.
            TaskCompletionSource<T> done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // An error with a null exception still faults the task, using its message.
            start(r => done.TrySetResult(r), (msg, e) => done.TrySetException(e ?? new Exception(msg)));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "the worker did not call back");
            return done.Task.Result;
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            // An IOException, such as from an open file, does not fail disposal.
            try { Directory.Delete(StoreDir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The settings rewrite is process-wide, so this collection does not run beside others.
    /// </summary>
    [CollectionDefinition("WebServiceStandIn", DisableParallelization = true)]
    public class WebServiceStandInCollection : ICollectionFixture<WebServiceStandInFixture> { }
}
