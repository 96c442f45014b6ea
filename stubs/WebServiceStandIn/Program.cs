// Stand-in for the dealer's web services that DealerDiagnosticSystem calls (the URLs in its
// Settings: version check, software ids, sign-in, dealer registration and lookup, vehicle lookup
// by VIN, ECU update and ECU replacement offers, begin/end reflash, feature lock, part
// replacement, report upload, the ECU file / bulletin / program downloads) and for the SOAP log
// upload service (LogUploadPortType.Upload). It is this project's own small server, bound to
// 127.0.0.1 only; it answers from its data file and stores what it is sent in a folder.
// Registration and feature-lock authorisation are licence checks: this stand-in always refuses them.
//
// Usage: WebServiceStandIn [port] [--data data/standin-data.json] [--store received]
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServiceStandIn
{
    public static class StandIn
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            string data = Path.Combine(AppContext.BaseDirectory, "data", "standin-data.json");
            string store = "received";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--store") store = args[++i];
                else port = int.Parse(args[i]);
            }
            WebApplication app = Build(port, data, store);
            Console.WriteLine("Web service stand-in on http://127.0.0.1:" + port + "/ (data " + data + ", store " + Path.GetFullPath(store) + ")");
            app.Run();
        }

        /// <summary>Builds the server (not started) on 127.0.0.1:port.</summary>
        public static WebApplication Build(int port, string dataFile, string storeDir)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            Data d = new Data(dataFile, storeDir);

            app.MapGet("/", () => "Dealer web service stand-in");
            app.MapGet("/version", (HttpRequest r) => Json(d.Version(BaseUrl(r))));
            app.MapGet("/fentanexids", (HttpRequest r) => Json(d.SoftwareIds(Q(r, "dealernumber"))));
            app.MapGet("/authenticate", (HttpRequest r) => Json(d.Authenticate(Q(r, "username"), Q(r, "password"))));
            app.MapGet("/register", () => Json("REFUSED", "Registration is a licence check; this stand-in refuses it."));
            app.MapPost("/featurelockauthenticate", () => Json("REFUSED", "Feature-lock authorisation is a licence check; this stand-in refuses it."));
            app.MapGet("/verifydealernumber", (HttpRequest r) => Json(d.Dealer(Q(r, "DealerNumber"))));
            app.MapGet("/vehicleid", (HttpRequest r) => Json(d.Vehicle(Q(r, "dealernumber"), Q(r, "vin"), BaseUrl(r))));
            app.MapPost("/ecuupdatecheck", async (HttpRequest r) => Json(d.EcuUpdates(ParseEcuData(await Body(r)))));
            app.MapPost("/ecureplace", async (HttpRequest r) => Json(d.EcuReplace(ParseEcuData(await Body(r)))));
            app.MapGet("/beginreflash", (HttpRequest r) => Json(d.BeginReflash(QueryOf(r))));
            app.MapGet("/endreflash", (HttpRequest r) => Json(d.EndReflash(QueryOf(r))));
            app.MapGet("/partreplace", (HttpRequest r) => Json(d.PartReplace(QueryOf(r))));
            app.MapPost("/reportupload", async (HttpRequest r) =>
            {
                IFormFile file = (await r.ReadFormAsync()).Files.FirstOrDefault();
                using MemoryStream ms = new MemoryStream();
                if (file != null) await file.CopyToAsync(ms);
                return Results.Text(JsonSerializer.Serialize(d.Report(QueryOf(r), file?.FileName, ms.ToArray())), "application/json");
            });
            app.MapPost("/logupload", async (HttpRequest r) => Results.Text(d.LogUpload(await Body(r)), "text/xml; charset=utf-8"));
            app.MapGet("/{folder}/{name}", (string folder, string name) => d.File(folder, name) is string f ? Results.File(f, "application/octet-stream") : Results.NotFound());
            return app;
        }

        static IResult Json(params string[] items) => Results.Text(JsonSerializer.Serialize(items), "application/json");
        static string Q(HttpRequest r, string key) => r.Query[key].ToString();
        static Dictionary<string, string> QueryOf(HttpRequest r) => r.Query.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
        static string BaseUrl(HttpRequest r) => "http://" + r.Host + "/";
        static async Task<string> Body(HttpRequest r) { using StreamReader sr = new StreamReader(r.Body, Encoding.UTF8); return await sr.ReadToEndAsync(); }

        /// <summary>
        /// The program posts "ECUData=" + the dictionary of dictionaries as data-contract XML, not
        /// URL-encoded: each outer Key/Value holds the inner Key/Value pairs.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ParseEcuData(string body)
        {
            string text = body.StartsWith("ECUData=") ? body.Substring(8) : body;
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            XElement root = XElement.Parse(text);
            foreach (XElement outer in root.Elements())
            {
                XElement[] parts = outer.Elements().ToArray();
                if (parts.Length < 2) continue;
                Dictionary<string, string> inner = new Dictionary<string, string>();
                foreach (XElement pair in parts[1].Elements())
                {
                    XElement[] kv = pair.Elements().ToArray();
                    if (kv.Length >= 2) inner[kv[0].Value] = kv[1].Value;
                }
                result[parts[0].Value] = inner;
            }
            return result;
        }
    }

    /// <summary>The stand-in's data file and the folder that keeps what it is sent.</summary>
    public class Data
    {
        // The order in which VehicleIdWebServiceWorker reads the reply, after the status.
        static readonly string[] VehicleFields = { "lastcal", "mfgnum", "pin", "magoffset", "ptooffset", "oilpumpoffset", "color",
            "dealerName", "dealerNumber", "delivery", "demoUnit", "engineCCs", "engineFuel", "engineHP", "engineNumberOfCylinders",
            "engineSerial", "extendedWarrantyProvider", "extendedWarrantyText", "extraEarlyCustomer", "gvwr", "keyCode",
            "manufacturingNumber", "model", "modelDescription", "modelMake", "modelYear", "numberOfPassengers", "posrPin",
            "posrRequired", "productType", "registeredUnit", "selectedPromotionCode", "serial", "shippingWeight",
            "specialServicesUnit", "vin", "bulletins", "customernumber", "customerfirstname", "customermiddlename",
            "customerlastname", "customerstreet", "customerbox", "customercity", "customerstate", "customerzip",
            "customercountry", "salesdate", "warrantyexpiredate" };
        static readonly string[] Folders = { "ECUFiles", "Bulletins", "Downloads" };

        readonly JsonObject _root;
        readonly string _dataDir;
        readonly string _store;
        readonly ConcurrentDictionary<string, int> _counters = new ConcurrentDictionary<string, int>();

        public Data(string dataFile, string storeDir)
        {
            _root = JsonNode.Parse(System.IO.File.ReadAllText(dataFile)).AsObject();
            _dataDir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            _store = storeDir;
        }

        JsonArray List(string name) => _root[name]?.AsArray() ?? new JsonArray();
        static string S(JsonNode n, string key) => n?[key]?.ToString();
        JsonNode Find(string list, string key, string value) =>
            List(list).FirstOrDefault(n => string.Equals(S(n, key), value, StringComparison.OrdinalIgnoreCase));

        public string[] Version(string baseUrl)
        {
            JsonNode v = _root["latestVersion"];
            // [OK, version, download url, the third item (read by the program as force_update: "1" forces), engineering mode off]
            return new[] { "OK", S(v, "version"), baseUrl + "Downloads/" + S(v, "file"), S(v, "forceUpdate"), S(v, "engineeringModeOff") };
        }

        public string[] SoftwareIds(string dealerNumber)
        {
            JsonNode dealer = Find("dealers", "number", dealerNumber);
            if (dealer == null) return new[] { "DEALER NOT FOUND", dealerNumber };
            List<string> reply = new List<string> { "OK" };
            reply.AddRange((dealer["softwareIds"]?.AsArray() ?? new JsonArray()).Select(n => n.ToString()));
            if (reply.Count == 1) reply.Add("");
            return reply.ToArray();
        }

        public string[] Authenticate(string username, string password)
        {
            JsonNode user = Find("users", "username", username);
            if (user == null || S(user, "password") != password)
                return new[] { "DENIED", "Unknown user name or wrong password" };
            return new[] { "OK", "Authorized", S(user, "userType"), S(user, "dealerId") };
        }

        public string[] Dealer(string number)
        {
            JsonNode d = Find("dealers", "number", number);
            // The program reads ["OK", ""] as "dealer number not found".
            if (d == null) return new[] { "OK", "" };
            return new[] { "OK", S(d, "name"), S(d, "address1"), S(d, "address2"), S(d, "city"), S(d, "state"), S(d, "country"),
                S(d, "zip"), S(d, "phone"), S(d, "email"), S(d, "distributor") };
        }

        public string[] Vehicle(string dealerNumber, string vin, string baseUrl)
        {
            if (Find("dealers", "number", dealerNumber) == null) return new[] { "DEALER NOT FOUND", dealerNumber };
            JsonNode v = Find("vehicles", "vin", vin);
            if (v == null) return new[] { "VIN NOT FOUND", vin };
            List<string> reply = new List<string> { "OK" };
            foreach (string field in VehicleFields)
            {
                if (field == "bulletins")
                {
                    JsonArray bulletins = new JsonArray();
                    foreach (JsonNode b in v["bulletins"]?.AsArray() ?? new JsonArray())
                    {
                        JsonObject copy = b.DeepClone().AsObject();
                        copy["url"] = baseUrl + "Bulletins/" + S(b, "file");
                        copy.Remove("file");
                        bulletins.Add(copy);
                    }
                    reply.Add(bulletins.ToJsonString());
                }
                else if (field.StartsWith("customer"))
                    reply.Add(S(v["customer"], field.Substring(8)));
                else
                    reply.Add(S(v, field));
            }
            return reply.ToArray();
        }

        /// <summary>Offers each update whose ECU and product line match and whose version the ECU doesn't already carry.</summary>
        public string[] EcuUpdates(Dictionary<string, Dictionary<string, string>> ecuData)
        {
            ecuData.TryGetValue("VEHICLE", out Dictionary<string, string> vehicle);
            List<string> reply = new List<string> { "OK" };
            foreach (KeyValuePair<string, Dictionary<string, string>> ecu in ecuData.Where(e => e.Key != "VEHICLE"))
            {
                ecu.Value.TryGetValue("ECUDBIdentifier", out string id);
                ecu.Value.TryGetValue("CalibrationIdentifier", out string current);
                foreach (JsonNode offer in List("ecuUpdates"))
                {
                    string line = S(offer, "productLine");
                    if (S(offer, "ecuDBIdentifier") == id && S(offer, "versionname") != current
                        && (line == null || vehicle == null || !vehicle.TryGetValue("ProductLine", out string pl) || pl == line))
                        AddOffer(reply, offer);
                }
            }
            return reply.ToArray();
        }

        /// <summary>Offers the calibrations the vehicle (found by VIN, else by manufacturing number) is built with.</summary>
        public string[] EcuReplace(Dictionary<string, Dictionary<string, string>> ecuData)
        {
            Dictionary<string, string> veh = ecuData.TryGetValue("VEHICLE", out Dictionary<string, string> v) ? v : new Dictionary<string, string>();
            JsonNode vehicle = Find("vehicles", "vin", veh.GetValueOrDefault("UseVIN"));
            if (vehicle == null && !string.IsNullOrEmpty(veh.GetValueOrDefault("MfgNum"))) vehicle = Find("vehicles", "mfgnum", veh["MfgNum"]);
            if (vehicle == null) return new[] { "VIN NOT FOUND" };
            List<string> reply = new List<string> { "OK" };
            foreach (JsonNode id in vehicle["calibrations"]?.AsArray() ?? new JsonArray())
            {
                JsonNode offer = Find("ecuUpdates", "reflashfilesid", id.ToString());
                if (offer != null) AddOffer(reply, offer);
            }
            return reply.ToArray();
        }

        void AddOffer(List<string> reply, JsonNode offer)
        {
            string file = Path.Combine(_dataDir, "ECUFiles", S(offer, "reflashfilename"));
            long checksum = System.IO.File.Exists(file) ? System.IO.File.ReadAllBytes(file).Sum(b => (long)b) : 0;
            reply.AddRange(new[] { S(offer, "ecuDBIdentifier"), S(offer, "recommendation"), S(offer, "reflashfilesid"),
                S(offer, "versionname"), S(offer, "message"), S(offer, "reflashfilename"), checksum.ToString() });
        }

        /// <summary>Stores the record as sent; the ECU replacement sends reflashfilesid=0, which the service no longer uses.</summary>
        public string[] BeginReflash(Dictionary<string, string> q)
        {
            return new[] { "OK", Save("reflash-begin", q) };
        }

        public string[] EndReflash(Dictionary<string, string> q)
        {
            return new[] { "OK", Save("reflash-end", q) };
        }

        public string[] PartReplace(Dictionary<string, string> q)
        {
            if (Find("vehicles", "vin", q.GetValueOrDefault("vin")) == null) return new[] { "VIN NOT FOUND", q.GetValueOrDefault("vin") };
            Save("part-replacements", q);
            return new[] { "OK", "" };
        }

        public Dictionary<string, string> Report(Dictionary<string, string> q, string fileName, byte[] content)
        {
            if (Find("dealers", "number", q.GetValueOrDefault("dealer_number")) == null)
                return new Dictionary<string, string> { ["result"] = "ERROR", ["message"] = "Unknown dealer number" };
            string id = Save("reports", q);
            System.IO.File.WriteAllBytes(Path.Combine(_store, "reports", id + "-" + Path.GetFileName(fileName)), content);
            return new Dictionary<string, string> { ["result"] = "OK" };
        }

        /// <summary>SOAP 1.1 Upload(appName, data): keeps the data and answers with its id.</summary>
        public string LogUpload(string envelope)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XElement op = XDocument.Parse(envelope).Root.Element(soap + "Body").Elements().First();
            string appName = op.Elements().FirstOrDefault(e => e.Name.LocalName == "appName")?.Value ?? "";
            byte[] data = Convert.FromBase64String(op.Elements().FirstOrDefault(e => e.Name.LocalName == "data")?.Value ?? "");
            string id = Save("logs", new Dictionary<string, string> { ["appName"] = appName, ["bytes"] = data.Length.ToString() });
            System.IO.File.WriteAllBytes(Path.Combine(_store, "logs", id + ".bin"), data);
            XNamespace ns = op.Name.Namespace;
            return new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap),
                new XElement(soap + "Body", new XElement(ns + (op.Name.LocalName + "Response"),
                    new XElement(ns + (op.Name.LocalName + "Result"), id))))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>A file from the data folder's ECUFiles, Bulletins or Downloads, or null.</summary>
        public string File(string folder, string name)
        {
            string dir = Folders.FirstOrDefault(f => f.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (dir == null) return null;
            string path = Path.Combine(_dataDir, dir, name);
            return System.IO.File.Exists(path) ? path : null;
        }

        /// <summary>Writes one record as JSON into store/kind/ and returns its id.</summary>
        string Save(string kind, Dictionary<string, string> record)
        {
            string dir = Path.Combine(_store, kind);
            Directory.CreateDirectory(dir);
            string id = kind + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + _counters.AddOrUpdate(kind, 1, (k, n) => n + 1);
            System.IO.File.WriteAllText(Path.Combine(dir, id + ".json"), JsonSerializer.Serialize(record));
            return id;
        }
    }
}
