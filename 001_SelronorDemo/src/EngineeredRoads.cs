/*
 * Builds display geometry for road centrelines. Each path is simplified and corner-rounded into a
 * polyline and offset into left and right rails, and its stations become nodes in one height graph
 * shared by all paths, where path ends that meet are merged. Heights start from sampled elevation
 * and terrain clearance and are raised by grade propagation, chord passes and crossing lifts; an
 * accepted vertical profile fit on ground-level links is the one step that can lower them. Bridges
 * are flattened into plateaux and lifted until they clear each underpass segment they cross. Each
 * strip then becomes deck triangles, with earthwork skirts for ground-level links, plus one span
 * record per path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>
    /// MHA roads are plans with attributes, not drivable surfaces. This derives cross-section normals from
    /// neighbouring centreline tangents, uses SILTA_ALIK for explicit height separation, and lifts every
    /// bridge crossing over an underpass by 4.5 display metres (2.5 over walkways).
    /// </summary>
    public static class EngineeredRoads
    {
        /// <summary>
        /// Parsed from each path's JSON attribute text; fields absent from the JSON stay zero, so a
        /// path without SILTA_ALIK is treated as ground level.
        /// </summary>
        [Serializable] private sealed class Attributes { public int SILTA_ALIK; public int LINKKITYYP; public int TOIMINN_LK; }

        /// <summary>
        /// One vertex of the shared height graph; an end node can be shared by several strips,
        /// while interior nodes belong to a single strip.
        /// </summary>
        private sealed class Node
        {
            public Vector2 Position;
            public float Height;
            /// <summary>
            /// HasBridge and HasUnderpass record which kinds of strip have attached, so a later end
            /// lookup will not join a bridge onto an underpass node or the reverse.
            /// </summary>
            public bool HasBridge;
            public bool HasUnderpass;
            public readonly List<Edge> Edges = new List<Edge>();
        }
        /// <summary>
        /// Allowance is the largest height difference permitted between the two nodes; every edge
        /// is added in both directions with the same value.
        /// </summary>
        private struct Edge { public int To; public float Allowance; }
        /// <summary>
        /// Nodes, Left, Right and Distance are parallel arrays indexed by display sample; the
        /// Min/Max fields are the x/z bounding box used to skip crossing tests.
        /// </summary>
        private sealed class Strip
        {
            public LandPath Source;
            public int SourceIndex;
            public int Level;
            public int LinkType;
            public int[] Nodes;
            public Vector2[] Left;
            public Vector2[] Right;
            public float[] Distance;
            public float MinX, MaxX, MinZ, MaxZ;
        }
        /// <summary>
        /// Segment and UpperSegment index the second node of the crossed segment on each strip, and
        /// Fraction is the position along the lower segment, used to interpolate the lower deck
        /// height.
        /// </summary>
        private sealed class Crossing
        {
            public Strip Upper;
            public Strip Lower;
            public int Segment;
            public int UpperSegment;
            public float Fraction;
            public float Clearance;
        }

        public sealed class Result
        {
            public int Bridges, Underpasses, Hidden;
            public readonly LandSurfaceGeometry.Patch Deck = new LandSurfaceGeometry.Patch();
            public readonly LandSurfaceGeometry.Patch Earthworks = new LandSurfaceGeometry.Patch();
            public readonly RoadLayout Layout = new RoadLayout();
        }

        /// <summary>
        /// pathIndex is the index in the paths array given to Build, and firstVertex and
        /// vertexCount locate that path's triangles in Result.Deck.
        /// </summary>
        [Serializable] public sealed class RoadSpan { public int pathIndex, firstVertex, vertexCount; }
        [Serializable] public sealed class RoadLayout { public List<RoadSpan> spans = new List<RoadSpan>(); }

        /// <summary>
        /// Turns the sampled source points into a display line. Samples closer than a
        /// centimetre are dropped and points that add neither shape nor height are
        /// simplified away. Straight runs are split into pieces of at most eight metres
        /// when requested, and corners are rounded with quadratic curves whose size
        /// grows with the bend.
        /// </summary>
        public static List<Vector3> DisplayLine(LandPath path, float scale, bool ensureSpacing = true)
        {
            // Plan-view distance only, so spacing and corner sizes ignore height.
            float Length(Vector3 a, Vector3 z) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(z.x, z.z));
            // Consecutive samples closer than a centimetre are dropped.
            var sources = new List<Vector3>();
            foreach (var p in path.points)
            {
                // Elevation is multiplied by scale here, so y in the line is a display height
                // while x and z stay as given.
                var point = new Vector3(p.x, p.elevation * scale, p.z);
                if (sources.Count == 0 || Vector2.Distance(new Vector2(point.x, point.z), new Vector2(sources.Last().x, sources.Last().z)) >= 0.01f)
                    sources.Add(point);
            }
            // With the default width of 6, displayTolerance is 1.5, profileTolerance 0.3 and the
            // corner allowance below 1.2; narrower roads shrink all three proportionally.
            var width = path.width > 0f ? path.width : 6f;
            var displayTolerance = Math.Min(1.5f, width / 4f);
            var profileTolerance = displayTolerance * 0.2f;
            if (sources.Count > 2)
            {
                // Curves require dense support distances, but many source stations are
                // collinear/coplanar and do not constrain shape or elevation.
                var keep = new bool[sources.Count];
                keep[0] = keep[sources.Count - 1] = true;
                var stack = new Stack<KeyValuePair<int, int>>();
                stack.Push(new KeyValuePair<int, int>(0, sources.Count - 1));
                // A point's error is its plan distance from the chord in units of profileTolerance
                // or its height error in units of 0.1 × scale, whichever is larger, and a range is
                // split at its worst point only if that error exceeds 1. With scale 1, a point 0.2
                // off the chord and 0.15 above it scores 1.5 and is kept.
                while (stack.Count > 0)
                {
                    var range = stack.Pop(); var a = sources[range.Key]; var b = sources[range.Value];
                    var delta = new Vector2(b.x - a.x, b.z - a.z); var worst = 1f; var split = -1;
                    for (var i = range.Key + 1; i < range.Value; i++)
                    {
                        var p = sources[i];
                        // The projection is clamped, so points beyond either end are measured
                        // against the nearer endpoint; a near-zero chord measures every point from
                        // its start.
                        var along = delta.sqrMagnitude > .0001f ? Mathf.Clamp01(Vector2.Dot(new Vector2(p.x - a.x, p.z - a.z), delta) / delta.sqrMagnitude) : 0f;
                        var interpolated = Vector3.Lerp(a, b, along);
                        var spatial = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(interpolated.x, interpolated.z)) / profileTolerance;
                        var vertical = Mathf.Abs(p.y - interpolated.y) / (0.1f * Mathf.Max(scale, .001f));
                        var normalised = Mathf.Max(spatial, vertical);
                        if (normalised > worst) { worst = normalised; split = i; }
                    }
                    // No point exceeds tolerance, so the whole range collapses to its two
                    // endpoints.
                    if (split < 0) continue;
                    keep[split] = true; stack.Push(new KeyValuePair<int, int>(range.Key, split)); stack.Push(new KeyValuePair<int, int>(split, range.Value));
                }
                sources = sources.Where((p, i) => keep[i]).ToList();
            }
            var line = new List<Vector3>();
            // Appends points up to end but never the current last point; a gap of 20 with spacing
            // on becomes ceil(20/8) = 3 pieces of about 6.67, and gaps under a millimetre add
            // nothing.
            void Join(Vector3 end)
            {
                var previous = line.Last(); var gap = Length(previous, end); if (gap < .001f) return;
                var count = ensureSpacing ? Math.Max(1, (int)Math.Ceiling(gap / 8f)) : 1;
                for (var i = 1; i <= count; i++) line.Add(Vector3.Lerp(previous, end, i / (float)count));
            }
            if (sources.Count == 0) return line; line.Add(sources[0]);
            var corner = displayTolerance - profileTolerance;
            for (var i=1;i<sources.Count-1;i++)
            {
                var p=sources[i]; var before=Length(sources[i-1],p); var after=Length(p,sources[i+1]);
                var a=new Vector2(p.x-sources[i-1].x,p.z-sources[i-1].z).normalized;
                var c=new Vector2(sources[i+1].x-p.x,sources[i+1].z-p.z).normalized;
                var bend=Vector2.Angle(a,c);
                // Near-straight vertices and hairpins sharper than 150° stay as sharp points
                // instead of being rounded.
                if (bend < 1f || bend > 150f) { Join(p); continue; }
                // Half the rounded length along each leg grows with 1/sin(bend) but is capped at
                // 64 and at 48% of the shorter leg, so neighbouring corners cannot overlap. At 90°
                // with width 6 it is 4.8; with legs of 8 it drops to 3.84.
                var half=Math.Min(4f*corner/Mathf.Max(.1f,Mathf.Sin(bend*Mathf.Deg2Rad)),Math.Min(64f,Math.Min(before,after)*0.48f));
                var lead=Vector3.Lerp(p,sources[i-1],half/before); var trail=Vector3.Lerp(p,sources[i+1],half/after);
                Join(lead);
                // Curve steps are the largest of 3, one per 10° of bend and one per unit of half;
                // the 90° example gives max(3, 9, 5) = 9.
                var count=Math.Max(3,Math.Max((int)Math.Ceiling(bend/10f),(int)Math.Ceiling(2*half/2f)));
                // Quadratic Bezier from lead through control point p to trail, height included; j
                // starts at 1 because Join already appended lead.
                for(var j=1;j<=count;j++){var f=j/(float)count;line.Add((1-f)*(1-f)*lead+2*(1-f)*f*p+f*f*trail);}
            }
            // The last source point is joined here because the loop stops before it; a
            // single-point line returns just that point.
            if (sources.Count>1) Join(sources.Last()); return line;
        }
        /// <summary>
        /// Paths are processed in array order, and an end joins the first earlier compatible node
        /// at its key, so merging depends on that order.
        /// </summary>
        public static Result Build(LandPath[] paths, LandSurfaceGeometry surface, float scale)
        {
            var nodes = new List<Node>();
            var result = new Result();
            var strips = new List<Strip>();
            var connectors = new Dictionary<string, List<int>>();
            var processed = 0;
            void BuildOne(LandPath path)
            {
                // processed counts every path, including skipped ones, so processed - 1 later
                // equals the path's index in paths.
                if (++processed % 2000 == 0) Debug.Log("UXV30FLEET_ROAD_BAKE " + processed + " / " + paths.Length);
                var attributes = JsonUtility.FromJson<Attributes>(path.attributes ?? "{}");
                var level = attributes.SILTA_ALIK;
                // Levels of -2 and below are counted as hidden and add no nodes or geometry.
                if (level <= -2) { result.Hidden++; return; }
                // Paths with fewer than two points are dropped without being counted as bridges or
                // underpasses.
                if (path.points.Length < 2) return;
                if (level > 0) result.Bridges++; else if (level == -1) result.Underpasses++;
                var samples=DisplayLine(path,scale);
                Vector2 P(int i) => new Vector2(samples[i].x,samples[i].z);
                var distanceFromStart = new List<float>();
                var distance = 0f; distanceFromStart.Add(0);
                for (var i = 1; i < samples.Count; i++) { distance += Vector2.Distance(new Vector2(samples[i-1].x, samples[i-1].z), new Vector2(samples[i].x, samples[i].z)); distanceFromStart.Add(distance); }
                // Simplification leaves a single point when every sample lies within a centimetre
                // of the first; such a path adds nothing.
                if (samples.Count < 2) return;
                var width = path.width > 0f ? path.width : 6f;
                var left = new Vector2[samples.Count]; var right = new Vector2[samples.Count];
                var nodeIds = new int[samples.Count];
                for (var i = 0; i < samples.Count; i++)
                {
                    // Clamped indices make the end tangents one-sided; a zero tangent borrows the
                    // other side's direction.
                    var previous = (P(i) - P(Math.Max(0, i - 1))).normalized;
                    var next = (P(Math.Min(samples.Count - 1, i + 1)) - P(i)).normalized;
                    if (previous == Vector2.zero) previous = next;
                    if (next == Vector2.zero) next = previous;
                    var prevNormal = new Vector2(-previous.y, previous.x);
                    var nextNormal = new Vector2(-next.y, next.x);
                    var normal = (prevNormal + nextNormal).normalized;
                    // Keep a true set of parallel rails even at sharp interchange corners.
                    var miter = Mathf.Min(width, width / 2 / Mathf.Max(.5f, Vector2.Dot(normal, nextNormal)));
                    // Dividing half the width by the cosine between the averaged normal and the
                    // next normal keeps each rail parallel to the segment, capped at the full
                    // width once that cosine is 0.5 or less. A 90° turn with width 6 has a cosine
                    // of about 0.707, giving an offset of about 4.24 instead of 3.
                    left[i] = P(i) + normal * miter; right[i] = P(i) - normal * miter;
                    // Starting height is the sample height, at least 0.015, plus 0.18.
                    var groundHeight = Mathf.Max(.015f, samples[i].y) + .18f;
                    // Only the two ends get a key: x and z rounded to quarter units and unscaled
                    // elevation to half units. Ends at x 10.05 and 10.1 share key 40, but 10.1 and
                    // 10.15 land on 40 and 41 and stay separate.
                    var key = i == 0 || i == samples.Count - 1 ? Math.Round(samples[i].x * 4) + "/" + Math.Round(samples[i].z * 4) + "/" + Math.Round(samples[i].y / scale * 2) : null;
                    var matching = -1;
                    // Ground-level strips may join any candidate; bridges skip underpass nodes and
                    // underpasses skip bridge nodes.
                    if (key != null && connectors.TryGetValue(key, out var candidates))
                        foreach (var candidate in candidates)
                            if (!((level > 0 && nodes[candidate].HasUnderpass) || (level < 0 && nodes[candidate].HasBridge))) { matching = candidate; break; }
                    if (matching >= 0)
                    {
                        nodeIds[i] = matching;
                        // A shared node keeps the highest starting height any joining strip asks
                        // for.
                        nodes[matching].Height = Math.Max(nodes[matching].Height, groundHeight);
                        nodes[matching].HasBridge |= level > 0; nodes[matching].HasUnderpass |= level < 0;
                    }
                    else
                    {
                        // Interior stations, and ends with no compatible match, always get a new
                        // node.
                        nodeIds[i] = nodes.Count; nodes.Add(new Node { Position = P(i), Height = groundHeight, HasBridge = level > 0, HasUnderpass = level < 0 });
                        if (key != null)
                        {
                            if (!connectors.TryGetValue(key, out var mapped)) connectors[key] = mapped = new List<int>();
                            mapped.Add(nodeIds[i]);
                        }
                    }
                }
                for (var i = 1; i < samples.Count; i++)
                {
                    // Surface roads and bridges stay above the highest terrain under the segment.
                    if (level >= 0)
                    {
                        // The highest terrain under the segment's quadrilateral plus 0.18 lifts
                        // both end nodes; underpasses skip this and may stay below the terrain.
                        var under = surface.MaximumUnder(new[] { left[i - 1], left[i], right[i], right[i - 1] });
                        if (under.HasValue)
                        {
                            var clearTop = under.Value + .18f;
                            nodes[nodeIds[i - 1]].Height = Math.Max(nodes[nodeIds[i - 1]].Height, clearTop);
                            nodes[nodeIds[i]].Height = Math.Max(nodes[nodeIds[i]].Height, clearTop);
                        }
                    }
                    // Height change allowed per unit of length: 0.25 for link types 8 and 9
                    // (checked first, so even when they are bridges), 0.04 for bridges, 0.1 for
                    // type 6, 0.06 for TOIMINN_LK 1 or 2, otherwise 0.1.
                    var rate = attributes.LINKKITYYP == 8 || attributes.LINKKITYYP == 9 ? .25f : level > 0 ? .04f : attributes.LINKKITYYP == 6 ? .1f : attributes.TOIMINN_LK > 0 && attributes.TOIMINN_LK <= 2 ? .06f : .1f;
                    // A 10-unit segment at rate 0.1 and scale 1 allows its two nodes to differ by
                    // at most 1.
                    var allowance = (distanceFromStart[i] - distanceFromStart[i - 1]) * rate * scale;
                    nodes[nodeIds[i - 1]].Edges.Add(new Edge { To = nodeIds[i], Allowance = allowance }); nodes[nodeIds[i]].Edges.Add(new Edge { To = nodeIds[i - 1], Allowance = allowance });
                }
                // A bridge is an entire plateau, not each segment trying to climb independently.
                if (level > 0) { var plateau = nodeIds.Max(n => nodes[n].Height); foreach (var n in nodeIds) nodes[n].Height = plateau; }
                // The bounding box comes from this path's own samples.
                strips.Add(new Strip { Source = path, SourceIndex = processed - 1, Level = level, LinkType = attributes.LINKKITYYP, Nodes = nodeIds, Left = left, Right = right, Distance = distanceFromStart.ToArray(),
                    MinX = samples.Min(p => p.x), MaxX = samples.Max(p => p.x), MinZ = samples.Min(p => p.z), MaxZ = samples.Max(p => p.z) });
            }

            // All strips must exist before grades are spread, because shared end nodes tie the
            // graphs of different paths together.
            foreach (var path in paths) BuildOne(path);
            // Grade propagation, the chord passes and the crossing lifts only raise heights; the
            // profile fit below is the one step that can lower them.
            PropagateGrades();
            // Pull interior ground-level nodes halfway up to their neighbours' chord,
            // then re-apply the grade limits.
            for (var pass=0;pass<4;pass++)
            {
                // Reads from the nodes and writes into a copy, so each node in a pass sees the
                // previous pass's heights whatever the strip order.
                var raised=nodes.Select(n=>n.Height).ToArray();
                foreach (var strip in strips.Where(s=>s.Level==0))
                    for (var i=1;i<strip.Nodes.Length-1;i++)
                    {
                        // f is the node's relative position between its neighbours: with equal
                        // spacing f is 0.5, neighbours at 10 and 12 give a chord of 11, and a node
                        // at 9 moves to 10, while a node above the chord is left as it is.
                        var f=(strip.Distance[i]-strip.Distance[i-1])/(strip.Distance[i+1]-strip.Distance[i-1]);
                        var chord=Mathf.Lerp(nodes[strip.Nodes[i-1]].Height,nodes[strip.Nodes[i+1]].Height,f);
                        raised[strip.Nodes[i]]=Math.Max(raised[strip.Nodes[i]],(nodes[strip.Nodes[i]].Height+chord)/2);
                    }
                for (var i=0;i<nodes.Count;i++) nodes[i].Height=raised[i];
                // Raising a node can exceed its edge limits, so grades are spread again after each
                // pass.
                PropagateGrades();
            }
            var smoothed=0;
            foreach (var strip in strips.Where(s=>s.Level==0))
            {
                // Sums changes of grade between consecutive runs, skipping runs under 0.1; the
                // squared form divides by the mean run length. Runs of 10 and 10 with grades 0.02
                // then 0.06 give 0.04 absolute and 0.00016 squared.
                double Curvature(float[] h, bool squared)
                {
                    double total = 0, previousGrade = 0, previousRun = 0;
                    for (var k = 1; k < h.Length; k++)
                    {
                        double run = strip.Distance[k] - strip.Distance[k - 1];
                        if (run < 0.1) continue;
                        double grade = (h[k] - h[k - 1]) / run;
                        if (previousRun > 0)
                        {
                            var change = grade - previousGrade;
                            total += squared ? change * change / ((run + previousRun) / 2) : Math.Abs(change);
                        }
                        previousGrade = grade; previousRun = run;
                    }
                    return total;
                }
                var heights=strip.Nodes.Select(n=>nodes[n].Height).ToArray();
                // Capacity passed to the fit: 80 for link types 1 and 2, 12 for 8 and 9, 40 for 6,
                // 55 otherwise.
                var capacity=strip.LinkType==1||strip.LinkType==2?80f:strip.LinkType==8||strip.LinkType==9?12f:strip.LinkType==6?40f:55f;
                var fitted=RoadVerticalProfile.Fit(strip.Distance,heights,capacity,true);
                // The fitted profile is kept only if it cuts the squared measure by more than 0.1%
                // and does not raise the absolute one.
                if (Curvature(fitted,true)>=Curvature(heights,true)*0.999||Curvature(fitted,false)>Curvature(heights,false))continue;
                var acceptable=true;
                for(var i=1;i<fitted.Length&&acceptable;i++)
                {
                    // Each fitted segment must also stay within its edge allowance, taken from the
                    // first edge between those two nodes.
                    var edge=nodes[strip.Nodes[i-1]].Edges.First(e=>e.To==strip.Nodes[i]);
                    acceptable=Math.Abs(fitted[i]-fitted[i-1])<=edge.Allowance+.00001f;
                }
                if (!acceptable) continue;
                // End nodes keep their heights, so junctions shared with other strips stay put;
                // lowered interior heights are not spread again until the crossing loop.
                for(var i=1;i<fitted.Length-1;i++)nodes[strip.Nodes[i]].Height=fitted[i];
                smoothed++;
            }
            Debug.Log("SELRONOR_ROAD_PROFILE smoothedLinks="+smoothed+" metricCurves=True pinnedJunctions=True");
            var crossings = new List<Crossing>();
            // Each bridge strip is tested against each underpass strip, first by bounding box and
            // then segment pair by segment pair.
            foreach (var upper in strips.Where(s => s.Level > 0))
                foreach (var lower in strips.Where(s => s.Level < 0))
                    if (!(upper.MaxX < lower.MinX || lower.MaxX < upper.MinX || upper.MaxZ < lower.MinZ || lower.MaxZ < upper.MinZ))
                        for (var a = 1; a < upper.Nodes.Length; a++)
                            for (var b = 1; b < lower.Nodes.Length; b++)
                            {
                                var p1 = nodes[upper.Nodes[a - 1]].Position; var p2 = nodes[upper.Nodes[a]].Position;
                                var p3 = nodes[lower.Nodes[b - 1]].Position; var p4 = nodes[lower.Nodes[b]].Position;
                                if (Math.Max(p1.x, p2.x) < Math.Min(p3.x, p4.x) || Math.Max(p3.x, p4.x) < Math.Min(p1.x, p2.x) || Math.Max(p1.y, p2.y) < Math.Min(p3.y, p4.y) || Math.Max(p3.y, p4.y) < Math.Min(p1.y, p2.y)) continue;
                                // Parametric segment intersection: upperA and lowerB are positions
                                // along each segment and count only when both lie in [0, 1].
                                var denominator = Cross(p2 - p1, p4 - p3);
                                if (Math.Abs(denominator) < 1e-5f) continue; // Intersections of collinear boundary sections are not required crossings.
                                var upperA = Cross(p3 - p1, p4 - p3) / denominator; var lowerB = Cross(p3 - p1, p2 - p1) / denominator;
                                if (upperA < 0 || upperA > 1 || lowerB < 0 || lowerB > 1) continue;
                                var upperDistance = Mathf.Lerp(upper.Distance[a - 1], upper.Distance[a], upperA); var lowerDistance = Mathf.Lerp(lower.Distance[b - 1], lower.Distance[b], lowerB);
                                // Hits within one unit of either strip's end are ignored, so
                                // strips meeting at or near an end are not treated as crossings.
                                if (upperDistance < 1 || upperDistance > upper.Distance.Last() - 1 || lowerDistance < 1 || lowerDistance > lower.Distance.Last() - 1) continue;
                                crossings.Add(new Crossing { Upper = upper, Lower = lower, Segment = b, UpperSegment = a, Fraction = lowerB,
                                    Clearance = lower.LinkType == 8 || lower.LinkType == 9 ? 2.5f : 4.5f });
                            }
            float Cross(Vector2 p, Vector2 q) => p.x * q.y - p.y * q.x;
            Vector3 At(Vector2 point, float height) => new Vector3(point.x, height, point.y);
            var converged = false;
            // Each pass lifts both end nodes of every upper segment to the lower deck height at
            // the crossing plus clearance, then spreads grades. Spreading can lift lower strips
            // too, so this repeats for up to 32 passes.
            for (var pass = 0; pass < 32; pass++)
            {
                var changed = false;
                foreach (var c in crossings)
                {
                    var lower = c.Lower;
                    // Lower nodes at 2 and 4 with Fraction 0.25, clearance 4.5 and scale 1 give a
                    // floor of 2.5 + 4.5 = 7.
                    var heightFloor = Mathf.Lerp(nodes[lower.Nodes[c.Segment - 1]].Height, nodes[lower.Nodes[c.Segment]].Height, c.Fraction) + c.Clearance * scale;
                    var upper = c.Upper;
                    foreach (var id in new[] { upper.Nodes[c.UpperSegment - 1], upper.Nodes[c.UpperSegment] })
                        if (nodes[id].Height < heightFloor - 0.001f) { nodes[id].Height = heightFloor; changed = true; }
                }
                if (!changed) { converged = true; break; }
                PropagateGrades();
            }
            // Heights were still changing after 32 passes; the error lists up to eight crossings
            // still short of clearance by more than 0.002.
            if (!converged)
            {
                var unresolved = crossings.Where(c => Math.Min(nodes[c.Upper.Nodes[c.UpperSegment - 1]].Height, nodes[c.Upper.Nodes[c.UpperSegment]].Height) < Mathf.Lerp(nodes[c.Lower.Nodes[c.Segment - 1]].Height, nodes[c.Lower.Nodes[c.Segment]].Height, c.Fraction) + c.Clearance * scale - .002f);
                throw new InvalidOperationException("Road crossing levels conflict with grade limits: " + string.Join("; ", unresolved.Take(8).Select(c => c.Upper.Source.id + " / " + c.Lower.Source.id + " @ " + nodes[c.Upper.Nodes[c.UpperSegment]].Position)));
            }
            Debug.Log("UXV30FLEET_ROAD_CROSSINGS " + crossings.Count + " displayClearanceMetres=4.5 road / 2.5 walking");
            void PropagateGrades()
            {
                // Nodes are handled highest first, so a popped node's height is final, and each
                // neighbour is raised to at most that height minus the edge allowance. A node at
                // 10 with allowance 1 raises a neighbour at 8 to 9 and leaves one at 9.5 alone.
                var queue = new MaxQueue();
                for (var i = 0; i < nodes.Count; i++) queue.Push(i, nodes[i].Height);
                while (queue.Count > 0)
                {
                    var item = queue.Pop();
                    var node = nodes[item.Key];
                    // A node can be queued several times; entries below its current height are
                    // stale and skipped.
                    if (item.Value < node.Height - 0.0001f) continue;
                    foreach (var edge in node.Edges)
                    {
                        var allowed = node.Height - edge.Allowance;
                        if (allowed <= nodes[edge.To].Height + 0.0001f) continue;
                        nodes[edge.To].Height = allowed; queue.Push(edge.To, allowed);
                    }
                }
            }
            void AddQuad(Strip strip, int a, int b)
            {
                // The span counts six vertices per segment, for the two triangles added per
                // segment below.
                result.Layout.spans.Add(new RoadSpan { pathIndex = strip.SourceIndex, firstVertex = result.Deck.Vertices.Count, vertexCount = (strip.Nodes.Length - 1) * 6 });
                for (var i = 1; i < strip.Nodes.Length; i++)
                {
                    var h1 = nodes[strip.Nodes[i - 1]].Height; var h2 = nodes[strip.Nodes[i]].Height;
                    var l1 = At(strip.Left[i - 1], h1); var r1 = At(strip.Right[i - 1], h1); var l2 = At(strip.Left[i], h2); var r2 = At(strip.Right[i], h2);
                    // Each segment is a quad between the rail pairs of its two nodes, level across
                    // and sloped along.
                    result.Deck.Triangle(l1, l2, r1); result.Deck.Triangle(r1, l2, r2);
                    // Only ground-level strips get skirts; the right rail is passed in reverse so
                    // the two skirts are wound in opposite order.
                    if (strip.Level == 0) { SupportBelowSection(l1, l2); SupportBelowSection(r2, r1); }
                }
            }
            void SupportBelowSection(Vector3 p, Vector3 q)
            {
                // The skirt is skipped where terrain height is unavailable under either end.
                if (!surface.TryHeight(p.x, p.z, out var p0) || !surface.TryHeight(q.x, q.z, out var q0)) return;
                var p0v = new Vector3(p.x,p0,p.z); var q0v=new Vector3(q.x,q0,q.z);
                // Two triangles run from the rail edge straight down to the terrain at the same x
                // and z.
                result.Earthworks.Triangle(p,p0v,q);result.Earthworks.Triangle(q,p0v,q0v);
            }
            // Strips are emitted in path order, so spans follow paths, skipping hidden and dropped
            // paths.
            foreach (var strip in strips) AddQuad(strip, 0, 0);
            Debug.Log("UXV30FLEET_ROAD_ENGINEERING links=" + strips.Count + " bridges=" + result.Bridges + " underpasses=" + result.Underpasses + " hidden=" + result.Hidden);
            return result;
        }

        /// <summary>
        /// Maximum-first queue so each relaxation receives already-final heights.
        /// </summary>
        private sealed class MaxQueue
        {
            /// <summary>
            /// Binary max-heap in a list: the parent of i is (i-1)/2 and its children are 2i+1 and
            /// 2i+2.
            /// </summary>
            private readonly List<KeyValuePair<int, float>> items=new List<KeyValuePair<int,float>>();
            public int Count { get { return items.Count; } }
            public void Push(int index,float height)
            {
                var item=new KeyValuePair<int,float>(index,height); items.Add(item); var i=items.Count-1;
                // Sift up: parents move down until one is at least the new height, then the item
                // is written once; ties stop the climb.
                while(i>0){var p=(i-1)/2; if(items[p].Value>=height)break; items[i]=items[p]; i=p;}
                items[i]=item;
            }
            public KeyValuePair<int,float> Pop()
            {
                // Sift down: the last item goes to the root and moves toward the larger child
                // while that child is strictly greater.
                var top=items[0]; var last=items[items.Count-1]; items.RemoveAt(items.Count-1); if(items.Count==0)return top;
                var i=0; while(i*2+1<items.Count){var child=i*2+1; if(child+1<items.Count&&items[child+1].Value>items[child].Value)child++; if(items[child].Value<=last.Value)break;items[i]=items[child];i=child;}
                items[i]=last; return top;
            }
        }
    }
}
