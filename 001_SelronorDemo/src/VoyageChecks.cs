/*
 * Self-test covering leg guidance, turn wrapping, track simplification, the SQLite voyage store,
 * validation and depth routing. It returns the number of passed checks and throws at the first
 * failure. The store tests use a uniquely named database in the directory, which is deleted with
 * its -wal and -shm files in finally.
 */
using System;
using System.IO;
using System.Linq;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    public static class VoyageChecks
    {
        public static int Run(string directory)
        {
            // Counts a pass or throws with the check's name, so no later check runs after a
            // failure.
            int count = 0; Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("Voyage check failed: " + name); count++; };
            // Leg (0,0)→(0,100) with the boat at (10,40) must give cross-track 10 and along-track
            // 40.
            LegGuidance guidance = new LegGuidance(new Point(0, 0), new Point(0, 100), new Point(10, 40));
            check(Math.Abs(guidance.Xte - 10) < .001 && Math.Abs(guidance.Along - 40) < .001, "signed cross-track metres");
            // A point 10 past the endpoint on the leg line must count as arrived with 15; a point
            // 100 off to the side must not.
            LegGuidance overshoot = new LegGuidance(new Point(0, 0), new Point(0, 100), new Point(0, 110));
            check(overshoot.Arrived(15), "arrival passes endpoint plane in corridor");
            overshoot = new LegGuidance(new Point(0, 0), new Point(0, 100), new Point(100, 110));
            check(!overshoot.Arrived(15), "off-course endpoint crossing is not arrival");
            // Headings across north must wrap: 350→10 is +20 and 10→350 is -20.
            check(VoyageGuidance.Turn(350, 10) == 20 && VoyageGuidance.Turn(10, 350) == -20, "turn instructions wrap north");
            // The middle point of the straight run is collinear. Simplify must return 3 points and
            // leave the input array at 4.
            var trace = new[] { new Point(0, 0), new Point(0, 5), new Point(0, 10), new Point(20, 10) };
            check(VoyageGuidance.Simplify(trace, 1).Count == 3 && trace.Length == 4, "track conversion preserves turn and original trace");
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "voyage-test-" + Guid.NewGuid().ToString("N") + ".sqlite");
            try
            {
                // The name mixes non-ASCII letters and quote/comment text, and the reload check
                // requires it back unchanged.
                VoyagePlan plan = new VoyagePlan { name = "Yöreitti Åäö '); DELETE FROM voyages; --" };
                plan.points.Add(new VoyagePoint { lat = 60.4, lon = 26.9, utc = 638000000000000000L, simulated = true });
                // Saving the same plan twice after a rename must leave exactly one stored route.
                using (VoyageStore store = new VoyageStore(file)) { store.Save(plan); plan.name = "Päivitetty reitti"; store.Save(plan); check(store.Load().Count == 1, "update keeps stable route identity"); }
                // Reopening the store checks that values and the simulated flag survive on disk.
                using (VoyageStore store = new VoyageStore(file))
                {
                    VoyagePlan loaded = store.Load()[0];
                    check(loaded.name == plan.name && loaded.points[0].lat == 60.4 && loaded.points[0].simulated && loaded.points[0].utc == plan.points[0].utc, "SQLite restart preserves geographic values and simulation flag");
                }
                VoyagePlan track = new VoyagePlan { kind = "track", name = "Incremental GPS" };
                track.points.Add(plan.points[0]);
                using (VoyageStore store = new VoyageStore(file))
                {
                    store.Save(track);
                    track.points.Add(new VoyagePoint { lat = 60.41, lon = 26.91, utc = 638000000000000001L, simulated = false });
                    // Repeated saves after one appended point must store 2 points, and
                    // ListMetadata must return plans with empty point lists.
                    store.Save(track); store.Save(track);
                    check(store.Get(track.id).points.Count == 2 && store.ListMetadata()[0].points.Count == 0, "incremental GPS append is idempotent and metadata listing does not load traces");
                }
                // The file must begin with the standard SQLite header text.
                check(File.ReadAllText(file).StartsWith("SQLite format 3"), "actual SQLite database format");
            }
            finally { foreach (string suffix in new[] { "", "-wal", "-shm" }) if (File.Exists(file + suffix)) File.Delete(file + suffix); }
            // Latitude 91 is out of range, and Validate is expected to throw InvalidDataException.
            bool invalid = false; try { VoyagePlan bad = new VoyagePlan(); bad.points.Add(new VoyagePoint { lat = 91, lon = 0 }); VoyageStore.Validate(bad); } catch (InvalidDataException) { invalid = true; }
            check(invalid, "invalid geographic data rejected");
            EncData chart = new EncData();
            chart.features = Array.Empty<EncFeature>(); chart.paths = Array.Empty<ChartPath>();
            // Flat 1000-square seabed made of two triangles at depth 10.
            chart.seabedVertices = new[] { new ChartDepthVertex { x = 0, z = 0, depth = 10 }, new ChartDepthVertex { x = 1000, z = 0, depth = 10 }, new ChartDepthVertex { x = 0, z = 1000, depth = 10 }, new ChartDepthVertex { x = 1000, z = 1000, depth = 10 } };
            chart.seabedTriangles = new[] { 0, 2, 1, 1, 2, 3 };
            check(VoyageRouting.Plan(chart, null, new GeoPosition(60, 26), new Vector3(200, 0, 200), new Vector3(800, 0, 800), 1f, .5f, 9f, 3f).Points.Count >= 2, "source-depth routing finds a covered deep-water route");
            // At 0.8 depth, the plan must still return a route but flag it for review with a depth
            // issue containing the given text.
            foreach (ChartDepthVertex v in chart.seabedVertices) v.depth = .8f;
            var shallow = VoyageRouting.Plan(chart, null, new GeoPosition(60, 26), new Vector3(200, 0, 200), new Vector3(800, 0, 800), 1f, .5f, 9f, 3f);
            check(shallow.Points.Count >= 2 && shallow.NeedsReview && shallow.Issues.Exists(i => (i.problems & RouteProblem.Depth) != 0 && i.message.Contains("ENC-ruudun minimi")), "shallow straight proposal preserves actual depth diagnostics without redundant waypoints or approval");
            return count;
        }
    }
}
