/*
 * Checks at run time the map bounds index and the loading of a local chart package, throwing on
 * the first failed check. A catalogue of 100,000 small boxes on a grid plus one very large box is
 * queried with twelve box-shaped frusta. Each query is compared with an exhaustive GeometryUtility
 * test, and edge cases cover a spanning object, distant regions, an empty index and a
 * full-catalogue view. An encrypted package is then written, read on a worker thread, read with a
 * wrong origin and read after corruption. Run writes a JSON summary of counts and timings and
 * returns the number of passed checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    // Ajonaikainen tarkastus kartan rajauslaatikkoindeksille ja paikallisen karttapaketin lukemiselle.
    internal static class SpatialIndexChecks
    {
        /// <summary>
        /// Shared by Verify and Run; reset at the start of every Run.
        /// </summary>
        private static int passed;
        private static void Verify(bool value, string name)
        {
            if (!value) throw new Exception("Map bounds index: " + name);
            passed++;
        }
        /// <summary>
        /// Builds six planes whose positive sides face inward, so TestPlanesAABB treats the box
        /// interior as inside. For example, Plane(right, -low.x) keeps x ≥ low.x.
        /// </summary>
        private static Plane[] Box(Vector3 centre, Vector3 size)
        {
            Vector3 low = centre - size / 2, high = centre + size / 2;
            return new[] { new Plane(Vector3.right, -low.x), new Plane(Vector3.left, high.x), new Plane(Vector3.up, -low.y),
                           new Plane(Vector3.down, high.y), new Plane(Vector3.forward, -low.z), new Plane(Vector3.back, high.z) };
        }
        public static int Run(string directory)
        {
            passed = 0;
            Bounds[] bounds = new Bounds[100001];
            // Lays out a 400 × 250 grid of 40 m cubes at 1000 m spacing, so item 99999 is at
            // (399000, 0, 249000).
            for (int i = 0; i < 100000; i++) bounds[i] = new Bounds(new Vector3((i % 400) * 1000f, 0, (i / 400) * 1000f), new Vector3(40, 40, 40));
            // The last box spans x from 0 to 200000 and crosses many grid regions.
            bounds[100000] = new Bounds(new Vector3(100000, 0, 0), new Vector3(200000, 100, 100));
            Stopwatch build = Stopwatch.StartNew(); MapBoundsIndex index = new MapBoundsIndex(bounds); build.Stop();
            HashSet<int> actual = new HashSet<int>(), expected = new HashSet<int>();
            Stopwatch indexed = new Stopwatch(), linear = new Stopwatch();
            long indexedTicks = 0, linearTicks = 0;
            int tests = 0, nodes = 0;
            for (int view = 0; view < 12; view++)
            {
                // Views step diagonally, e.g. view 11 is centred at (297000, 0, 187000), each 5 km
                // × 7 km.
                Plane[] frustum = Box(new Vector3(view * 27000, 0, view * 17000), new Vector3(5000, 1000, 7000));
                actual.Clear(); expected.Clear();
                indexed.Restart(); index.Query(frustum, actual); indexed.Stop(); indexedTicks += indexed.ElapsedTicks;
                tests += index.LastLeafTests; nodes += index.LastVisited;
                linear.Restart();
                for (int i = 0; i < bounds.Length; i++) if (GeometryUtility.TestPlanesAABB(frustum, bounds[i])) expected.Add(i);
                linear.Stop(); linearTicks += linear.ElapsedTicks;
                Verify(actual.SetEquals(expected), "indexed results equal exhaustive frustum results for view " + view);
            }
            // Across all 12 views, leaf tests must stay below 10,000, a tenth of the catalogue.
            Verify(tests < bounds.Length / 10, "regional view avoids testing the national catalogue");
            // A 10 m box at the origin overlaps the large box, whose x range starts at 0.
            actual.Clear(); index.Query(Box(Vector3.zero, new Vector3(10, 1000, 10)), actual);
            Verify(actual.Contains(100000), "large boundary-spanning object retained");
            HashSet<int> twoRegions = new HashSet<int>();
            index.Query(Box(Vector3.zero, new Vector3(5000, 1000, 7000)), twoRegions);
            index.Query(Box(new Vector3(399000, 0, 249000), new Vector3(5000, 1000, 7000)), twoRegions);
            // Querying two opposite corners into one set must find both the first and the last
            // grid item.
            Verify(twoRegions.Contains(0) && twoRegions.Contains(99999), "separate quad panes retain both distant regions");
            MapBoundsIndex empty = new MapBoundsIndex(Array.Empty<Bounds>()); actual.Clear();
            empty.Query(Box(Vector3.zero, Vector3.one), actual); Verify(actual.Count == 0, "empty catalogue");
            // The actual set is not cleared first; it is still empty from the previous check. A
            // 1000 km box covers every item.
            index.Query(Box(new Vector3(200000, 0, 125000), new Vector3(1000000, 1000, 1000000)), actual);
            Verify(actual.Count == bounds.Length, "national overview retains whole catalogue");
            Directory.CreateDirectory(directory);
            ChartPackage package = new ChartPackage {
                title = "Worker load verification", originLat = 60, originLon = 27,
                minX = 0, maxX = 1, minZ = 0, maxZ = 1,
                data = new EncData {
                    cells = new[] { new EncCell { cell = "worker-check", accepted = true } },
                    features = Array.Empty<EncFeature>(), paths = Array.Empty<ChartPath>(),
                    seabedVertices = Array.Empty<ChartDepthVertex>(), seabedTriangles = Array.Empty<int>()
                }
            };
            string packagePath = Path.Combine(directory, "worker-package-check.chart");
            // The package is serialised to JSON and encrypted before writing, the same as a stored
            // chart.
            File.WriteAllBytes(packagePath, ChartEncryption.Local(Encoding.UTF8.GetBytes(JsonUtility.ToJson(package)), true));
            try
            {
                // Loading on a thread-pool task confirms that parsing and validation work off the
                // main thread. GetResult blocks and rethrows any failure.
                var background = System.Threading.Tasks.Task.Run(() =>
                    ChartLibrary.LoadLocalPackage(packagePath, new GeoPosition(60, 27)));
                Verify(background.GetAwaiter().GetResult().title == package.title,
                    "encrypted local package parses and validates on a worker");
                bool mismatch = false;
                // A different origin must fail with InvalidDataException; any other exception type
                // escapes Run.
                try { ChartLibrary.LoadLocalPackage(packagePath, new GeoPosition(61, 27)); }
                catch (InvalidDataException) { mismatch = true; }
                Verify(mismatch, "worker reader rejects a different chart coordinate frame");
                // Three arbitrary bytes may fail with any exception.
                File.WriteAllBytes(packagePath, new byte[] { 1, 2, 3 });
                mismatch = false;
                try { ChartLibrary.LoadLocalPackage(packagePath, new GeoPosition(60, 27)); }
                catch (Exception) { mismatch = true; }
                Verify(mismatch, "corrupt package rejected before activation");
            }
            finally
            {
                // The probe file is removed even when a Verify inside the try throws.
                File.Delete(packagePath);
            }
            // Decimals use the invariant culture so the JSON always has dot separators. Ticks
            // become milliseconds via Stopwatch.Frequency.
            File.WriteAllText(Path.Combine(directory, "spatial-index-result.json"),
                "{\"passed\":" + passed + ",\"catalogueBounds\":" + bounds.Length + ",\"regionalViews\":12,\"leafTests\":" + tests +
                ",\"nodesVisited\":" + nodes + ",\"buildMs\":" + build.Elapsed.TotalMilliseconds.ToString(CultureInfo.InvariantCulture) +
                ",\"indexedQueryMs\":" + (indexedTicks * 1000.0 / Stopwatch.Frequency).ToString(CultureInfo.InvariantCulture) +
                ",\"linearQueryMs\":" + (linearTicks * 1000.0 / Stopwatch.Frequency).ToString(CultureInfo.InvariantCulture) + "}");
            return passed;
        }
    }
}
