/*
 * Runs a fixed series of self-checks against EngineeredRoads.Build, EngineeredRoads.DisplayLine
 * and RoadVerticalProfile.Fit, using small synthetic roads and one synthetic terrain. It stops
 * with an exception at the first failed check and otherwise returns how many checks passed. The
 * Build checks share one terrain and the Path and Link factories. Later checks reuse earlier
 * results: the deck vertex count of bridgeOnly slices the connected build, and sawtooth is changed
 * after its first checks.
 */
using System;
using System.Linq;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Verification
{
    public static class RoadEngineeringChecks
    {
        public static int Run()
        {
            // Pass throws with the check's name, so a run never continues past a failure; a
            // complete run returns 25, one per Pass call.
            int passed = 0;
            void Pass(bool ok, string name)
            {
                if (!ok) throw new Exception("Engineered road: " + name);
                passed++;
            }

            // A 6-wide straight road along z = 20 from x = 2 to x = 78, all at elevation 0, with
            // level written into the SILTA_ALIK attribute and LINKKITYYP fixed at 3.
            LandPath Path(int level) => new() { width = 6f, attributes = "{\"SILTA_ALIK\":" + level + ",\"LINKKITYYP\":3}",
                points = new[] { new LandVertex { x = 2, z = 20, elevation = 0 }, new LandVertex { x = 40, z = 20, elevation = 0 }, new LandVertex { x = 78, z = 20, elevation = 0 } } };
            // An 80 by 40 square whose corners have the default elevation and whose centre vertex
            // (40, 20) sits at 4; the index list fans four triangles round that centre, so Path
            // crosses the crest at x = 40.
            var verts = new[] { new LandVertex { x = 0, z = 0 }, new LandVertex { x = 80, z = 0 }, new LandVertex { x = 80, z = 40 }, new LandVertex { x = 0, z = 40 }, new LandVertex { x = 40, z = 20, elevation = 4 } };
            var terrain = new LandSurfaceGeometry(verts, new[] { 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0 }, 3, false);

            var groundPath = Path(0);
            var ground = EngineeredRoads.Build(new[] { groundPath }, terrain, 3f);
            Pass(ground.Deck.Vertices.Count > 6 && ground.Earthworks.Vertices.Count > 0, "road has a continuous engineered deck and supporting earthworks");
            bool level = true;
            // Steps six deck vertices at a time and treats vertices i and i + 2 of each group as
            // lying across the road from each other.
            for (int i = 0; i < ground.Deck.Vertices.Count; i += 6) level &= Math.Abs(ground.Deck.Vertices[i].y - ground.Deck.Vertices[i + 2].y) < .001;
            Pass(level, "each road cross section is level");
            bool clean = true;
            for (int tri = 0; tri < ground.Deck.Vertices.Count; tri += 3)
            {
                Vector3 c = (ground.Deck.Vertices[tri] + ground.Deck.Vertices[tri + 1] + ground.Deck.Vertices[tri + 2]) / 3f;
                // Only triangle centroids that TryHeight places over terrain are tested; each must
                // be at least 0.18 above the ground, with 0.002 of slack.
                if (terrain.TryHeight(c.x, c.z, out float ground0)) clean &= c.y >= ground0 + .18f - .002;
            }
            Pass(clean, "whole road width clears an interior terrain crest");

            var bridgeOnly = EngineeredRoads.Build(new[] { Path(1) }, terrain, 3f);
            Pass(bridgeOnly.Bridges == 1 && bridgeOnly.Earthworks.Vertices.Count == 0, "bridge span is not filled with an embankment");
            var underOnly = EngineeredRoads.Build(new[] { Path(-1) }, terrain, 3f);
            // Although the terrain rises to 4 under the middle of the road, every deck vertex must
            // stay below 1.
            Pass(underOnly.Underpasses == 1 && underOnly.Deck.Vertices.Count > 0 && underOnly.Deck.Vertices.All(v => v.y < 1f), "open underpass keeps source elevation instead of following the upper terrain");
            var separateLevels = EngineeredRoads.Build(new[] { Path(1), Path(-1) }, terrain, 3f);
            // Both paths have identical points, so one deck vertex below 1 and another above 12
            // show they were built separately.
            Pass(separateLevels.Deck.Vertices.Any(v => v.y < 1f) && separateLevels.Deck.Vertices.Any(v => v.y > 12f),
                "bridge and underpass remain separate even when source endpoint XYZ matches");

            bool graded = true;
            for (int i = 0; i < ground.Deck.Vertices.Count; i += 6)
            {
                Vector3 a = ground.Deck.Vertices[i], b = ground.Deck.Vertices[i + 1];
                // Vertices i and i + 1 are taken as lying along the road; their height difference
                // may be at most 0.3 of their horizontal distance, plus 0.002.
                graded &= Math.Abs(a.y - b.y) <= Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) * .3f + .002f;
            }
            Pass(graded, "ground road longitudinal profile stays within display grade limit");
            Pass(EngineeredRoads.Build(new[] { Path(-11) }, terrain, 3f).Deck.Vertices.Count == 0, "tunnel is kept separate from an open underpass");

            // Build must not write back into the source points or the terrain vertices.
            Pass(groundPath.points.All(p => p.elevation == 0f) && verts[4].elevation == 4f, "source road XYZ and DEM remain unchanged");

            LandPath Link(int level, float x1, float z1, float x2, float z2) => new()
            {
                width = 6,
                attributes = "{\"SILTA_ALIK\":" + level + ",\"LINKKITYYP\":3}",
                points = new[] { new LandVertex { x = x1, z = z1, elevation = 0 }, new LandVertex { x = x2, z = z2, elevation = 0 } }
            };
            // A level-1 road along z = 20, a level -1 road crossing it along x = 40, and a level-0
            // road continuing from the shared end at x = 78 out past the terrain.
            var connected = EngineeredRoads.Build(new[] { Link(1, 2, 20, 78, 20), Link(-1, 40, 2, 40, 38), Link(0, 78, 20, 178, 20) }, terrain, 3f);
            int bridgeStart = bridgeOnly.Deck.Vertices.Count;
            // Assumes the first road's deck vertices come first and number the same as in
            // bridgeOnly; near x = 40 they must stay at or above 13.5.
            Pass(connected.Deck.Vertices.Take(bridgeStart).Where(v => Math.Abs(v.x - 40) < 1).Min(v => v.y) >= 13.5f, "overpass gets display clearance even with identical source road heights");
            // Vertices from x = 78 on cover the shared endpoint and the level-0 road, so their
            // height spread shows a ramp rather than a step.
            var approach = connected.Deck.Vertices.Where(v => v.x >= 78).ToArray();
            Pass(approach.Length > 0 && approach.Max(v => v.y) - approach.Min(v => v.y) > 1f, "ramp rises continuously from lower road level to shared bridge endpoint");

            // An L-shaped path (0,0) to (40,0) to (40,40) with a right-angle corner.
            var bending = new LandPath { width = 6, points = new[] {
                new LandVertex(), new() { x = 40 }, new() { x = 40, z = 40 } } };
            var displayBand = EngineeredRoads.DisplayLine(bending, 3f, ensureSpacing: true);
            Pass(displayBand.First() == Vector3.zero && displayBand.Last() == new Vector3(40, 0, 40) &&
                 bending.points[1].x == 40 && bending.points[1].z == 0,
                "rounded bend preserves junction endpoints and source vertices");
            Pass(displayBand.All(p => Math.Min(Math.Abs(p.z), Math.Abs(p.x - 40)) <= 1.501f),
                "rounded bend stays within 1.5 m source corridor");
            float maxTurn = 0f;
            // Measures the turn between each pair of consecutive display segments; all must stay
            // under 15 degrees.
            for (int n = 1; n < displayBand.Count - 1; n++)
                maxTurn = Math.Max(maxTurn, Vector2.Angle(
                    new Vector2(displayBand[n].x - displayBand[n - 1].x, displayBand[n].z - displayBand[n - 1].z),
                    new Vector2(displayBand[n + 1].x - displayBand[n].x, displayBand[n + 1].z - displayBand[n].z)));
            Pass(maxTurn < 15f, "right-angle source corner becomes a gradual curve");

            // 41 points every 2 m along x with z alternating between 0.2 and -0.2 and both ends at
            // 0, so point 1 has z = -0.2.
            var sawtooth = new LandPath { width = 6, points = Enumerable.Range(0, 41).Select(i =>
                new LandVertex { x = i * 2, z = i is 0 or 40 ? 0 : i % 2 == 0 ? .2f : -.2f, elevation = 2f }).ToArray() };
            var cleaned = EngineeredRoads.DisplayLine(sawtooth, 3f, ensureSpacing: true);
            Pass(cleaned.All(p => Mathf.Abs(p.z) < .001f) && cleaned.First() == new Vector3(0,6,0) &&
                 cleaned.Last() == new Vector3(80, 6, 0), "sub-metre digitisation zigzag removed with pinned junctions");
            Pass(sawtooth.points[1].z == -.2f, "display simplification leaves source coordinates intact");
            // Raising only the middle point (x = 40) must still leave some display point above 10.
            sawtooth.points[20].elevation = 4f;
            var vertical = EngineeredRoads.DisplayLine(sawtooth, 3f, ensureSpacing: true);
            Pass(vertical.Any(p => p.y > 10f), "vertical profile crest survives XY simplification");

            // Straight for 100 m, then a shallow turn towards (200, 35); a point before x = 90
            // with z > 0 shows the curve starts well before the corner.
            var shortGentle = new LandPath { width = 10, points = new[] {
                new LandVertex { x = 0, z = 0 }, new() { x = 100f }, new() { x = 200f, z = 35f } } };
            var gentle = EngineeredRoads.DisplayLine(shortGentle, 3f, ensureSpacing: true);
            Pass(gentle.Any(p => p.x < 90f && p.z > 0f),
                "gentle bend uses a long Bezier transition instead of only rounding the vertex tip");

            // The first two source vertices coincide at the origin; no display x may come out NaN.
            Pass(EngineeredRoads.DisplayLine(new LandPath { width = 6, points = new LandVertex[] { new(), new(), new() { x = 10 } } }, 3f, ensureSpacing: true).All(p => !float.IsNaN(p.x)),
                "duplicate source vertices do not break curve construction");
            var straight = new LandPath { width = 6, points = new LandVertex[] { new(), new() { x = 10000 } } };
            var unsubdivided = EngineeredRoads.DisplayLine(straight, 3f, ensureSpacing: false);
            // With ensureSpacing false, a 10000-unit straight road must come back as its two
            // endpoints only.
            Pass(unsubdivided.Count == 2, "exact triangle draping need not subdivide a straight road every eight metres");

            // 61 samples 4 m apart (0 to 240); the floor is 5 + 0.01x, plus 0.8 on every fourth
            // sample, so i = 4 at x = 16 gives 5.96.
            float[] distances = Enumerable.Range(0, 61).Select(i => i * 4f).ToArray();
            float[] ripples = distances.Select((x, i) => 5 + .01f * x + (i % 4 == 0 ? .8f : 0)).ToArray();
            float[] finalFit = RoadVerticalProfile.Fit(distances, ripples, 30f, pinEnds: false);
            Pass(finalFit.Select((h, i) => h >= ripples[i] - .0001f).All(x => x), "vertical fit clears every terrain floor");
            // Sum of absolute second differences, a measure of how much the profile bends.
            float Bending(float[] p) => Enumerable.Range(1, p.Length - 2).Sum(i => Mathf.Abs(p[i + 1] - 2 * p[i] + p[i - 1]));
            Pass(Bending(finalFit) < Bending(ripples) * .2f, "metric vertical curve removes short terrain ripples");
            float[] incline = distances.Select(x => 3 + .035f * x).ToArray();
            float[] flatFit = RoadVerticalProfile.Fit(distances, incline, 30f, pinEnds: false);
            Pass(flatFit.Select((h, i) => Mathf.Abs(h - incline[i]) < .002f).All(x => x), "genuine constant incline is preserved");
            var denseSampled = distances.ToList();
            // Adds a sample 0.08 m after x = 76 while keeping the floor linear, so the fit must
            // still follow the 0.035 grade.
            denseSampled.Insert(20, denseSampled[19] + 0.08f);
            var denseDistances = denseSampled.ToArray();
            float[] denseFloor = denseDistances.Select(x => 3 + .035f * x).ToArray();
            Pass(RoadVerticalProfile.Fit(denseDistances, denseFloor, 30f, pinEnds: false).Select((h,i)=>Mathf.Abs(h-denseFloor[i])<.002f).All(x=>x), "short Bezier sample spacing does not change the physical grade");
            float[] pinnedFit = RoadVerticalProfile.Fit(distances, ripples, 55f, pinEnds: true);
            // With pinEnds true the first and last heights must equal the floor exactly, not just
            // fall within a tolerance.
            Pass(pinnedFit[0] == ripples[0] && pinnedFit.Last() == ripples.Last(), "pinned profile keeps exact junction heights");
            return passed;
        }
    }
}
