using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Selronor.Core;
using Selronor.Demo;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    // The engine's folders are set through environment variables for these tests, so nothing else runs beside them.
    [CollectionDefinition("Chart importer", DisableParallelization = true)]
    public class ChartImporterCollection { }

    // The chart library's S-57 import through ChartLibrary's own path: its folder watcher finds a cell in the
    // import folder, runs StreamingAssets/ChartImporter/chart-importer.exe (the stand-in that hands the reading
    // to GDAL), installs the package (Validate, encryption, catalogue), or shows the importer's error as status.
    // The test cell ZZ5DEMO1 (base cell and update 1) is written by GDAL's S-57 writer from tests/ChartImporter.
    [Collection("Chart importer")]
    public class ChartImporterTests : IDisposable
    {
        const string Saved = "Karttapaketti tallennettu salattuun kirjastoon.";
        readonly string root = Path.Combine(Path.GetTempPath(), "selronor-chart-import-" + Guid.NewGuid().ToString("N"));
        readonly string previousData = Environment.GetEnvironmentVariable("SELRONOR_PERSISTENT_DATA");
        readonly string previousKeys = Environment.GetEnvironmentVariable("SELRONOR_DPAPI_DIR");
        readonly List<GameObject> made = new List<GameObject>();
        // Kotka3D's origin and built-in chart, read from the repository's Resources folder.
        readonly KotkaInfo kotka = JsonUtility.FromJson<KotkaInfo>(File.ReadAllText(Repository("001_SelronorDemo", "Resources", "LandCharts", "KotkaInfo.json")));
        readonly EncData builtinChart = JsonUtility.FromJson<EncData>(File.ReadAllText(Repository("001_SelronorDemo", "Resources", "MarineENC", "Kotka.json")));

        public ChartImporterTests()
        {
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("SELRONOR_DPAPI_DIR", Path.Combine(root, "keys"));
        }

        public void Dispose()
        {
            foreach (GameObject go in made) UnityEngine.Object.DestroyImmediate(go);
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", previousData);
            Environment.SetEnvironmentVariable("SELRONOR_DPAPI_DIR", previousKeys);
            Directory.Delete(root, true);
        }

        GeoPosition Origin => new GeoPosition(kotka.originLat, kotka.originLon);

        T Make<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            made.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>The library as Kotka3D sets it up, beside a built-in chart that has the real built-in cells and nothing else to draw.</summary>
        ChartLibrary Library(Camera camera)
        {
            var presentation = Make<SpatialMapPresentation>("Presentation");
            presentation.Initialize(camera);
            var builtin = Make<MarineEncLayer>("Built-in ENC");
            builtin.Initialize(camera, null, new Rect(12, 12, 390, 600), null, null, null, new EncData { cells = builtinChart.cells,
                features = new EncFeature[0], paths = new ChartPath[0], seabedVertices = new ChartDepthVertex[0], seabedTriangles = new int[0] }, presentation);
            var library = Make<ChartLibrary>("Chart library");
            library.Initialize(camera, Origin, Make<LandEnvironment>("Land"), builtin, Shader.Find("Selronor/Seabed"), Shader.Find("Selronor/Overlay"));
            return library;
        }

        /// <summary>Runs the library's frames until its panel's status line has the given start, and returns the line.</summary>
        static string Run(ChartLibrary library, string start)
        {
            MethodInfo update = typeof(ChartLibrary).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic)!;
            FieldInfo status = typeof(ChartLibrary).GetField("status", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var clock = Stopwatch.StartNew();
            while (true)
            {
                update.Invoke(library, null);
                string shown = (string)status.GetValue(library)!;
                if (shown.StartsWith(start) || clock.Elapsed > TimeSpan.FromMinutes(2)) return shown;
                Thread.Sleep(50);
            }
        }

        static string Repository(params string[] parts)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Selronor.slnx"))) dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("Selronor.slnx not found above the test assembly.");
            return Path.Combine(new[] { dir }.Concat(parts).ToArray());
        }

        static void Ogr2ogr(string output, string source, params string[] options)
        {
            var info = new ProcessStartInfo("ogr2ogr") { RedirectStandardError = true };
            foreach (string a in new[] { "-f", "S57" }.Concat(options.SelectMany(o => new[] { "-dsco", o })).Concat(new[] { output, Repository("tests", "ChartImporter", source) }))
                info.ArgumentList.Add(a);
            using Process process = Process.Start(info)!;
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, errors);
        }

        /// <summary>Files copied into the import folder long enough ago for the watcher to take them.</summary>
        static void Settled(string folder)
        {
            foreach (string file in Directory.GetFiles(folder)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public void CellInTheImportFolderIsConvertedValidatedStoredEncryptedAndShown()
        {
            var camera = Make<Camera>("Camera");
            camera.farClipPlane = 50000f;
            // First far north of every package, so the new package is not shown before it is checked.
            camera.transform.position = new Vector3(0, 1000, 1000000);
            ChartLibrary library = Library(camera);
            string cell = Path.Combine(Application.persistentDataPath, "ChartImport", "ZZ5DEMO1");
            Directory.CreateDirectory(cell);
            Ogr2ogr(Path.Combine(cell, "ZZ5DEMO1.000"), "ZZ5DEMO1.vrt", "S57_EDTN=1", "S57_UPDN=0", "S57_ISDT=20250101",
                "S57_UADT=20250101", "S57_CSCL=22000", "S57_SDAT=3", "S57_VDAT=3");
            Ogr2ogr(Path.Combine(cell, "ZZ5DEMO1.001"), "ZZ5DEMO1.001.vrt", "S57_EXPP=2", "S57_EDTN=1", "S57_UPDN=1",
                "S57_ISDT=20250301", "S57_UADT=20250301");
            Settled(cell);

            Assert.Equal(Saved, Run(library, Saved));
            Assert.Equal(1, library.KnownPackages);
            string catalogueFile = Assert.Single(Directory.GetFiles(library.Folder, "*.json"));

            // The package is kept only encrypted.
            byte[] sealedPackage = File.ReadAllBytes(Path.ChangeExtension(catalogueFile, ".chart"));
            Assert.DoesNotContain("ZZ5DEMO1", Encoding.UTF8.GetString(sealedPackage));
            ChartPackage package = JsonUtility.FromJson<ChartPackage>(Encoding.UTF8.GetString(ChartEncryption.Local(sealedPackage, false)));

            // Looking at it, the library loads the package and shows it with the chart's own portrayal.
            camera.transform.position = new Vector3((package.minX + package.maxX) / 2, 4000, package.minZ - 6000);
            camera.transform.LookAt(new Vector3((package.minX + package.maxX) / 2, 0, (package.minZ + package.maxZ) / 2));
            // The library looks again each second of frame time; these calls are no frames, so it is asked at once.
            typeof(ChartLibrary).GetField("next", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(library, 0f);
            Assert.Equal("Näkyvän alueen karttapaketti: S-57 ZZ5DEMO1", Run(library, "Näkyvän alueen karttapaketti"));
            Assert.Equal(1, library.ActivePackages);
            MarineEncLayer shown = library.GetComponentsInChildren<MarineEncLayer>().Single();
            Assert.True(shown.Loaded);
            Assert.Equal(1, shown.GetComponentInChildren<ChartHazardLayer>().KindCount(ChartHazardKind.KnownWreck));
        }

        [Fact]
        public void MalformedCellEndsInTheImportersMessage()
        {
            ChartLibrary library = Library(Make<Camera>("Camera"));
            string inbox = Path.Combine(Application.persistentDataPath, "ChartImport");
            File.WriteAllText(Path.Combine(inbox, "ZZ5BAD01.000"), "not an ISO 8211 file");
            Settled(inbox);

            string status = Run(library, "S-57-tuonti");
            Assert.StartsWith("S-57-tuonti: solua ", status);
            Assert.Contains("ZZ5BAD01.000", status);
            Assert.Equal(0, library.KnownPackages);
            Assert.Empty(Directory.GetFiles(library.Folder, "*.chart"));
        }
    }
}
