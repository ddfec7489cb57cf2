/*
 * Turns chart depth samples into a seabed for display, then into Unity meshes. Prepare optionally
 * splits every triangle into four and then relaxes the depth of vertices that are not anchored
 * over four passes. The result is a Surface whose Samples keep x and z as position and y as
 * positive depth. BottomGeometry reads that Surface, flips depth downward and blends normals per
 * grid cell. ApplyChartAreaClasses then duplicates corners whose triangles carry an area class.
 * Film cuts one horizontal sheet at a chosen depth from the same Surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace Selronor.Demo
{
    public static class SeabedDisplay
    {
        /// <summary>
        /// Upper bound in depth units on how far smoothing may move a sample from its unsmoothed
        /// depth, in either direction.
        /// </summary>
        public const float MaximumDepthAdjustment = 1.5f;
        /// <summary>
        /// The smaller index goes in the high 32 bits, so (a, b) and (b, a) give one key; Key(5, 2)
        /// and Key(2, 5) are both (2 &lt;&lt; 32) | 5.
        /// </summary>
        private static long Key(int a, int b) =>
            ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        public static Surface Prepare(NoaaChartData chart, bool smooth) =>
            Prepare(chart.seabedVertices, chart.seabedTriangles, smooth);
        public static Surface Prepare(
            ChartDepthVertex[] source, int[] indices, bool smooth)
        {
            // Position is kept in x and z, and positive depth is stored in y.
            var original = source.Select(v => new Vector3(v.x, v.depth, v.z)).ToArray();
            if (!smooth)
                return new Surface { Samples = original, Triangles = (int[])indices.Clone() };
            // Meshes of fewer than 200000 triangles are refined; larger ones keep their triangles
            // and only get the depth relaxation.
            bool subdivide = indices.Length / 3 < 200000;
            var points = new List<Vector3>(original);
            var edges = new Dictionary<long, Edge>(new EdgeKeyComparer());
            // Looks up or creates the shared edge of a triangle side and counts how many triangle
            // sides hit it. When refining, a new edge appends its midpoint to points and takes
            // that index; otherwise Mid just repeats a.
            Edge GetEdge(int a, int b)
            {
                long id = Key(a, b);
                if (!edges.TryGetValue(id, out var e))
                {
                    e = new Edge { A = a, B = b, Mid = subdivide ? points.Count : a };
                    edges.Add(id, e);
                    if (subdivide) points.Add((original[a] + original[b]) * .5f);
                }
                e.Count++;
                return e;
            }
            // Each input triangle becomes four when refining, so 1000 triangles give 4000.
            var tris = new List<int>(indices.Length * (subdivide ? 4 : 1));
            for (int t = 0; t < indices.Length; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                int ab = GetEdge(a, b).Mid, bc = GetEdge(b, c).Mid, ca = GetEdge(c, a).Mid;
                // Three corner triangles plus the middle one built from the three midpoints, all
                // keeping the input winding.
                if (subdivide) tris.AddRange(new[]
                    { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                else tris.AddRange(new[] { a, b, c });
            }
            // Coastlines, contours, level contour edges and the mesh rim remain anchored.
            bool[] anchored = new bool[points.Count];
            // Only the leading original.Length entries are input vertices; midpoint indices come
            // after them.
            for (int i = 0; i < original.Length; i++)
                if (source[i].shoreline || source[i].contour)
                    anchored[i] = true;
            // A midpoint between two contour vertices of equal depth lies on the contour line
            // itself, so it must not drift either.
            if (subdivide)
                foreach (var e in edges.Values)
                    if (source[e.A].contour && source[e.B].contour &&
                        Mathf.Abs(source[e.A].depth - source[e.B].depth) < .0001f)
                        anchored[e.Mid] = true;
            // An edge used by a single triangle lies on the mesh rim.
            foreach (var e in edges.Values)
                if (e.Count == 1) anchored[e.A] = anchored[e.B] = anchored[e.Mid] = true;
            // Large meshes use compact neighbour lists built from the edges.
            HashSet<int>[] adjacent = null;
            int[] offsets = null, neighbours = null;
            // Compressed adjacency: counts per vertex, a prefix sum into offsets, then a scatter.
            // Counts {2,1,1} give offsets {0,2,3,4}, and vertex 0 owns neighbours[0..2).
            if (!subdivide)
            {
                var counts = new int[points.Count];
                foreach (var e in edges.Values)
                {
                    counts[e.A]++;
                    counts[e.B]++;
                }
                offsets = new int[points.Count + 1];
                for (int i = 0; i < counts.Length; i++) offsets[i + 1] = offsets[i] + counts[i];
                neighbours = new int[offsets[offsets.Length - 1]];
                // A cursor copy, so offsets stays intact as the range start of each vertex.
                var fill = (int[])offsets.Clone();
                foreach (var e in edges.Values)
                {
                    neighbours[fill[e.A]++] = e.B;
                    neighbours[fill[e.B]++] = e.A;
                }
            }
            else
            {
                // Subdivided meshes collect neighbours from the refined triangles.
                adjacent = new HashSet<int>[points.Count];
                for (int i = 0; i < adjacent.Length; i++) adjacent[i] = new HashSet<int>();
                // HashSets drop the duplicates that arise because most edges are shared by two
                // triangles.
                for (int t = 0; t < tris.Count; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    adjacent[a].UnionWith(new[] { b, c }); adjacent[b].UnionWith(new[] { a, c });
                    adjacent[c].UnionWith(new[] { a, b });
                }
            }
            // The edge table is no longer read after this point, so its memory is released before
            // smoothing.
            edges.Clear();
            var soft = points.ToArray();
            for (int pass = 0; pass < 4; pass++)
            {
                // Each pass reads only soft and writes into next, so the result does not depend on
                // vertex order.
                var next = (Vector3[])soft.Clone();
                for (int i = 0; i < soft.Length; i++)
                {
                    if (anchored[i]) continue;
                    double total = 0, weight = 0;
                    // Inverse horizontal distance weighting that ignores depth. Neighbours beyond
                    // 200 units are skipped, and distances under 2 count as 2 to cap the weight at
                    // 0.5.
                    void Accumulate(int from)
                    {
                        float distance = Mathf.Sqrt((soft[i].x - soft[from].x) * (soft[i].x - soft[from].x) +
                            (soft[i].z - soft[from].z) * (soft[i].z - soft[from].z));
                        if (distance > 200f) return;
                        double w = 1 / Math.Max(distance, 2);
                        total += soft[from].y * w; weight += w;
                    }
                    if (subdivide) foreach (int from in adjacent[i]) Accumulate(from);
                    else for (int j = offsets[i]; j < offsets[i + 1]; j++) Accumulate(neighbours[j]);
                    // A vertex whose neighbours are all out of range keeps its depth.
                    if (weight == 0) continue;
                    // Moves 45% toward the weighted neighbour mean, then clamps around points[i],
                    // the unsmoothed depth. Start 10 with mean 14 gives 11.8, which clamps to
                    // 11.5.
                    float smoothed = Mathf.Lerp(soft[i].y, (float)(total / weight), .45f);
                    next[i].y = Mathf.Clamp(smoothed, points[i].y - MaximumDepthAdjustment,
                        points[i].y + MaximumDepthAdjustment);
                }
                soft = next;
            }
            return new Surface { Samples = soft, Triangles = tris.ToArray() };
        }
        /// <summary>
        /// Normalised depth is raised to the 0.65 power, which spreads shallow shades. Depth 25 of
        /// 100 gives 0.25^0.65 ≈ 0.41 of the way to the dark colour; deepest values under 1 are
        /// treated as 1.
        /// </summary>
        public static Color DepthColor(float depth, float deepest) =>
            Color.Lerp(new Color(.38f, .78f, .85f), new Color(.025f, .13f, .24f),
                Mathf.Pow(Mathf.Clamp01(depth / Mathf.Max(deepest, 1)), .65f));
        /// <summary>
        /// Uses 32-bit indices so meshes above 65535 vertices still build; no area classes are
        /// applied here.
        /// </summary>
        public static Mesh Bottom(Surface surface, float scale)
        {
            var geometry = BottomGeometry(surface, scale, null, null);
            var mesh = new Mesh { name = "S-57 softened display seabed",
                indexFormat = IndexFormat.UInt32, vertices = geometry.Vertices,
                triangles = geometry.Indices, normals = geometry.Normals, colors = geometry.Colors };
            mesh.RecalculateBounds(); return mesh;
        }
        public static SurfaceMeshLod.Result BottomGeometry(
            Surface surface, float scale, EncRoutingData chartAreas = null, byte[] areaCodes = null)
        {
            // Deepest is read from the positive depths before the sign flip below.
            float deepest = surface.Samples.Max(v => v.y);
            var seabed = surface.Samples.Select(v =>
                new Vector3(v.x, -v.y * scale, v.z)).ToArray();
            var normals = new Vector3[seabed.Length];
            for (int t = 0; t < surface.Triangles.Length; t += 3)
            {
                int ai = surface.Triangles[t], bi = surface.Triangles[t + 1], ci = surface.Triangles[t + 2];
                // The unnormalised cross product scales with triangle area, so larger faces weigh
                // more in the vertex sums.
                Vector3 n = Vector3.Cross(seabed[bi] - seabed[ai], seabed[ci] - seabed[ai]);
                normals[ai] += n; normals[bi] += n; normals[ci] += n;
            }
            // Normals are pooled per 240-unit square in x and z and blurred, which hides small
            // facets.
            const float lodStep = 240f;
            var coarse = new Dictionary<Vector2Int, Vector3>();
            for (int i = 0; i < seabed.Length; i++)
            {
                var cell = new Vector2Int(
                    Mathf.FloorToInt(seabed[i].x / lodStep), Mathf.FloorToInt(seabed[i].z / lodStep));
                coarse.TryGetValue(cell, out var sum);
                coarse[cell] = sum + normals[i];
            }
            var smoothedCell = new Dictionary<Vector2Int, Vector3>();
            float[] gaussian = { 1, 4, 6, 4, 1 };
            var cellsToSmooth = new HashSet<Vector2Int>();
            // Each occupied cell also enqueues its +x, +z and diagonal neighbours, because the
            // bilinear lookup below reads cells x+1 and z+1 and would otherwise miss keys.
            foreach (Vector2Int c in coarse.Keys)
                for (int ox = 0; ox <= 1; ox++)
                    for (int oz = 0; oz <= 1; oz++)
                        cellsToSmooth.Add(c + new Vector2Int(ox, oz));
            foreach (Vector2Int cell in cellsToSmooth)
            {
                var sum = Vector3.zero;
                // Separable 5×5 binomial kernel built from the weights 1,4,6,4,1; cells that are
                // absent contribute nothing.
                for (int ox = -2; ox <= 2; ox++)
                    for (int oz = -2; oz <= 2; oz++)
                        if (coarse.TryGetValue(cell + new Vector2Int(ox, oz), out Vector3 value))
                            sum += value * gaussian[ox + 2] * gaussian[oz + 2];
                // A near-zero sum falls back to Vector3.up.
                smoothedCell[cell] = sum.sqrMagnitude > 1e-12f ? sum.normalized : Vector3.up;
            }
            // Bilinear surface interpolation of the cell normals: no spatial jumps.
            for (int i = 0; i < seabed.Length; i++)
            {
                // FloorToInt keeps tx and tz in [0,1) for negative coordinates too. At x = 600, cx
                // = 2.5, x = 2 and tx = 0.5.
                float cx = seabed[i].x / lodStep;
                float cz = seabed[i].z / lodStep;
                int x = Mathf.FloorToInt(cx);
                int z = Mathf.FloorToInt(cz);
                float tx = cx - x;
                float tz = cz - z;
                Vector3 south = Vector3.Lerp(smoothedCell[new Vector2Int(x, z)],
                    smoothedCell[new Vector2Int(x + 1, z)], tx);
                Vector3 north = Vector3.Lerp(smoothedCell[new Vector2Int(x, z + 1)],
                    smoothedCell[new Vector2Int(x + 1, z + 1)], tx);
                normals[i] = Vector3.Lerp(south, north, tz).normalized;
            }
            var colours = surface.Samples.Select(v => DepthColor(v.y, deepest)).ToArray();
            var geometry = new SurfaceMeshLod.Result { Vertices = seabed,
                Indices = surface.Triangles, Normals = normals, Colors = colours };
            return ApplyChartAreaClasses(surface, geometry, chartAreas, areaCodes);
        }
        internal static SurfaceMeshLod.Result ApplyChartAreaClasses(
            Surface surface, SurfaceMeshLod.Result geometry, EncRoutingData areas, byte[] areaCodes = null)
        {
            // With no area triangulation the geometry is returned untouched.
            if (areas?.depthVertices == null || areas.depthTriangles == null ||
                areas.depthTriangles.Length == 0) return geometry;
            List<Vector3> vertices = null, normals = null; List<Color> colours = null; int[] indices = null;
            var cache = new Dictionary<long, int>(new EdgeKeyComparer());
            for (int t = 0; t < surface.Triangles.Length; t += 3)
            {
                // Precomputed codes are used only when there is exactly one per triangle;
                // otherwise each triangle is classified here.
                int code = areaCodes != null && areaCodes.Length == surface.Triangles.Length / 3
                    ? areaCodes[t / 3] : AreaColourCode(surface, areas, t);
                if (code == 0) continue;
                // Arrays are copied only once the first coded triangle appears, so unclassified
                // meshes share the input arrays.
                if (indices == null)
                {
                    indices = (int[])geometry.Indices.Clone();
                    vertices = new List<Vector3>(geometry.Vertices); normals = new List<Vector3>(geometry.Normals);
                    colours = new List<Color>(geometry.Colors);
                }
                for (int corner = 0; corner < 3; corner++)
                {
                    int source = surface.Triangles[t + corner];
                    // Codes stay within 0 to 4 and fit the low three bits. Each source vertex is
                    // therefore copied once per code, and triangles of different classes do not
                    // share a colour.
                    long key = ((long)source << 3) | (uint)code;
                    if (!cache.TryGetValue(key, out int index))
                    {
                        index = vertices.Count; cache.Add(key, index);
                        vertices.Add(geometry.Vertices[source]);
                        normals.Add(geometry.Normals[source]);
                        // Alpha holds the class as code × 0.2, so codes 1 to 4 become 0.2 to 0.8.
                        Color classified = geometry.Colors[source]; classified.a = code * .2f;
                        colours.Add(classified);
                    }
                    indices[t + corner] = index;
                }
            }
            return indices == null ? geometry : new SurfaceMeshLod.Result { Vertices = vertices.ToArray(),
                Normals = normals.ToArray(), Colors = colours.ToArray(), Indices = indices };
        }
        /// <summary>
        /// Only a triangle lying flat at exactly 3, 6 or 10 depth, within 0.0001, qualifies. Its
        /// class then comes from the chart depth at its centroid.
        /// </summary>
        internal static byte AreaColourCode(Surface surface, EncRoutingData areas, int t)
        {
            Vector3 a = surface.Samples[surface.Triangles[t]], b = surface.Samples[surface.Triangles[t + 1]],
                c = surface.Samples[surface.Triangles[t + 2]];
            float band = Mathf.Abs(a.y - 3) < .0001f ? 3 : Mathf.Abs(a.y - 6) < .0001f ? 6 :
                Mathf.Abs(a.y - 10) < .0001f ? 10 : 0;
            if (band == 0 || Mathf.Abs(b.y - band) >= .0001f || Mathf.Abs(c.y - band) >= .0001f)
                return 0;
            if (areas?.depthVertices == null || areas.depthTriangles == null ||
                !areas.Depth.TryHeight((a.x + b.x + c.x) / 3, (a.z + b.z + c.z) / 3, out float height) ||
                height > 0) return 0;
            float depth = -height;
            // Chart height −4.2 gives depth 4.2 and code 2; depths of 10 or more give 4. A height
            // above zero was rejected with code 0.
            return (byte)(depth < 3 ? 1 : depth < 6 ? 2 : depth < 10 ? 3 : 4);
        }
        /// <summary>
        /// Clips each triangle to the part at or deeper than depth and lays it flat at that level.
        /// The mesh has no shared vertices and no normals.
        /// </summary>
        public static Mesh Film(Surface surface, float depth, float scale)
        {
            var vertices = new List<Vector3>(); var indices = new List<int>();
            var polygon = new List<Vector3>(4);
            for (int t = 0; t < surface.Triangles.Length; t += 3)
            {
                polygon.Clear();
                for (int corner = 0; corner < 3; corner++)
                {
                    Vector3 a = surface.Samples[surface.Triangles[t + corner]];
                    Vector3 b = surface.Samples[surface.Triangles[t + (corner + 1) % 3]];
                    // One-plane polygon clip: keep corners at or below the level and add a
                    // crossing point wherever a side changes state. At most four points result.
                    bool near = a.y >= depth, far = b.y >= depth;
                    if (near) polygon.Add(a);
                    // A crossing point is added only when the side changes state, so a.y and b.y
                    // differ and the division is defined. With a.y = 2, b.y = 8 and depth 5, the
                    // point sits at 0.5.
                    if (near != far)
                        polygon.Add(Vector3.Lerp(a, b, (depth - a.y) / (b.y - a.y)));
                }
                if (polygon.Count >= 3)
                {
                    int offset = vertices.Count;
                    foreach (var point in polygon)
                        vertices.Add(new Vector3(point.x, -depth * scale + .05f, point.z));
                    // Fan triangulation is valid because a convex triangle clipped by one plane
                    // stays convex.
                    for (int fan = 1; fan < polygon.Count - 1; fan++)
                        indices.AddRange(new[] { offset, offset + fan, offset + fan + 1 });
                }
            }
            var mesh = new Mesh { name = "Depth film " + depth + " m",
                indexFormat = IndexFormat.UInt32, vertices = vertices.ToArray(),
                triangles = indices.ToArray() };
            mesh.RecalculateBounds(); return mesh;
        }
        /// <summary>
        /// Samples hold x and z position with positive depth in y, and Triangles holds index
        /// triples into Samples.
        /// </summary>
        public sealed class Surface
        {
            public Vector3[] Samples;
            public int[] Triangles;
        }
        private sealed class Edge
        {
            /// <summary>
            /// Count is the number of triangle sides mapped to this edge; Mid is its midpoint
            /// index, or A when not refining.
            /// </summary>
            public int A, B, Mid, Count;
        }
        internal sealed class EdgeKeyComparer : IEqualityComparer<long>
        {
            public bool Equals(long a, long b) => a == b;
            /// <summary>
            /// Shifts and multiplies mix the high half into the low bits, then the halves are
            /// folded into 32 bits. Keys that differ only in their upper half still spread.
            /// </summary>
            public int GetHashCode(long key)
            {
                unchecked
                {
                    ulong h = (ulong)key;
                    h = (h ^ (h >> 33)) * 0xff51afd7ed558ccd;
                    h = (h ^ (h >> 33)) * 0xc4ceb9fe1a85ec53;
                    h ^= h >> 33;
                    return (int)(h ^ (h >> 32));
                }
            }
        }
    }
}
