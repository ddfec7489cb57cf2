/*
 * Turns triangulated depth and land data into a row-major grid of square cells, indexed cy * width
 * + cx from the corner (minX, minZ). Build either clips each seabed triangle to every cell its
 * bounding box reaches and measures the union of the pieces, or hands version 1 routing data to
 * BuildOriginalAreas, which sums clipped areas in fixed buffers. Both give each cell the smallest
 * depth found in it, or NaN where the triangles don't fill it. RasterizeLand reports the cells
 * that land triangles overlap through a callback, and AreaIntersects tests one polygon against one
 * square. All clipping is a half-plane step that interpolates depth along each cut edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selronor.Demo
{
    public static class RouteSurfaceGrid
    {
        /// <summary>
        /// A point in the x/z plane with a third value, d, which clipping interpolates linearly
        /// like the coordinates.
        /// </summary>
        private struct Vertex
        {
            public double x, z, d;
            public Vertex(double a, double b, double c) { x = a; z = b; d = c; }
        }

        /// <summary>
        /// Keeps the part of the polygon where signed is zero or more. It walks each edge from the
        /// previous vertex, starting with the last, emits the crossing point when the sign changes,
        /// then emits the current vertex if it is kept. For example, signed values 2 then -1 give m
        /// = 2 / 3, a point two thirds along the edge. Empty input gives empty output.
        /// </summary>
        private static List<Vertex> Clip(List<Vertex> input, Func<Vertex, double> signed)
        {
            var output = new List<Vertex>();
            if (input.Count == 0) return output;
            Vertex previous = input[input.Count - 1];
            double previousSigned = signed(previous);
            foreach (var current in input)
            {
                double currentSigned = signed(current);
                if (previousSigned >= 0.0 != currentSigned >= 0.0)
                {
                    // The signs differ, so the denominator is never zero.
                    double m = previousSigned / (previousSigned - currentSigned);
                    output.Add(new Vertex(
                        previous.x + (current.x - previous.x) * m,
                        previous.z + (current.z - previous.z) * m,
                        previous.d + (current.d - previous.d) * m));
                }
                if (currentSigned >= 0.0) output.Add(current);
                previous = current;
                previousSigned = currentSigned;
            }
            return output;
        }

        /// <summary>
        /// Four half-plane passes cut the polygon to the closed square [x, x + size] by [z, z +
        /// size]. Points on its border are kept.
        /// </summary>
        private static List<Vertex> Rectangle(List<Vertex> p, double x, double z, double size)
        {
            p = Clip(p, v => v.x - x);
            p = Clip(p, v => x + size - v.x);
            p = Clip(p, v => v.z - z);
            p = Clip(p, v => z + size - v.z);
            return p;
        }

        /// <summary>
        /// Finds the area of the union of convex polygons by slicing along z. Every vertex z and
        /// every z where two edges properly cross is a breakpoint. Between breakpoints the union's
        /// width changes linearly, so each slab is integrated exactly.
        /// </summary>
        private static double UnionArea(List<List<Vertex>> polygons)
        {
            var boundaries = polygons.SelectMany(p => p.Select(v => v.z)).ToList();
            var edges = new List<Tuple<Vertex, Vertex>>();
            foreach (var poly in polygons)
                for (int i = 0; i < poly.Count; i++)
                    edges.Add(Tuple.Create(poly[i], poly[(i + 1) % poly.Count]));
            for (int i = 0; i < edges.Count; i++)
            {
                for (int j = i + 1; j < edges.Count; j++)
                {
                    var a0 = edges[i].Item1; var a1 = edges[i].Item2;
                    var b0 = edges[j].Item1; var b1 = edges[j].Item2;
                    double ax = a1.x - a0.x, az = a1.z - a0.z, bx = b1.x - b0.x, bz = b1.z - b0.z;
                    double d = ax * bz - az * bx;
                    // Parallel or near-parallel edges have no single crossing point.
                    if (Math.Abs(d) < 1e-12) continue;
                    double t = ((b0.x - a0.x) * bz - (b0.z - a0.z) * bx) / d;
                    double u = ((b0.x - a0.x) * az - (b0.z - a0.z) * ax) / d;
                    // The strict bounds skip crossings at edge ends, whose z is already a vertex
                    // breakpoint.
                    if (t > 0.0 && t < 1.0 && u > 0.0 && u < 1.0) boundaries.Add(a0.z + t * az);
                }
            }
            var values = boundaries.Distinct().OrderBy(v => v).ToArray();
            // The length of the union of the polygons' slices at z = scan. Each polygon gives one
            // interval from its lowest to its highest hit, which is its whole slice because the
            // polygons are convex.
            double Width(double scan)
            {
                var intervals = new List<Tuple<double, double>>();
                foreach (var poly in polygons)
                {
                    var hits = new List<double>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                        // The half-open test counts a vertex lying on the scanline once and never
                        // takes a horizontal edge, so b.z - a.z is never zero.
                        if ((a.z <= scan && b.z > scan) || (b.z <= scan && a.z > scan))
                            hits.Add(a.x + (b.x - a.x) * (scan - a.z) / (b.z - a.z));
                    }
                    if (hits.Count >= 2) intervals.Add(Tuple.Create(hits.Min(), hits.Max()));
                }
                // Merges intervals sorted by start. For example, [0,2], [1,3] and [5,6] join into
                // [0,3] and [5,6], for a total of 4.
                double total = 0.0, start = 0.0, end = 0.0; bool open = true;
                foreach (var interval in intervals.OrderBy(v => v.Item1))
                {
                    if (open) { start = interval.Item1; end = interval.Item2; open = false; }
                    else if (interval.Item1 <= end) end = Math.Max(end, interval.Item2);
                    else { total += end - start; start = interval.Item1; end = interval.Item2; }
                }
                if (!open) total += end - start;
                return total;
            }
            double area = 0.0;
            for (int i = 1; i < values.Length; i++)
            {
                double h = values[i] - values[i - 1];
                // Sampling at one quarter and three quarters keeps off the breakpoints. For a
                // linear width their mean is the midpoint width, so h times it is exact. Slabs
                // thinner than 1e-10 are dropped.
                if (h > 1e-10) area += h * (Width(values[i - 1] + h * 0.25) + Width(values[i - 1] + h * 0.75)) * 0.5;
            }
            return area;
        }

        /// <summary>
        /// Returns, for each cell, the smallest depth of the seabed triangles inside it, or NaN.
        /// Version 1 routing data goes to BuildOriginalAreas instead.
        /// </summary>
        public static double[] Build(EncData data, float minX, float minZ, int width, int height, float cell)
        {
            if (data.routing?.version == 1) return BuildOriginalAreas(data.routing, minX, minZ, width, height, cell);
            var cellTris = new List<List<Vertex>>[width * height];
            // Infinity is the starting value for the Math.Min below.
            var value = Enumerable.Repeat(double.PositiveInfinity, width * height).ToArray();
            for (int t = 0; t + 2 < data.seabedTriangles.Length; t += 3)
            {
                var tri = new List<Vertex>();
                for (int j = 0; j < 3; j++)
                {
                    var sounding = data.seabedVertices[data.seabedTriangles[t + j]];
                    tri.Add(new Vertex(sounding.x, sounding.z, sounding.depth));
                }
                // A triangle with a non-finite depth adds nothing, so cells it alone would fill
                // fail the coverage test.
                if (tri.Any(p => double.IsNaN(p.d) || double.IsInfinity(p.d))) continue;
                // The cell range comes from the bounding box, clamped to the grid. With minX = 0,
                // cell = 10 and x from 12 to 31, columns 1 to 3 are tried.
                int left = Math.Max(0, (int)Math.Floor((tri.Min(v => v.x) - minX) / cell));
                int right = Math.Min(width - 1, (int)Math.Floor((tri.Max(v => v.x) - minX) / cell));
                int bottom = Math.Max(0, (int)Math.Floor((tri.Min(v => v.z) - minZ) / cell));
                int top = Math.Min(height - 1, (int)Math.Floor((tri.Max(v => v.z) - minZ) / cell));
                for (int cy = bottom; cy <= top; cy++)
                    for (int cx = left; cx <= right; cx++)
                    {
                        var clipped = Rectangle(tri, minX + cx * cell, minZ + cy * cell, cell);
                        // Fewer than three vertices means the triangle misses or only touches this
                        // cell.
                        if (clipped.Count < 3) continue;
                        int c = cy * width + cx;
                        if (cellTris[c] == null) cellTris[c] = new List<List<Vertex>>();
                        cellTris[c].Add(clipped);
                        // Depth is linear across the triangle, so its smallest value inside the
                        // cell lies at a vertex of the clipped piece.
                        value[c] = Math.Min(value[c], clipped.Min(v => v.d));
                    }
            }
            for (int i = 0; i < value.Length; i++)
                if (cellTris[i] == null || UnionArea(cellTris[i]) < (double)cell * cell * 0.9999999 || value[i] <= 0.0) value[i] = double.NaN;
            return value;
        }

        /// <summary>
        /// Sums the area of each triangle's clipped piece in every cell and keeps the smallest
        /// depth found. A cell keeps its depth only if the sum matches the cell area within
        /// tolerance, so overlapping triangles, which count twice, also reject it.
        /// </summary>
        public static double[] BuildOriginalAreas(EncRoutingData data, float minX, float minZ, int width, int height, float cell)
        {
            var numerator = new double[width * height];
            var depth = new double[numerator.Length];
            for (int i = 0; i < depth.Length; i++) depth[i] = double.PositiveInfinity;
            // Two buffers are reused for every cell. Each convex pass adds at most one vertex, so
            // four passes on a triangle need at most seven.
            var source = new Vertex[12]; var target = new Vertex[12];
            for (int triangle = 0; triangle + 2 < data.depthTriangles.Length; triangle += 3)
            {
                var a = data.depthVertices[data.depthTriangles[triangle]];
                var b = data.depthVertices[data.depthTriangles[triangle + 1]];
                var c = data.depthVertices[data.depthTriangles[triangle + 2]];
                double triMinX = Math.Min(a.x, Math.Min(b.x, c.x)), triMaxX = Math.Max(a.x, Math.Max(b.x, c.x));
                double triMinZ = Math.Min(a.z, Math.Min(b.z, c.z)), triMaxZ = Math.Max(a.z, Math.Max(b.z, c.z));
                int left = Math.Max(0, (int)Math.Floor((triMinX - minX) / cell));
                int right = Math.Min(width - 1, (int)Math.Floor((triMaxX - minX) / cell));
                int bottom = Math.Max(0, (int)Math.Floor((triMinZ - minZ) / cell));
                int top = Math.Min(height - 1, (int)Math.Floor((triMaxZ - minZ) / cell));
                for (int cy = bottom; cy <= top; cy++)
                    for (int cx = left; cx <= right; cx++)
                    {
                        double cellMinX = minX + cx * cell, cellMinZ = minZ + cy * cell;
                        source[0] = new Vertex(a.x, a.z, a.depth);
                        source[1] = new Vertex(b.x, b.z, b.depth);
                        source[2] = new Vertex(c.x, c.z, c.depth);
                        // The passes alternate buffers, so after the fourth the result is back in
                        // source.
                        int count = ClipBuffer(source, target, 3, 0, cellMinX, true);
                        count = ClipBuffer(target, source, count, 0, cellMinX + cell, false);
                        count = ClipBuffer(source, target, count, 1, cellMinZ, true);
                        count = ClipBuffer(target, source, count, 1, cellMinZ + cell, false);
                        if (count < 3) continue;
                        double signedArea = 0.0, cellDepth = double.PositiveInfinity;
                        for (int i = 0; i < count; i++)
                        {
                            var p = source[i]; var q = source[(i + 1) % count];
                            // The shoelace sum is taken relative to the cell corner, which keeps
                            // the products small and cuts rounding error.
                            signedArea += (p.x - cellMinX) * (q.z - cellMinZ) - (q.x - cellMinX) * (p.z - cellMinZ);
                            cellDepth = Math.Min(cellDepth, p.d);
                        }
                        double area = Math.Abs(signedArea) * 0.5;
                        // Slivers of near-zero area are ignored for both the sum and the depth.
                        if (area <= 1e-9) continue;
                        int output = cy * width + cx;
                        numerator[output] += area;
                        depth[output] = Math.Min(depth[output], cellDepth);
                    }
            }
            double cellArea = (double)cell * cell;
            for (int i = 0; i < depth.Length; i++)
                if (numerator[i] < cellArea * 0.9999999 || numerator[i] > cellArea * 1.00001) depth[i] = double.NaN;
            return depth;
        }

        /// <summary>
        /// Works like Clip against the line where x (axis 0) or z equals boundary, writing into the
        /// caller's array and returning the vertex count. greater keeps coordinates at or above
        /// boundary. Otherwise the values are negated, so coordinates at or below it are kept.
        /// </summary>
        private static int ClipBuffer(Vertex[] input, Vertex[] output, int count, int axis, double boundary, bool greater)
        {
            if (count == 0) return 0;
            int outputCount = 0;
            Vertex previous = input[count - 1];
            double previousValue = (axis == 0 ? previous.x : previous.z) - boundary;
            if (!greater) previousValue = -previousValue;
            for (int current = 0; current < count; current++)
            {
                var vertex = input[current];
                double value = (axis == 0 ? vertex.x : vertex.z) - boundary;
                if (!greater) value = -value;
                if (previousValue >= 0.0 != value >= 0.0)
                {
                    double amount = previousValue / (previousValue - value);
                    output[outputCount++] = new Vertex(
                        previous.x + (vertex.x - previous.x) * amount,
                        previous.z + (vertex.z - previous.z) * amount,
                        previous.d + (vertex.d - previous.d) * amount);
                }
                if (value >= 0.0) output[outputCount++] = vertex;
                previous = vertex;
                previousValue = value;
            }
            return outputCount;
        }

        /// <summary>
        /// Returns false for null or fewer than three points. Otherwise it clips the polygon, with
        /// zero depth, to the square and reports whether at least three vertices remain.
        /// </summary>
        public static bool AreaIntersects(ChartPoint[] polygon, float x, float z, float size)
        {
            if (polygon == null || polygon.Length < 3) return false;
            var clipped = Rectangle(polygon.Select(v => new Vertex(v.x, v.z, 0.0)).ToList(), x, z, size);
            return clipped.Count >= 3;
        }

        /// <summary>
        /// Calls hit with the index of each cell whose square overlaps a land triangle, using a
        /// separating-axis test. A cell covered by several triangles is reported once per triangle.
        /// </summary>
        public static void RasterizeLand(EncRoutingData data, float minX, float minZ, int width, int height, float cell, Action<int> hit)
        {
            var vertices = data.landVertices; var triangles = data.landTriangles;
            double half = cell * 0.5;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                var p = vertices[triangles[t]]; var q = vertices[triangles[t + 1]]; var r = vertices[triangles[t + 2]];
                // This is twice the signed area, and near-zero triangles are skipped.
                double twice = (double)(q.x - p.x) * (r.z - p.z) - (double)(q.z - p.z) * (r.x - p.x);
                if (Math.Abs(twice) < 1e-12) continue;
                int left = Math.Max(0, (int)Math.Floor((Math.Min(p.x, Math.Min(q.x, r.x)) - minX) / cell));
                int right = Math.Min(width - 1, (int)Math.Floor((Math.Max(p.x, Math.Max(q.x, r.x)) - minX) / cell));
                int bottom = Math.Max(0, (int)Math.Floor((Math.Min(p.z, Math.Min(q.z, r.z)) - minZ) / cell));
                int top = Math.Min(height - 1, (int)Math.Floor((Math.Max(p.z, Math.Max(q.z, r.z)) - minZ) / cell));
                for (int cy = bottom; cy <= top; cy++)
                    for (int cx = left; cx <= right; cx++)
                    {
                        double centreX = minX + (cx + 0.5) * cell, centreZ = minZ + (cy + 0.5) * cell;
                        // Projects the triangle and the cell onto the normal of edge (ax, az). The
                        // square's projected half-width is half * (|nx| + |nz|). The shapes are
                        // apart if the triangle's range lies wholly beyond it. An unnormalised
                        // normal scales both sides alike.
                        bool Separated(double ax, double az)
                        {
                            double nx = -az, nz = ax;
                            double a0 = p.x * nx + p.z * nz, a1 = q.x * nx + q.z * nz, a2 = r.x * nx + r.z * nz;
                            double pt = centreX * nx + centreZ * nz, rad = half * (Math.Abs(nx) + Math.Abs(nz));
                            return Math.Max(a0, Math.Max(a1, a2)) < pt - rad || Math.Min(a0, Math.Min(a1, a2)) > pt + rad;
                        }
                        // Looping only over the bounding-box range already ensures overlap on the
                        // x and z axes, so the three edge normals complete the test.
                        if (!Separated(q.x - p.x, q.z - p.z) && !Separated(r.x - q.x, r.z - q.z) && !Separated(p.x - r.x, p.z - r.z))
                            hit(cy * width + cx);
                    }
            }
        }
    }
}
