using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Selronor.Demo;
using Selronor.Player;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    // Each scene starts in the player on the plain data under 001_SelronorDemo/Resources and reaches its ready state
    // with no error in the log. The player's engine is one per process, hence the shared collection.
    [Collection("Player")]
    public class SceneStartTests
    {
        /// <summary>
        /// Runs the scene for the given frames (and player options) with a fresh persistentDataPath; returns the errors it logged. The AIS
        /// layer's fetch goes to a closed local port, so it fails at once and the bundled snapshot stays in use.
        /// </summary>
        static List<string> Run(string scene, int frames, params string[] options)
        {
            string folder = Path.Combine(Path.GetTempPath(), "selronor-" + scene + "-" + Guid.NewGuid().ToString("N"));
            string saved = Environment.GetEnvironmentVariable("SELRONOR_PERSISTENT_DATA");
            string savedHosts = Environment.GetEnvironmentVariable("SELRONOR_WEB_HOSTS");
            var errors = new List<string>();
            Application.LogCallback capture = (message, trace, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(message);
            };
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", folder);
            Environment.SetEnvironmentVariable("SELRONOR_WEB_HOSTS", "meri.digitraffic.fi=http://127.0.0.1:9");
            Application.logMessageReceived += capture;
            try { Assert.Equal(0, PlayerProgram.Run(new[] { "-scene", scene, "-frames", frames.ToString() }.Concat(options).ToArray())); }
            finally
            {
                Application.logMessageReceived -= capture;
                Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", saved);
                Environment.SetEnvironmentVariable("SELRONOR_WEB_HOSTS", savedHosts);
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return errors;
        }

        [Fact]
        public void NoaaChartsLoadsTheFirstCellAndPlansEveryBoat()
        {
            var errors = Run("NoaaCharts", 30);
            var scene = UnityEngine.Object.FindAnyObjectByType<NoaaChartDemo>();
            Assert.NotNull(scene);
            Assert.Empty(errors);
            Assert.Equal("US5A1KFV", scene.Data.cell);
            Assert.True(scene.Land.Loaded, "the cell's land did not load");
            Assert.Equal(3, scene.SuccessfulRoutes);
        }

        [Fact]
        public void WorldAtlasLoadsItsVisibleTiles()
        {
            var errors = Run("WorldAtlas", 30);
            var scene = UnityEngine.Object.FindAnyObjectByType<WorldAtlasDemo>();
            Assert.NotNull(scene);
            Assert.Empty(errors);
            Assert.True(scene.LoadedTiles > 0, "no atlas tile loaded");
        }

        [Fact]
        public void AisGulfReachesReadyWithVesselsAndWaterways()
        {
            var errors = Run("AisGulf", 30);
            var scene = UnityEngine.Object.FindAnyObjectByType<AisGulfDemo>();
            Assert.NotNull(scene);
            Assert.False(scene.UseKotkaTerrain);
            Assert.Empty(errors);
            Assert.True(scene.Ready, "AisGulf did not reach Ready");
            Assert.True(scene.Ais.Traffic.Count > 0, "no vessel from the AIS snapshot");
            Assert.True(scene.Waterways.FeatureCount > 0, "no waterway feature");
        }

        [Fact]
        public void AisGulfSettingsPagesThatShowTheKotkaLandDrawWithoutIt()
        {
            string script = Path.GetTempFileName();
            File.WriteAllLines(script, new[] { "35 click Asetukset", "40 click \"Kartta ja maasto\"", "45 click \"Kaikki asetukset\"",
                "50 click \"Tietoja ja lähteet\"", "55 click \"Suorituskyky ja aineistotiedot\"" });
            try { Assert.Empty(Run("AisGulf", 60, "-input", script)); }
            finally { File.Delete(script); }
        }

        [Fact]
        public void SplitViewLeavesTheOwnBoatWhenAnotherFollowIsPicked()
        {
            // In the four-view layout, view 1 follows the own boat; picking "Seuraa valittua AIS" from the same menu must end it.
            string script = Path.GetTempFileName();
            File.WriteAllLines(script, new[] { "90 click Kartta", "95 click Nelikenttä", "100 key Tab", "110 click \"Näkymä 1\"",
                "115 click \"Seuraa omaa venettä\"", "120 click \"Näkymä 1\"", "125 click \"Seuraa valittua AIS\"" });
            try
            {
                Run("Kotka3D", 130, "-input", script);
                Assert.False(MapViewportRig.Current.FollowingOwn(0));
            }
            finally { File.Delete(script); }
        }

        [Fact]
        public void Kotka3DReachesReadyWithLandChartAndRouting()
        {
            var errors = Run("Kotka3D", 600);
            var scene = UnityEngine.Object.FindAnyObjectByType<AisGulfDemo>();
            Assert.NotNull(scene);
            Assert.True(scene.UseKotkaTerrain);
            Assert.Empty(errors);
            Assert.True(scene.Ready, "Kotka3D did not reach Ready");
            Assert.True(scene.Land.Loaded && scene.Marine.Loaded && scene.Marine.RoutingReady);
        }
    }

    // The self-check runs that read their flags from the command line, started as a user starts them: the player in its
    // own process, on the plain Kotka3D data. Each ends by itself with its verdict and its report.
    public class SelfCheckRunTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "selronor-run-" + Guid.NewGuid().ToString("N"));

        public SelfCheckRunTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

        /// <summary>Runs the player with the given arguments; returns its exit code (-1 if it still runs after five
        /// minutes) and what it logged.</summary>
        (int exit, string log) Player(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["SELRONOR_PERSISTENT_DATA"] = Path.Combine(folder, "data");
            info.Environment["SELRONOR_WEB_HOSTS"] = "meri.digitraffic.fi=http://127.0.0.1:9";
            using Process process = Process.Start(info)!;
            var log = process.StandardOutput.ReadToEndAsync();
            bool ended = process.WaitForExit(300000);
            if (!ended) process.Kill(true);
            return (ended ? process.ExitCode : -1, log.Result);
        }

        [Fact]
        public void PerformanceRunMeasuresEveryViewAndWritesItsReport()
        {
            string report = Path.Combine(folder, "performance.json");
            var (exit, log) = Player("-scene", "Kotka3D", "--selronor-performance", "--uxv-report", report);
            Assert.True(exit == 0, log);
            var result = JsonUtility.FromJson<PerformanceChecks.Report>(File.ReadAllText(report));
            Assert.Equal(5, result.views.Count);
            Assert.Equal(0, result.runtimeErrors);
        }

        [Fact]
        public void StressRunVisitsEveryViewAndWritesItsReport()
        {
            string report = Path.Combine(folder, "stress.json");
            var (exit, log) = Player("-scene", "Kotka3D", "--uxv-stress", "--uxv-stress-report", report);
            Assert.True(exit == 0, log);
            Assert.Contains("UXV30FLEET_STRESS_VIEW 24 ", log);
            Assert.StartsWith("{\"views\":24,\"runtimeErrors\":0,", File.ReadAllText(report));
        }
    }
}
