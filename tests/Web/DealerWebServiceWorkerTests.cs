using System.Net;
using System.ServiceModel;
using System.Xml.Linq;
using DealerDiagnosticSystem;
using DealerDiagnosticSystem.DebugLogUploadServiceReference;
using Xunit;

namespace Tests.Web
{
    /// <summary>
    /// Drives the dealer web-service workers as their pages do, against the stand-in. Workers whose
    /// DoWork touches the WPF App class (directly or through SystemInfo) can't run off Windows and
    /// are left out: CheckForUpdate, FentanexIds, VehicleId, PartReplacement, CheckForECUUpdate,
    /// ECUReplace, ReportUpload, CheckForInternet, DebugLogUpload.
    /// </summary>
    [Collection("WebServiceStandIn")]
    public class DealerWebServiceWorkerTests
    {
        readonly WebServiceStandInFixture _web;
        public DealerWebServiceWorkerTests(WebServiceStandInFixture web) { _web = web; }

        [Fact]
        public void SignIn_AcceptsAKnownUserAndRefusesAWrongPassword()
        {
            CheckReflashAuthorizationDealerWebServiceWorker worker = null;
            // Await hands the test done and err callbacks and gives back what done received. An
            // err call surfaces as an exception whose inner exception carries the message, as the
            // empty-reply test shows. The worker is kept to read the user type and dealer id it
            // filled.
            var ok = WebServiceStandInFixture.Await<(string, string)>((done, err) =>
                worker = new CheckReflashAuthorizationDealerWebServiceWorker("tech", "tech-pass", err, (a, s) => done((a, s))));
            Assert.Equal("OK", ok.Item1);
            // A successful sign-in hands back a GUID string as its second value.
            Assert.True(Guid.TryParse(ok.Item2, out _));
            Assert.Equal("DEALER", worker.FentanexUserType);
            Assert.Equal("1001", worker.FentanexDealerID);

            var refused = WebServiceStandInFixture.Await<(string, string)>((done, err) =>
                new CheckReflashAuthorizationDealerWebServiceWorker("tech", "wrong", err, (a, s) => done((a, s))));
            // A wrong password arrives through the done callback as ERROR with the
            // AuthorizationFailed text, not through err.
            Assert.Equal(("ERROR", DealerDiagnosticSystem.Properties.Resources.AuthorizationFailed), refused);
        }

        [Fact]
        public void Login_EachRefusalIsReportedOnceWithItsMessage()
        {
            string refusal = DealerDiagnosticSystem.Properties.Resources.UsernameOrPasswordIncorrect;
            Authentication auth = new Authentication();
            List<string> reported = new List<string>();
            auth.OnUserLogin += (s, e) => reported.Add(((AuthenticationEventArgs)e).ErrorMessage);

            // A one-letter name is refused at once; then the server's non-OK reply, as the worker hands it over.
            Assert.Equal(refusal, Assert.Throws<Authentication.AuthenticationException>(() => auth.Login("a", "secret")).Message);
            // The private result handler is called by reflection with a non-OK status, as the
            // worker would call it.
            typeof(Authentication).GetMethod("OnFeatureLockAuthorizationResult", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(auth, new object[] { "ERROR", "Error response from message service", DateTime.Now });
            // The event fires once per refusal, both times with the same text; the server's own
            // message is not passed on.
            Assert.Equal(new[] { refusal, refusal }, reported);
        }

        [Fact]
        public void VerifyDealerNumber_FillsTheDealerOrSaysNotFound()
        {
            var known = WebServiceStandInFixture.Await<(bool, Dictionary<string, string>)>((done, err) =>
                new VerifyDealerNumberDealerWebServiceWorker(err, (c, info) => done((c, info)), new Dictionary<string, string> { ["DealerNumber"] = "1001" }));
            Assert.True(known.Item1);
            Assert.Equal("", known.Item2["Error"]);
            Assert.Equal("Lakeside Motors", known.Item2["DealerName"]);
            Assert.Equal("Central", known.Item2["Distributor"]);

            var unknown = WebServiceStandInFixture.Await<(bool, Dictionary<string, string>)>((done, err) =>
                new VerifyDealerNumberDealerWebServiceWorker(err, (c, info) => done((c, info)), new Dictionary<string, string> { ["DealerNumber"] = "9999" }));
            // An unknown number still completes, with Error set to Not Found and an empty dealer
            // name.
            Assert.Equal("Not Found", unknown.Item2["Error"]);
            Assert.Equal("", unknown.Item2["DealerName"]);
        }

        [Fact]
        public void BeginAndEndReflash_OfAnEcuReplacementAreRecorded()
        {
            // The parameters ECUReplacementPage3 sends: no manufacturing number, reflashfilesid 0, a blank old calibration.
            Dictionary<string, string> begin = new Dictionary<string, string> { ["vin"] = "1ABCD23E45F678901", ["vehicleid"] = "12", ["mfgnum"] = "",
                ["reflashfilesid"] = "0", ["ecuid"] = "41", ["oldcalibrationid"] = "BLANK", ["registration_guid"] = "reg", ["session_guid"] = Guid.NewGuid().ToString() };
            var started = WebServiceStandInFixture.Await<(bool, string)>((done, err) =>
                new BeginReflashDealerWebServiceWorker(begin, err, (c, s) => done((c, s))));
            Assert.True(started.Item1);
            Assert.Contains("\"reflashfilesid\":\"0\"", File.ReadAllText(Assert.Single(_web.Stored("reflash-begin"), f => Path.GetFileNameWithoutExtension(f) == started.Item2)));

            // The end request reuses the begin's vin and session guid.
            Dictionary<string, string> end = new Dictionary<string, string> { ["vin"] = begin["vin"], ["state"] = "COMPLETED",
                ["reflashfilesid"] = "0", ["registration_guid"] = "reg", ["session_guid"] = begin["session_guid"] };
            var ended = WebServiceStandInFixture.Await<(bool, string)>((done, err) =>
                new EndReflashDealerWebServiceWorker(end, err, (c, s) => done((c, s))));
            Assert.True(ended.Item1);
            Assert.Contains("COMPLETED", File.ReadAllText(Assert.Single(_web.Stored("reflash-end"))));
        }

        [Fact]
        public void SignIn_AnEmptyReplyIsStoredAsServiceDownAndReachesTheErrorDelegate()
        {
            string saved = DealerDiagnosticSystem.Properties.Settings.Default.AuthenticateUrl;
            HttpListener server = new HttpListener();
            try
            {
                string url = "http://127.0.0.1:" + WebServiceStandInFixture.FreePort() + "/";
                server.Prefixes.Add(url);
                server.Start();
                // Accepts one request and closes the response without a body, so the worker gets
                // an empty reply.
                server.BeginGetContext(ar => server.EndGetContext(ar).Response.Close(), null);
                // The URL is changed through the settings indexer; the finally block restores the
                // saved one.
                DealerDiagnosticSystem.Properties.Settings.Default["AuthenticateUrl"] = url + "authenticate";
                Exception e = Assert.ThrowsAny<Exception>(() => WebServiceStandInFixture.Await<(string, string)>((done, err) =>
                    new CheckReflashAuthorizationDealerWebServiceWorker("tech", "tech-pass", err, (a, s) => done((a, s)))));
                // The error delegate receives the "Service is down." message, which Await throws
                // wrapped in an outer exception.
                Assert.Equal("Service is down.", e.InnerException.Message);
            }
            finally
            {
                server.Close();
                DealerDiagnosticSystem.Properties.Settings.Default["AuthenticateUrl"] = saved;
            }
        }

        [Fact]
        public void VerifyDealerNumber_AClosedPortIsReportedOnce()
        {
            string saved = DealerDiagnosticSystem.Properties.Settings.Default.VerifyDealerNumberUrl;
            // Port 1 on loopback is expected to refuse the connection.
            DealerDiagnosticSystem.Properties.Settings.Default["VerifyDealerNumberUrl"] = "http://127.0.0.1:1/verifydealernumber";
            try
            {
                int errors = 0;
                Assert.ThrowsAny<Exception>(() => WebServiceStandInFixture.Await<bool>((done, err) =>
                    new VerifyDealerNumberDealerWebServiceWorker((m, e) => { Interlocked.Increment(ref errors); err(m, e); }, (c, info) => done(c),
                        new Dictionary<string, string> { ["DealerNumber"] = "1001" })));
                // The pause lets a second error report arrive before the count is checked.
                Thread.Sleep(1000);
                Assert.Equal(1, errors);
            }
            finally
            {
                DealerDiagnosticSystem.Properties.Settings.Default["VerifyDealerNumberUrl"] = saved;
            }
        }

        [Fact]
        public void Downloader_FetchesAnEcuFileAndReportsAMissingOne()
        {
            string dest = Path.Combine(_web.StoreDir, "ECM00107.bin");
            Directory.CreateDirectory(_web.StoreDir);
            // Downloader calls its completion callback on success and its error callback with the
            // exception on failure.
            bool fetched = WebServiceStandInFixture.Await<bool>((done, err) =>
                new Downloader(_web.BaseUrl + "ECUFiles/ECM00107.bin", dest, null, (d, e) => done(false), () => done(true)).Start());
            Assert.True(fetched);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "ECUFiles", "ECM00107.bin")), File.ReadAllBytes(dest));

            Exception missing = WebServiceStandInFixture.Await<Exception>((done, err) =>
                new Downloader(_web.BaseUrl + "ECUFiles/NOSUCH01.bin", dest + ".2", null, (d, e) => done(e), () => done(null)).Start());
            // A missing file gives a WebException and leaves no destination file.
            Assert.IsType<System.Net.WebException>(missing);
            Assert.False(File.Exists(dest + ".2"));
        }

        [Fact]
        public void WebMethods_SeeTheServerAndNotAClosedPort()
        {
            Assert.True(WebMethods.IsUrlAccessible(new Uri(_web.BaseUrl)));
            // A closed port counts as not accessible.
            Assert.False(WebMethods.IsUrlAccessible(new Uri("http://127.0.0.1:1/")));
        }

        [Fact]
        public void LogUpload_StoresTheDataAndReturnsItsId()
        {
            // The binding and address of app.config's LogUploadPort endpoint, on the stand-in's port.
            XElement model = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Shipped", "DealerDiagnosticSystem.exe.config")).Root.Element("system.serviceModel");
            // The LogUploadPort endpoint and its named binding configuration are read from the
            // shipped config file.
            XElement endpoint = model.Element("client").Elements("endpoint").Single(e => (string)e.Attribute("name") == "LogUploadPort");
            XElement binding = model.Element("bindings").Element((string)endpoint.Attribute("binding")).Elements("binding")
                .Single(b => (string)b.Attribute("name") == (string)endpoint.Attribute("bindingConfiguration"));
            Uri address = new UriBuilder((string)endpoint.Attribute("address")) { Port = new Uri(_web.BaseUrl).Port }.Uri;
            byte[] data = { 1, 2, 3, 250 };
            // Only maxReceivedMessageSize is carried over from the configured binding to the new
            // BasicHttpBinding.
            LogUploadPortTypeClient client = new LogUploadPortTypeClient(new BasicHttpBinding { MaxReceivedMessageSize = (long)binding.Attribute("maxReceivedMessageSize") },
                new EndpointAddress(address));
            string id = client.Upload("CATT II", data);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_web.StoreDir, "logs", id + ".bin")));
        }
    }
}
