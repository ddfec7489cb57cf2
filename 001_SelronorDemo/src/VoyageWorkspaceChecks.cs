/*
 * Runs a fixed sequence of self-checks over render registration, depth gridding, route planning
 * and rounding, route diagnostics, voyage persistence, forecast selection and street-light
 * parsing. It returns the number of passed checks and throws on the first failure. Every
 * expectation goes through the local Check function, which increments the counter n shared by the
 * whole method. Synthetic seabed data accumulates in the shared depthVertices and depthTriangles
 * lists through AddRectangle and is snapshotted by Enc, so the order of Clear and AddRectangle
 * calls decides what each Build or Plan call sees. A temporary SQLite file in the given directory
 * is created and always deleted, and sample forecast files there are parsed only when both are
 * present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selronor.Core;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Invariant coverage for personal voyage and automatic route data.</summary>
    public static class VoyageWorkspaceChecks
    {
        /// <summary>Runs deterministic synthetic checks without network or native chart files.</summary>
        public static int Run(string directory)
        {
            // n counts passed checks and starts from the totals returned by the two other check
            // suites, so the result is the sum of all three.
            int n = 0;
            n += SpatialIndexChecks.Run(directory);
            n += DepthAreaColourChecks.Run();

            // Surface availability is identity-based, so Unity update timing cannot
            // execute one participant twice or leave renderer work disconnected
            // when the remaining presentation script is disabled.
            var renderer = new GameObject("Render registry check");
            // A throwaway GameObject hosts the presentation component only so that it can be
            // registered and removed again.
            var participant = renderer.AddComponent<SpatialMapPresentation>();
            // The same instance is added twice on purpose; the Count filter below must still find
            // exactly one entry.
            RenderParticipants<SpatialMapPresentation>.Add(participant);
            RenderParticipants<SpatialMapPresentation>.Add(participant);
            Check(RenderParticipants<SpatialMapPresentation>.Active.Count(p => p == participant) == 1, "render registry does not duplicate participants");
            // Disabling before Remove mirrors a script shutting down, and Remove must still drop
            // the instance from Active.
            participant.enabled = false;
            RenderParticipants<SpatialMapPresentation>.Remove(participant);
            Check(!RenderParticipants<SpatialMapPresentation>.Active.Contains(participant), "removed renderer is absent from camera registry");
            // DestroyImmediate removes the temporary object at once rather than at the end of a
            // frame, so nothing from the check stays in the scene.
            UnityEngine.Object.DestroyImmediate(renderer);

            // Shared accumulators for synthetic seabed meshes; Enc copies them with ToArray, so a
            // later Clear does not alter an EncData that was already built.
            var depthVertices = new List<ChartDepthVertex>(); var depthTriangles = new List<int>();
            void AddRectangle(float x, float z, float w, float h, float depth = 10f)
            {
                // i is the index of the first of the four new vertices, so the triangle indices
                // refer only to this rectangle; for the second rectangle i is 4 and the triangles
                // are 4,6,5 and 5,6,7.
                int i = depthVertices.Count;
                depthVertices.AddRange(new ChartDepthVertex[] {
                    new ChartDepthVertex{ x=x, z=z, depth=depth }, new ChartDepthVertex{ x=x+w, z=z, depth=depth },
                    new ChartDepthVertex{ x=x, z=z+h, depth=depth }, new ChartDepthVertex{ x=x+w, z=z+h, depth=depth } });
                // The two triangles split the quad along the diagonal from (x+w, z) to (x, z+h)
                // and share vertices i+1 and i+2.
                depthTriangles.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
            }
            // Features and paths are empty, so only the seabed triangles, and the routing data
            // where it is set later, can give depth.
            EncData Enc() => new EncData{ features = Array.Empty<EncFeature>(), paths = Array.Empty<ChartPath>(), seabedVertices = depthVertices.ToArray(), seabedTriangles = depthTriangles.ToArray() };
            AddRectangle(0, 0, 10, 10);
            // One 10 by 10 rectangle at depth 10 fully covers the single cell, whose value at
            // index 0 must equal the source depth.
            Check(RouteSurfaceGrid.Build(Enc(), 0, 0, 1, 1, 10)[0] == 10, "full source triangle union covers cell");
            depthVertices.Clear(); depthTriangles.Clear();
            // Strips at 0..4 and 4.1..10 in x, plus two thin strips at x 4..4.1 covering z 0..4
            // and 4.1..10, leave an uncovered 0.1 by 0.1 square at (4..4.1, 4..4.1), and the cell
            // must then read NaN.
            AddRectangle(0, 0, 4, 10); AddRectangle(4.1f, 0, 5.9f, 10); AddRectangle(4, 0, .1f, 4); AddRectangle(4, 4.1f, .1f, 5.9f);
            Check(double.IsNaN(RouteSurfaceGrid.Build(Enc(), 0, 0, 1, 1, 10)[0]), "subsample-sized coverage hole cannot be routed across");
            // Adding the first rectangle again doubles the covered area over 0..4 without closing
            // the hole, so summed triangle area must not count as full coverage.
            AddRectangle(0, 0, 4, 10);
            Check(double.IsNaN(RouteSurfaceGrid.Build(Enc(), 0, 0, 1, 1, 10)[0]), "overlap area cannot compensate a coverage hole");
            depthVertices.Clear(); depthTriangles.Clear();
            AddRectangle(0, 0, 10, 10);
            // A 5 x 6cm shoal inside one 10-metre routing cell. The source
            // triangle itself must prevail at subcell resolution.
            AddRectangle(3.17f, 4.26f, .05f, .06f, .4f);
            Check(RouteSurfaceGrid.Build(Enc(), 0, 0, 1, 1, 10)[0] < .41,
                "subcell shoal limits depth even between sample locations");
            depthVertices.Clear(); depthTriangles.Clear();
            // A whole cell at depth -1 must read NaN rather than a negative depth.
            AddRectangle(0, 0, 10, 10, -1);
            Check(double.IsNaN(RouteSurfaceGrid.Build(Enc(), 0, 0, 1, 1, 10)[0]),
                "nonpositive source depth is not navigable water");

            // rounded is passed by ref and set by Round when a turn cannot be rounded and needs
            // review; it is reset before each call.
            bool rounded = false;
            // Three points forming one 90 degree corner at (100, 0) with 100-unit legs.
            var sharp = new[] { new Point(0, 0), new Point(100, 0), new Point(100, 100) };
            // A radius of 15 with a clearance predicate that accepts every segment, so the fillet
            // can be used.
            var arc = VoyageRouting.Round(sharp, 15, (a,b) => true, ref rounded);
            // The arc replaces the corner with more than five points while the first X and last Z
            // stay exactly at the original endpoints, and no review flag is raised.
            Check(!rounded && arc.Count > 5 && arc[0].X == 0 && arc.Last().Z == 100, "rounded turns preserve endpoints");
            // The 0.001 margins allow for floating-point error; every point must stay within the
            // 0..100 box spanned by the two legs.
            Check(arc.All(p => p.X >= 0 && p.X <= 100.001 && p.Z >= -.001 && p.Z <= 100), "circular fillet stays inside expected turn quadrant");
            // The predicate rejects every segment, so Round keeps the three original points and
            // raises the review flag.
            rounded = false; var unsafeArc = VoyageRouting.Round(sharp, 15, (a,b) => false, ref rounded);
            Check(rounded && unsafeArc.Count == 3, "unsafe rounded arc retains corner and requires review");
            // A radius of 1000 is far longer than the 100-unit legs, so no fillet fits and the
            // flag must be raised.
            rounded = false; VoyageRouting.Round(sharp, 1000, (a,b) => true, ref rounded);
            Check(rounded, "unachievable vessel turn radius requires review");

            // A 1000 by 1000 square at depth 10 is the deep-water base for most of the Plan checks
            // below.
            depthVertices.Clear(); depthTriangles.Clear(); AddRectangle(0, 0, 1000, 1000, 10);
            var deep = Enc();
            // Plan must refuse vessels that are not confirmed; the flag is cleared briefly further
            // down to check that.
            var planningVessel = new PlanningVessel { confirmed = true };
            // Geographic origin shared by every Plan call and by WaterwayPointAt.
            var origin = new GeoPosition(60, 26);
            // Start and end lie on the diagonal of the deep square, 600 units apart on each axis.
            var startWorld = new Vector3(200, 0, 200); var endWorld = new Vector3(800, 0, 800);
            // With nothing in the way, the direct preference must return only the two endpoints.
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f,
                    RoutePreference.Direct).Points.Count == 2, "direct deep-water route remains direct");
            // The 140 by 140 island spans 430..570 on both axes and straddles the straight
            // diagonal through (500, 500).
            var islandMask = Land(430, 430, 140, 140);
            // The 0.01-wide square at (501.23, 502.34) lies inside the queried square near (500,
            // 500), while the island, ending at 570, is clear of the one at (600, 600); both have
            // elevation -2 from Land.
            Check(Land(501.23f, 502.34f, .01f, .01f).IntersectsSquare(500, 500, 20)
                && !islandMask.IntersectsSquare(600, 600, 20),
                "exact land intersection finds tiny triangles between sample locations and rejects separated footprints");
            var landAware = VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f,
                RoutePreference.Direct, landMask: islandMask);
            // TryHeight returning false means a route point is off the mask, so every point must
            // avoid the island and more than two points show a detour.
            Check(landAware.Points.Count > 2 && landAware.Points.All(p => !islandMask.TryHeight(p.x, p.z, out _)),
                "MML land mask forces a detour even over deep ENC triangles and below-zero land elevation");

            // The land path has three points and does not return to its first point, unlike the
            // closed island outline used further down.
            var withLand = deep;
            withLand.paths = new[] { new ChartPath {
                kind = "LNDARE",
                points = new[] { new ChartPoint{ x=100, z=100 }, new ChartPoint{ x=900, z=100 }, new ChartPoint{ x=900, z=900 } } } };
            var mainLand = VoyageRouting.Plan(withLand, null, origin, startWorld, endWorld, planningVessel, .5f,
                RoutePreference.Direct);
            // An open land boundary must not be closed into a triangle across the route, so the
            // plan must not need review.
            Check(!mainLand.NeedsReview, "clipped open display boundary is not closed into a false land polygon");
            withLand.paths = Array.Empty<ChartPath>();
            // Routing data reuses the display triangles but at depth 3, so a result of 3 proves
            // that it overrides the display seabed depth of 10.
            var source = new EncRoutingData {
                version = 1,
                depthVertices = depthVertices.Select(v => new ChartDepthVertex{ x=v.x, z=v.z, depth=3 }).ToArray(),
                depthTriangles = depthTriangles.ToArray(),
                landVertices = Array.Empty<LandVertex>(), landTriangles = Array.Empty<int>(),
                barriers = Array.Empty<EncRoutingBarrier>(), minX = 0, minZ = 0, maxX = 1000, maxZ = 1000
            };
            deep.routing = source;
            // A 2 by 2 grid starting at (200, 200) must give 3 in all four cells.
            Check(RouteSurfaceGrid.Build(deep, 200, 200, 2, 2, 20).All(d => d == 3),
                "original S-57 DRVAL1 area depth takes precedence over interpolated display seabed");
            // The end point (1100, 250) lies beyond maxX 1000 and inside a land square spanning
            // 1050..1150 by 200..300.
            var outsideCoverage = VoyageRouting.Plan(deep, null, origin, startWorld, new Vector3(1100, 0, 250), planningVessel, .5f,
                RoutePreference.Direct, landMask: Land(1050, 200, 100, 100));
            Check(outsideCoverage.Points.Count == 0 && outsideCoverage.SearchFailed,
                "land endpoint outside S-57 coverage yields no route");
            // Clearing the routing data returns later plans to display seabed only.
            deep.routing = null;

            // Route explicitly through a land strip. Repeated search
            // expansion may be needed before a water detour is found.
            depthVertices.Clear(); depthTriangles.Clear(); AddRectangle(0, 0, 10000, 12000, 10);
            var widened = Enc();
            widened.routing = new EncRoutingData { version = 1, depthVertices = depthVertices.ToArray(),
                depthTriangles = depthTriangles.ToArray(),
                landVertices = new[] { new LandVertex{ x=4500, z=0 }, new LandVertex{ x=5500, z=0 },
                    new LandVertex{ x=4500, z=8000 }, new LandVertex{ x=5500, z=8000 } },
                landTriangles = new[] { 0, 2, 1, 1, 2, 3 },
                barriers = Array.Empty<EncRoutingBarrier>(), minX=0, minZ=0, maxX=10000, maxZ=12000 };
            var widenedResult = VoyageRouting.Plan(widened, null, origin, new Vector3(3000, 0, 4000), new Vector3(7000, 0, 4000),
                planningVessel, .5f, RoutePreference.Direct);
            // The only water path goes around the strip's end, so some point must have z above
            // 8000, more than one search attempt must be used, and no Land issue may remain.
            Check(widenedResult.SearchAttempts >= 2 && widenedResult.Points.Any(p => p.z > 8000)
                && !widenedResult.Issues.Any(i => (i.problems & RouteProblem.Land) != 0),
                "expanded S-57 area search finds a water detour beyond the original search bounds before diagnostic land crossing");

            // A contiguous strip of unknown seabed must receive a diagnostic
            // detour even though it is short enough for an attempt.
            var coverage = Enumerable.Repeat(0d, 10000).ToArray();
            var coverageProblems = new RouteProblem[coverage.Length];
            for (int wx = 20; wx < 80; wx++) {
                for (int wz = 45; wz < 55; wz++) { coverage[wx * 100 + wz] = double.NaN; coverageProblems[wx * 100 + wz] = RouteProblem.Land; }
            }
            var uncertainDepth = new DepthGrid(100, 100, 20, coverage);
            var uncertainVessel = new Selronor.Core.VesselProfile("uncertain", 9, 3, 1, .5, 10);
            var uncertainPath = RouteDiagnostics.Propose(uncertainDepth, uncertainVessel, coverageProblems,
                new Point(500, 1000), new Point(1500, 1000));
            // Because all depth outside the block is 0, the check also expects at least one Depth
            // issue while no Land issue may appear, and the path must stay under 20 points.
            var uncertainIssues = RouteDiagnostics.Analyze(uncertainPath, uncertainDepth, uncertainVessel, coverageProblems);
            Check(uncertainPath.Count > 2 && uncertainPath.Count < 20
                && uncertainIssues.All(i => (i.problems & RouteProblem.Land) == 0)
                && uncertainIssues.Any(i => (i.problems & RouteProblem.Depth) != 0),
                "uncertain-depth diagnostic proposal detours around island with full vessel clearance and a small waypoint count");

            // A longer explicit water corridor is safer than a short
            // unknown-depth bypass over the bridge.
            var unknown = Enumerable.Repeat(10d, 10000).ToArray();
            var unknownProblems = new RouteProblem[unknown.Length];
            for (int wx = 5; wx < 95; wx++) { unknown[wx * 100 + 50] = double.NaN; unknownProblems[wx * 100 + 50] = RouteProblem.Bridge; }
            for (int corner=0; corner<5; corner++) for(int cz=0;cz<100;cz++){ unknown[corner*100+cz] = double.NaN; unknownProblems[corner*100+cz] = RouteProblem.Coverage; }
            var wetDepth = new DepthGrid(100, 100, 20, unknown);
            var bridgePath = RouteDiagnostics.Propose(wetDepth, uncertainVessel, unknownProblems,
                new Point(500, 1000), new Point(1500, 1000));
            // The proposal must take the longer open-water gap rather than cross any Bridge cell.
            Check(RouteDiagnostics.Analyze(bridgePath, wetDepth, uncertainVessel, unknownProblems)
                .All(i => (i.problems & RouteProblem.Bridge) == 0),
                "diagnostic water detour wins over a shorter unknown bridge crossing irrespective of numeric penalties");
            // Depth is 0 everywhere, so the whole segment has one constant problem; SplitProblems
            // with step 25 must keep just the two endpoints.
            var constantDepth = new DepthGrid(100, 100, 20, Enumerable.Repeat(0d, 10000).ToArray());
            Check(RouteDiagnostics.SplitProblems(new[] { new Point(200,200), new Point(1500,1500) },
                    constantDepth, uncertainVessel, new RouteProblem[10000], 25).Count == 2,
                "constant depth problem does not create a waypoint every 25 metres");

            // The fixed manual/search expansion is diagnostic, not a licence to
            // cut corners by crossing explicit land polygons.
            var manual = VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f,
                RoutePreference.Direct, manualWaypoints: new[] { startWorld, endWorld }, landMask: islandMask);
            Check(manual.Points.Count == 0 && manual.SearchFailed, "manual land crossing is rejected rather than offered for approval");
            // A land strip 140 wide spanning the full 0..1000 height cuts the square in two, so no
            // water path exists.
            var barrier = VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f,
                RoutePreference.Direct, landMask: Land(430, 0, 140, 1000));
            Check(barrier.Points.Count == 0 && barrier.SearchFailed, "impassable land barrier never produces a land crossing or unknown-water bypass");
            // The end point (500, 500) lies inside the island.
            var endpointOnLand = VoyageRouting.Plan(deep, null, origin, startWorld, new Vector3(500, 0, 500),
                planningVessel, .5f, RoutePreference.Direct, landMask: islandMask);
            Check(endpointOnLand.Points.Count == 0 && endpointOnLand.SearchFailed,
                "land endpoint yields no route and an actionable error");
            planningVessel.confirmed = false;
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.Direct).Points.Count == 0,
                "unconfirmed vessel cannot auto-route");
            planningVessel.confirmed = true;
            // No conditions are given, so the calmest preference must produce no route.
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.Calmest).Points.Count == 0,
                "calmest route refuses unknown weather");
            // The deep data has no coastline paths here, so shore and island preferences must
            // produce no route instead of falling back to direct.
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.FollowShore).Points.Count == 0,
                "shore preference reports missing shoreline");
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.Islands).Points.Count == 0,
                "island preference reports missing islands");

            // One approved fairway line at local z 300 from x 180 to 820, converted to latitude
            // and longitude, north of the straight route at z 200.
            var fairways = new WaterwayBundle { layers = new[] { new WaterwayDataset { key = "fairways", features = new[] { new WaterwayFeature { fairway = new FairwayChartData { hasDepth = true, approved = true, designDraft = 3 }, paths = new[] { new WaterwayPath { points = new[] { WaterwayPointAt(180,300), WaterwayPointAt(820,300) } } } } } } } };
            var prefersFairway = VoyageRouting.Plan(deep, fairways, origin, startWorld, new Vector3(800, 0, 200), planningVessel, .5f,
                RoutePreference.PreferFairways);
            // A route bending above z 275 shows it was drawn toward the fairway.
            Check(prefersFairway.Points.Count > 2 && prefersFairway.Points.Max(p => p.z) > 275,
                "suitable fairway preference changes route toward approved navigable channel");
            // An approved fairway area 400..600 by 150..250, built from two triangles, covers the
            // straight line from (200, 200) to (800, 200).
            var blockingFairways = new WaterwayBundle { layers = new[] { new WaterwayDataset { key = "areas", features = new[] { new WaterwayFeature {
                fairway = new FairwayChartData { hasDepth=true, approved=true, designDraft=3, vertices=new[] { WaterwayPointAt(400,150), WaterwayPointAt(600,150), WaterwayPointAt(400,250), WaterwayPointAt(600,250) }, triangles=new[]{0,1,2,1,3,2} } } } } } };
            var avoided = VoyageRouting.Plan(deep, blockingFairways, origin, startWorld, new Vector3(800, 0, 200), planningVessel, .5f,
                RoutePreference.AvoidFairways);
            // Minimum 50 m turning may place a necessary waypoint just outside
            // the source X interval, but never inside the approved Z band.
            var avoidedSamples = Enumerable.Range(1, Math.Max(0, avoided.Points.Count - 1))
                .SelectMany(i => Enumerable.Range(0, 201).Select(j => Vector3.Lerp(avoided.Points[i-1], avoided.Points[i], j/200f))).ToArray();
            // The x window 410..590 leaves 10 units of slack at each edge for turning, and inside
            // it every sample must lie outside the z band 150..250.
            Check(avoided.Points.Count > 2 && avoidedSamples.Any(p => p.x > 410 && p.x < 590)
                && avoidedSamples.Where(p => p.x > 410 && p.x < 590).All(p => p.z < 150 || p.z > 250),
                "fairway avoidance routes outside source area width rather than just centreline");
            // No map/preference combination may silently become ordinary direct.
            var coastline = deep; coastline.paths = new[] { new ChartPath { kind = "COALNE", points = new[] { new ChartPoint{x=0,z=50}, new ChartPoint{x=1000,z=50} } } };
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.FollowShore).Points.Count > 2, "shore preference routes with known coastline");
            var islandLand = deep; islandLand.paths = new[] { new ChartPath { kind = "LNDARE", points = new[] { new ChartPoint{x=430,z=430}, new ChartPoint{x=570,z=430}, new ChartPoint{x=570,z=570}, new ChartPoint{x=430,z=570}, new ChartPoint{x=430,z=430} } } };
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.Islands).Points.Count > 2, "island scenery route avoids island land polygon");
            // Known wind at the same lat and lon as the origin, valid now.
            var forecast = new RoutingConditions { known = true, lat = 60, lon = 26, windSpeed = 8, windFrom = 30,
                validUtc = DateTime.UtcNow.Ticks };
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f, RoutePreference.Calmest, conditions: forecast).Points.Count > 2, "calmest route operates with fresh local forecast and source shore geometry");
            // A weather report at a different point must never influence the
            // selected location, no matter how recent it is.
            Check(VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f,
                    RoutePreference.Calmest,
                    conditions: new RoutingConditions { known = true, lat = 50, lon = 20,
                        validUtc = DateTime.UtcNow.Ticks }).Points.Count == 0,
                "forecast from another region cannot drive calmest-route cost");

            // Clearing the paths removes coastline and land lines before the hazard and smoothing
            // checks.
            deep.paths = Array.Empty<ChartPath>();
            // A hidden own hazard still marks the proposal for review.
            var manualRough = VoyageRouting.Plan(deep, null, origin, startWorld, endWorld, planningVessel, .5f,
                RoutePreference.Direct, new[] { new Vector3(200, 100, 200) });
            // The point passed after the preference must yield a detour, a Hazard issue and a
            // review mark.
            Check(manualRough.Points.Count > 2 && manualRough.NeedsReview && manualRough.Issues.Any(i => (i.problems & RouteProblem.Hazard) != 0),
                "hidden own hazard creates a marked proposal and blocks approval");
            // Three manual waypoints form an L with its corner at (800, 200).
            var points = new[] { new Vector3(200, 0, 200), new Vector3(800, 0, 200), new Vector3(800, 0, 800) };
            var smoothed = VoyageRouting.Plan(deep, null, origin, points[0], points[2], planningVessel, .5f, RoutePreference.Direct,
                manualWaypoints: points);
            // A point with x above 780 and z below 230 shows the rounded path still passes near
            // the middle waypoint.
            Check(smoothed.Points.Count > 5 && smoothed.Points.Any(p => p.x > 780 && p.z < 230), "manual smoothing preserves intermediate turn instead of replanning endpoints");

            // Partial known depth must be marked as uncertain, not silently
            // treated as seamlessly navigable across its nodata boundary.
            var mixed = Enumerable.Repeat(10d, 400).ToArray();
            var mixedProblems = new RouteProblem[400];
            for (int wx = 0; wx < 20; wx++) { mixed[wx * 20 + 10] = double.NaN; mixedProblems[wx * 20 + 10] = RouteProblem.Coverage; }
            var mixedDepth = new DepthGrid(20, 20, 10, mixed);
            var vessel = new Selronor.Core.VesselProfile("large-boat", 9, 3, 1, .5, 1);
            var mixedIssues = RouteDiagnostics.Analyze(new[] { new Point(50, 100), new Point(150, 100) },
                mixedDepth, vessel, mixedProblems);
            // The first issue must carry the Coverage flag and a message containing the expected
            // word.
            Check(mixedIssues.Count > 0 && (mixedIssues[0].problems & RouteProblem.Coverage) != 0
                && mixedIssues[0].message.Contains("puuttuu"), "unknown source coverage has its own actionable diagnostic");
            // A short segment away from the NaN line must produce no issues.
            Check(RouteDiagnostics.Analyze(new[] { new Point(30, 30), new Point(60, 30) }, mixedDepth, vessel, mixedProblems).Count == 0,
                "unaffected route portions remain unmarked");

            // Route references, derived diagnostics and generic personal
            // objects must survive independently while freeform annotations
            // remain inert literal database values.
            var badPlan = new VoyagePlan { points = { new VoyagePoint { lat=60, lon=26 } },
                issues = { new RouteIssue { firstSegment=0, lastSegment=0, problems=RouteProblem.Land,
                    message="invalid" } } };
            bool badIssueRejected = false;
            try { VoyageStore.Validate(badPlan); }
            catch (InvalidDataException) { badIssueRejected = true; }
            Check(badIssueRejected, "import rejects issue references outside route segments");
            // Two points give a single segment 0 that the issue can validly reference.
            var ready = new VoyagePlan { automatic = true, landChecked = true, validationVersion = 1,
                needsReview = true,
                points = { new VoyagePoint{ lat=60, lon=26 }, new VoyagePoint{ lat=60.01, lon=26.01 } },
                issues = { new RouteIssue { firstSegment=0, lastSegment=0,
                    problems=RouteProblem.Depth, message="Matala vesi" } } };
            // An issue that is not accepted keeps the route from being ready.
            Check(!VoyageController.ReadyRoute(ready), "open route problem prevents guidance");
            // The "o" format writes a round-trip ISO 8601 UTC timestamp.
            ready.issues[0].accepted = true; ready.issues[0].acceptedUtc = DateTime.UtcNow.ToString("o");
            Check(VoyageController.ReadyRoute(ready) && !VoyageController.CheckedRoute(ready),
                "manual acceptance enables guidance without claiming physical route check passed");
            // A Land issue must block readiness even while accepted.
            ready.issues[0].problems = RouteProblem.Land;
            Check(!VoyageController.ReadyRoute(ready), "even an accepted legacy land issue never enables guidance");
            ready.issues[0].problems = RouteProblem.Depth;
            // A validationVersion of 0 must make earlier acceptances count for nothing.
            ready.validationVersion = 0;
            Check(!VoyageController.ReadyRoute(ready), "stale calculation cannot be approved by old acknowledgements");
            ready.validationVersion = 1;
            // An accepted issue with an empty timestamp must fail validation.
            ready.issues[0].acceptedUtc = "";
            bool noTimestamp = false;
            try { VoyageStore.Validate(ready); }
            catch (InvalidDataException) { noTimestamp = true; }
            Check(noTimestamp, "accepted problem requires a real UTC acknowledgement timestamp");

            // A Guid in "N" format gives 32 hex digits with no hyphens, so each run uses its own
            // database file.
            string voyage = Path.Combine(directory, "own-workspace-" + Guid.NewGuid().ToString("N") + ".sqlite");
            string planId;
            try {
                // The first store writes data and is disposed, so the second using block reads it
                // from a freshly opened database.
                using (var store = new VoyageStore(voyage)) {
                    var plan = new VoyagePlan { name="Satama Åäö", showInBackground=true,
                        vessel=planningVessel, preference=RoutePreference.Islands,
                        appearance=new RouteAppearance { width=7, pointShape=4, aboveWater=5, visible=false },
                        points={ new VoyagePoint{lat=60.4, lon=26.9}, new VoyagePoint{lat=60.41, lon=26.91} },
                        issues={ new RouteIssue { firstSegment=0,lastSegment=0, problems=RouteProblem.Depth,
                        message="Liian matala • 1,2 m", accepted=true,
                        acceptedUtc=DateTime.UtcNow.ToString("o") } } };
                    planId = plan.id; store.Save(plan);
                    // The note text contains SQL-like characters and must come back identical.
                    var item = new OwnMapItem { name="Oma kari", kind="shoal", lat=60.41, lon=26.91,
                        text="Muistiinpano '); DELETE FROM voyages; --", routeId=planId, visible=false,
                        radius=37 };
                    store.SaveItem(item);
                    Check(store.LoadItems().Single().text == item.text, "own annotations store unicode and SQL-like text literally");
                    bool rejected = false;
                    // The import contains a route and an item with latitude 999; any exception
                    // counts as rejection.
                    try { store.Import(new PersonalNavigationDocument {
                        routes=new List<VoyagePlan>{new VoyagePlan{name="ei saa jäädä kantaan"}},
                        items=new List<OwnMapItem>{ new OwnMapItem{lat=999} } }, null, null); }
                    catch { rejected = true; }
                    // One plan in the metadata afterwards shows the route from the failed import
                    // was not stored either.
                    Check(rejected && store.ListMetadata().Count == 1, "invalid import leaves database unchanged");
                }
                using (var store = new VoyageStore(voyage)) {
                    // planId was captured before saving, so the same plan can be reloaded after
                    // reopening.
                    var restored = store.Get(planId);
                    Check(restored.issues[0].accepted && !string.IsNullOrEmpty(restored.issues[0].acceptedUtc),
                        "problem acknowledgement and UTC timestamp survive SQLite restart");
                    Check(restored.issues.Count == 1 && restored.issues[0].message == "Liian matala • 1,2 m"
                        && restored.issues[0].lastSegment == 0, "route diagnostics survive SQLite restart");
                    Check(store.ListMetadata().Single().showInBackground, "saved-route visibility metadata survives restart without loading geometry");
                    Check(restored.appearance.width == 7 && !restored.appearance.visible
                        && restored.appearance.pointShape == 4
                        && restored.preference == RoutePreference.Islands
                        && restored.vessel.turnRadius == 15, "route style, preference and vessel survive restart");
                    Check(store.LoadItems().Single().radius == 37 && !store.LoadItems().Single().visible,
                        "hidden own hazard radius survives restart");
                    // Deleting the single item and the plan must leave no records of either kind.
                    store.DeleteItem(store.LoadItems()[0].id);
                    store.DeletePlan(planId);
                    Check(store.LoadItems().Count == 0 && store.ListMetadata().Count == 0,
                        "delete affects only requested personal records");
                }
            } finally {
                // SQLite may leave -wal and -shm files beside the database; finally removes all
                // three even when a check throws.
                foreach (string suffix in new[] { "", "-wal", "-shm" }) {
                    if (File.Exists(voyage + suffix)) { File.Delete(voyage + suffix); }
                }
            }

            // Both sample files are optional; without them these checks are skipped and n is
            // lower.
            string enhanced = Path.Combine(directory, "fmi-weather-sample.xml"), ocean = Path.Combine(directory, "met-ocean-sample.json");
            if (File.Exists(enhanced) && File.Exists(ocean)) {
                var data = new ForecastPoint();
                NavigationEnvironment.ParseFmi(File.ReadAllText(enhanced), data);
                Check(data.frames.Count > 20 && data.frames.Any(f => f.weather && f.cloudKnown),
                    "real FMI forecast parses speed, direction and cloud fraction");
                NavigationEnvironment.ParseOcean(File.ReadAllText(ocean), data);
                Check(data.frames.Any(f => f.current && f.waves) &&
                      Math.Abs(data.modelLat - 60.4594) < .01,
                    "real MET Norway forecast retains current and actual model grid point");
            }

            // A fixed UTC instant keeps the selection checks independent of the clock.
            var now = new DateTime(2026, 10, 15, 10, 20, 0, DateTimeKind.Utc);
            // A current frame 20 minutes before the instant and a weather frame 40 minutes after
            // it.
            var point = new ForecastPoint { frames = new List<ForecastFrame> {
                new ForecastFrame { utc=now.AddMinutes(-20).Ticks, current=true, currentSpeed=0,
                    currentTo=90 },
                new ForecastFrame { utc=now.AddMinutes(40).Ticks, weather=true, cloudKnown=true,
                    cloud=.7f, windFrom=180, windSpeed=5 }
            } };
            // Weather is forty minutes ahead, currents are twenty minutes old.
            // Both remain usable and keep independent timestamps.
            var selected = NavigationEnvironment.Select(point, now);
            Check(selected.weather && selected.cloudKnown && selected.current && selected.currentSpeed == 0
                  && selected.currentUtc != selected.windUtc, "different provider hours retain nearest values and independent actual timestamps");
            // Three days later, no frame is near enough, so Select must return null.
            Check(NavigationEnvironment.Select(point, now.AddDays(3)) == null,
                "expired or out-of-range forecast does not become a current condition");

            // Solar position at the equator and prime meridian at noon and midnight UTC; y is
            // expected to be the altitude in degrees.
            var noon = NavigationEnvironment.Solar(new DateTime(2026, 3, 20, 12, 0, 0, DateTimeKind.Utc), 0, 0);
            var midnight = NavigationEnvironment.Solar(new DateTime(2026, 3, 20, 0, 0, 0, DateTimeKind.Utc), 0, 0);
            // At the equinox the sun must be within 5 degrees of the zenith at noon and of the
            // nadir at midnight.
            Check(noon.y > 85 && midnight.y < -85, "solar altitude follows UTC and equinox geometry");
            // Three nodes: a lamp tagged with height 8, a lamp without a height, and a node tagged
            // as a stop without an id.
            var lights = StreetLighting.Parse("{\"elements\":[{\"type\":\"node\",\"id\":12,\"lat\":60.4,\"lon\":26.9,\"tags\":{\"highway\":\"street_lamp\",\"height\":\"8\"}},{\"type\":\"node\",\"id\":13,\"lat\":60.41,\"lon\":26.91,\"tags\":{\"highway\":\"street_lamp\"}},{\"type\":\"node\",\"lat\":60.4,\"lon\":26.9,\"tags\":{\"highway\":\"stop\"}}]}");
            // Only the two lamp nodes may be parsed; the first has a measured height of 8 and the
            // second is flagged as estimated.
            Check(lights.Count == 2 && lights[0].height == 8 && lights[0].measuredHeight
                  && !lights[1].measuredHeight, "streetlights use actual tagged nodes and flag estimated heights");
            // Local functions follow the return; C# allows them there and they still see n and
            // origin.
            return n;
            void Check(bool value, string name)
            {
                // Throws on the first failed expectation, so n counts only checks that ran before
                // it.
                if (!value) { throw new Exception("Navigation workspace: " + name); }
                n++;
            }

            // Builds a rectangular land mask from two triangles at elevation -2, showing that land
            // below zero still blocks routes.
            LandSurfaceGeometry Land(float x, float z, float w, float h) => new LandSurfaceGeometry(new[] {
                new LandVertex{ x=x, z=z, elevation=-2 }, new LandVertex{ x=x+w, z=z, elevation=-2 },
                new LandVertex{ x=x, z=z+h, elevation=-2 }, new LandVertex{ x=x+w, z=z+h, elevation=-2 } },
                new[] { 0, 2, 1, 1, 2, 3 }, 1, false);

            WaterwayPoint WaterwayPointAt(float x, float z)
            {
                // Distance is sqrt(x² + z²) and the bearing is atan2(x, z) in degrees, so +z is
                // bearing 0 and +x is 90; for (180, 300) that is about 349.9 units at about 31.0
                // degrees.
                var position = OpenCpnGeodesy.TravelWorld(origin, Math.Sqrt(x * x + z * z), Math.Atan2(x, z) * 180 / Math.PI);
                return new WaterwayPoint { lat = position.Latitude, lon = position.Longitude };
            }
        }
    }
}
