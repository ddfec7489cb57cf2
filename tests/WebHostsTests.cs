using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selronor.Core;
using Selronor.Demo;
using Selronor.Player;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    /// <summary>
    /// The web-services stand-in (stubs/webhosts) on a free loopback port, with a folder of chart packages to serve
    /// and one pairing code; Hosts is the SELRONOR_WEB_HOSTS value it prints.
    /// </summary>
    public sealed class WebHostsServer : IDisposable
    {
        public const string PairCode = "424242";
        public readonly string Charts = Path.Combine(Path.GetTempPath(), "selronor-webhosts-" + Guid.NewGuid().ToString("N"));
        public readonly string Hosts, Local;
        readonly Process server;

        public WebHostsServer()
        {
            Directory.CreateDirectory(Charts);
#if DEBUG
            const string configuration = "Debug";
#else
            const string configuration = "Release";
#endif
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string a in new[] { WebHostsTests.Repository("stubs", "webhosts", "bin", configuration, "net10.0", "WebHosts.dll"),
                "--port", "0", "--charts", Charts, "--pair-code", PairCode })
                info.ArgumentList.Add(a);
            server = Process.Start(info)!;
            string line = server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the web hosts stand-in did not start");
            _ = server.StandardOutput.ReadToEndAsync();
            Assert.StartsWith("SELRONOR_WEB_HOSTS=", line);
            Hosts = line.Substring("SELRONOR_WEB_HOSTS=".Length);
            Local = Hosts.Split(',')[0].Split('=')[1];
        }

        public void Dispose()
        {
            server.Kill(); server.WaitForExit(); server.Dispose();
            Directory.Delete(Charts, true);
        }
    }

    // One job per service, run as a person would in Kotka3D: the player in-process with an input script, the
    // setting pointing the app's hosts at the stand-in. The player's engine is one per process, hence the collection.
    [Collection("Player")]
    public class WebHostsTests : IClassFixture<WebHostsServer>
    {
        // Kotka3D is ready after about 1 s (60 frames); the scripts start on its menu pages at 3 s.
        const int Start = 180;
        readonly WebHostsServer server;
        public WebHostsTests(WebHostsServer fixture) { server = fixture; }

        public static string Repository(params string[] parts)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Selronor.slnx"))) dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("Selronor.slnx not found above the test assembly.");
            return Path.Combine(new[] { dir }.Concat(parts).ToArray());
        }

        /// <summary>
        /// Runs Kotka3D for the given frames with fresh data folders, the hosts setting and the input script (lines
        /// "FRAME COMMAND ..."); returns the last frame's GUI dump. Errors, and input the GUI did not take, fail the test.
        /// </summary>
        static string Run(string hosts, int frames, params string[] script)
        {
            string folder = Path.Combine(Path.GetTempPath(), "selronor-web-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string input = Path.Combine(folder, "input.txt"), dump = Path.Combine(folder, "dump.txt");
            File.WriteAllLines(input, script);
            var settings = new[] { "SELRONOR_PERSISTENT_DATA", "SELRONOR_DPAPI_DIR", "SELRONOR_WEB_HOSTS" };
            var saved = settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);
            var problems = new List<string>();
            Application.LogCallback capture = (message, trace, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert || message.StartsWith("Input:")) problems.Add(message);
            };
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", Path.Combine(folder, "data"));
            Environment.SetEnvironmentVariable("SELRONOR_DPAPI_DIR", Path.Combine(folder, "keys"));
            Environment.SetEnvironmentVariable("SELRONOR_WEB_HOSTS", hosts);
            Application.logMessageReceived += capture;
            try { Assert.Equal(0, PlayerProgram.Run(new[] { "-scene", "Kotka3D", "-frames", frames.ToString(), "-input", input, "-gui-dump", dump })); }
            finally
            {
                Application.logMessageReceived -= capture;
                foreach (var s in saved) Environment.SetEnvironmentVariable(s.Key, s.Value);
            }
            string shown = File.ReadAllText(dump);
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Assert.Empty(problems);
            return shown;
        }

        [Fact]
        public void AisLayerShowsTheServedVesselsAsLive()
        {
            Run(server.Hosts, Start);
            AisTrafficLayer ais = UnityEngine.Object.FindAnyObjectByType<AisGulfDemo>().Ais;
            Assert.True(ais.LiveReceived);
            Assert.Equal("Verkkodata • päivitys 60 s välein", ais.Status);
            // A vessel of the stand-in's fleet, with its metadata, at a position of this minute.
            AisTarget tug = Assert.Single(ais.Traffic.Targets, t => t.Name == "SIJAISHINAAJA");
            Assert.False(tug.Stale(AisTrafficLayer.NowMs));
            Assert.True(tug.Length > 0 && tug.Draft > 0);
        }

        [Fact]
        public void ForecastLoadsForTheMapCentre()
        {
            string shown = Run(server.Hosts, Start + 120, Start + " click Sää", Start + 10 + " click \"Lataa ennuste kartan keskipisteeseen\"");
            NavigationEnvironment weather = NavigationEnvironment.Current;
            Assert.StartsWith("Ennuste ladattu • FMI MET Norway • 48 aikaleimaa.", weather.Status);
            Assert.InRange(weather.Forecast.lat, 60.3, 60.6);
            Assert.InRange(weather.Forecast.lon, 26.8, 27.1);
            ForecastFrame now = weather.Selected;
            Assert.True(now.weather && now.current && now.waves && now.cloudKnown);
            Assert.Contains("label: Tuuli " + now.windSpeed.ToString("F1") + " m/s", shown);
        }

        [Fact]
        public void StreetLampsAreFetchedAroundTheView()
        {
            Run(server.Hosts, Start + 140, Start + " click Asetukset", Start + 10 + " click \"Valaistus ja sää\"",
                Start + 20 + " click \"Hae OSM-valopylväät kartan lähialueelta\"");
            StreetLighting lighting = UnityEngine.Object.FindAnyObjectByType<StreetLighting>();
            Assert.True(lighting.Count > 50, lighting.Status);
            Assert.StartsWith(lighting.Count + " OSM-valopylvästä • lähdekoordinaatit.", lighting.Status);
        }

        [Fact]
        public void PortalPairsSendsAndFetchesACollection()
        {
            // Pair, save a route, send it as a new collection, list, fetch it (revision 1), send it back (revision 2), fetch.
            string shown = Run(server.Hosts, Start + 380,
                Start + " click Reitit", Start + 10 + " click \"Avaa reitti- ja kohdestudio\"",
                Start + 20 + " field yhdistämiskoodi " + WebHostsServer.PairCode, Start + 20 + " field \"Veneen nimi\" Koevene",
                Start + 21 + " click \"Yhdistä tämä vene portaaliin\"", Start + 30 + " click \"Tallenna suunnitelma\"",
                Start + 80 + " click \"uutena kokoelmana\"", Start + 130 + " click \"Hae kokoelmaluettelo\"",
                Start + 180 + " click \"Koevene •\"", Start + 240 + " click \"Lähetä valitun kokoelman tallennetut muutokset portaaliin\"",
                Start + 290 + " click \"Hae valitun kokoelman uusin versio\"");
            Assert.Contains("label: Kokoelman versio 2 tuotu.", shown);
            // The saved route and its copy from the portal.
            Assert.Equal(2, UnityEngine.Object.FindAnyObjectByType<VoyageController>().Saved.Count(p => p.kind == "route"));
        }

        [Fact]
        public async Task FleetBoatsSeeEachOtherThroughTheServer()
        {
            // The player shares a test position under the group key; the test is the other boat of the group.
            const string key = "ryhman-yhteinen-avain-2025";
            string peer = Guid.NewGuid().ToString("N"), session = Guid.NewGuid().ToString("N");
            using var http = new HttpClient { BaseAddress = new Uri(server.Local) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            using var stop = new CancellationTokenSource();
            Task other = Task.Run(async () =>
            {
                for (long sequence = 1; !stop.IsCancellationRequested; sequence++)
                {
                    var state = new SharedFleetState { id = peer, session = session, name = "Vene B", source = "uxv-telemetry", sequence = sequence,
                        utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), latitude = 60.47, longitude = 26.95, speedKnots = 4, length = 9, beam = 3, draft = 1 };
                    await http.PostAsync("selronor/api/fleet", new StringContent(JsonUtility.ToJson(FleetSharing.EncodeTelemetry(state, key)), Encoding.UTF8, "application/json"));
                    try { await Task.Delay(1000, stop.Token); } catch (TaskCanceledException) { }
                }
            });
            try
            {
                Run(server.Hosts, Start + 300, Start + " click Asetukset", Start + 10 + " click \"Yhteydet ja jakaminen\"",
                    Start + 20 + " click \"Torroria-palvelimella\"", Start + 21 + " field \"yhteinen avain\" " + key,
                    Start + 22 + " click TESTISIJAINTI", Start + 23 + " field \"Avain syötetään\" Vene A");
            }
            finally { stop.Cancel(); await other; }
            Assert.True(UnityEngine.Object.FindAnyObjectByType<FleetSharing>().TryPosition(peer + ":" + session, out _), "the player did not show the other boat");
            string group = await http.GetStringAsync("selronor/api/fleet");
            Assert.Contains(JsonUtility.FromJson<FleetMessages>(group).messages, e => FleetSharing.Decode(e, key)?.name == "Vene A");
        }

        [Fact]
        public void ChartPackageImportsFromItsHttpsLink()
        {
            // A sealed package of one cell at Kotka3D's origin, placed in the stand-in's download folder.
            var package = new ChartPackage { originLat = 60.47, originLon = 26.95, title = "Lataus ZZ5WEB01", minX = 40000, maxX = 41000, minZ = 40000, maxZ = 41000,
                data = new EncData { cells = new[] { new EncCell { cell = "ZZ5WEB01", edition = "1", update = "0", accepted = true } } } };
            File.WriteAllBytes(Path.Combine(server.Charts, "ZZ5WEB01.nlchart"), ChartEncryption.Export(Encoding.UTF8.GetBytes(JsonUtility.ToJson(package)), "meripaketti-2025"));
            string shown = Run(server.Hosts, Start + 150, Start + " click Asetukset", Start + 10 + " click Kartta-aineistot",
                Start + 20 + " field HTTPS-latauslinkki https://charts.example/selronor/charts/ZZ5WEB01.nlchart",
                Start + 20 + " field \"paketin salasana\" meripaketti-2025", Start + 21 + " click \"Tuo aineisto karttakirjastoon\"");
            Assert.Contains("label: Karttapaketti tallennettu salattuun kirjastoon.", shown);
            Assert.Equal(1, UnityEngine.Object.FindAnyObjectByType<ChartLibrary>().KnownPackages);
            Assert.Contains("label: Lataus ZZ5WEB01", shown);
        }

        [Fact]
        public void UnmappedHostEndsInItsNoConnectionStatus()
        {
            // Every host but the portal's points at the stand-in; the portal's host (manage.example) is never reachable.
            string hosts = string.Join(",", server.Hosts.Split(',').Where(h => !h.StartsWith("manage.example=")));
            string shown = Run(hosts, Start + 60, Start + " click Reitit", Start + 10 + " click \"Avaa reitti- ja kohdestudio\"",
                Start + 20 + " field yhdistämiskoodi " + WebHostsServer.PairCode, Start + 21 + " click \"Yhdistä tämä vene portaaliin\"");
            Assert.Contains("label: Ei yhteyttä portaaliin. Paikalliset omat aineistot ovat edelleen käytettävissä.", shown);
            Assert.Contains("button: Yhdistä tämä vene portaaliin", shown);
        }
    }
}
