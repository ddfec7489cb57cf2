/*
 * Provides height, land-cover and intersection queries over a scaled terrain triangle mesh, and
 * drapes lines, polygons, roads and building foundations onto that surface. The constructor sorts
 * every triangle into one of two uniform XZ grids, so each query only tests nearby triangles.
 * Point queries use barycentric coordinates on the matching triangle. Area queries clip footprints
 * against each candidate triangle and emit lifted pieces into a Patch. Each Patch is a triangle
 * soup in which every triangle owns three fresh vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
public sealed class LandSurfaceGeometry
{
    private readonly Vector3[] vertices;
    private readonly int[] triangles;
    private readonly int[] cover;
    private const float BinSize = 100f;
    private const float LargeBinSize = 2000f;    
    public const float Clearance = 0.18f;
    /// <summary>
    /// Counts grid entries across both grids, so a triangle spanning four cells counts four times.
    /// </summary>
    public long IndexedReferences => bins.Values.Sum(p => (long)p.Count) + largeBins.Values.Sum(p => (long)p.Count);
    /// <summary>
    /// Keys are 100-unit cell coordinates, and values hold triangle start offsets (multiples of 3)
    /// in ascending order because the constructor adds them in index order.
    /// </summary>
    private readonly Dictionary<Vector2Int, List<int>> bins = new Dictionary<Vector2Int, List<int>>();
    /// <summary>
    /// Holds only triangles too large for the fine grid, keyed by 2000-unit cells, so each triangle
    /// lives in exactly one of the two grids.
    /// </summary>
    private readonly Dictionary<Vector2Int, List<int>> largeBins = new Dictionary<Vector2Int, List<int>>();
    /// <summary>
    /// Vertex heights are elevation times scale; with referenceFloor they are raised to at least
    /// 0.015. Each triangle is registered in every cell its XZ bounding box touches.
    /// </summary>
    public LandSurfaceGeometry(LandVertex[] points, int[] indices, float scale, bool referenceFloor = false)
    {
        vertices = points.Select(p => new Vector3(p.x, referenceFloor ? Mathf.Max(0.015f, p.elevation * scale) : p.elevation * scale, p.z)).ToArray();
        triangles = indices;
        cover = points.Select(p => p.landCover).ToArray();
        for (int t = 0; t < indices.Length; t += 3)
        {
            Vector3 a = vertices[indices[t]], b = vertices[indices[t + 1]], c = vertices[indices[t + 2]];
            int minX = Cell(Mathf.Min(a.x, Mathf.Min(b.x, c.x)));
            int maxX = Cell(Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
            int minZ = Cell(Mathf.Min(a.z, Mathf.Min(b.z, c.z)));
            int maxZ = Cell(Mathf.Max(a.z, Mathf.Max(b.z, c.z)));
            Dictionary<Vector2Int, List<int>> grid = bins;
            // A triangle whose box covers more than 64 fine cells goes to the coarse grid instead.
            // For example, a 900×900 box spans about 10×10 = 100 fine cells, so it moves to the
            // coarse grid and needs one or four coarse entries.
            if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > 64)
            {
                grid = largeBins;
                minX = LargeCell(Mathf.Min(a.x, Mathf.Min(b.x, c.x))); maxX = LargeCell(Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
                minZ = LargeCell(Mathf.Min(a.z, Mathf.Min(b.z, c.z))); maxZ = LargeCell(Mathf.Max(a.z, Mathf.Max(b.z, c.z)));
            }
            for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
            {
                var key = new Vector2Int(x, z); if (!grid.TryGetValue(key, out List<int> list)) grid[key] = list = new List<int>(); list.Add(t);
            }
        }
    }
    private static int Cell(float n) => Mathf.FloorToInt(n / BinSize);
    private static int LargeCell(float n) => Mathf.FloorToInt(n / LargeBinSize);
    private static Vector2 Xz(Vector3 p) => new Vector2(p.x, p.z);
    private static double Cross(Vector2 a, Vector2 b) => (double)a.x * b.y - (double)a.y * b.x;
    /// <summary>
    /// Collects triangles from the footprint's bounding box in both grids and yields each one once.
    /// These are only box overlaps; callers still do exact tests.
    /// </summary>
    private IEnumerable<int> Candidates(IList<Vector2> footprint)
    {
        if (footprint.Count == 0) yield break;
        int minX = Cell(footprint.Min(p => p.x)), maxX = Cell(footprint.Max(p => p.x)), minZ = Cell(footprint.Min(p => p.y)), maxZ = Cell(footprint.Max(p => p.y));
        var seen = new HashSet<int>();
        for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
          if (bins.TryGetValue(new Vector2Int(x, z), out List<int> list)) foreach (int t in list) if (seen.Add(t)) yield return t;
        minX = LargeCell(footprint.Min(p => p.x)); maxX = LargeCell(footprint.Max(p => p.x)); minZ = LargeCell(footprint.Min(p => p.y)); maxZ = LargeCell(footprint.Max(p => p.y));
        for (int x = minX; x <= maxX; x++) for (int z = minZ; z <= maxZ; z++)
          if (largeBins.TryGetValue(new Vector2Int(x, z), out List<int> list)) foreach (int t in list) if (seen.Add(t)) yield return t;
    }
    /// <summary>
    /// Interpolates height with barycentric weights u (for vertex 1) and v (for vertex 2). It does
    /// not check containment, so points outside the triangle get an extrapolated plane height. It
    /// also needs a triangle with nonzero XZ area.
    /// </summary>
    private float Height(int t, Vector2 p)
    {
        Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
        double denom = Cross(Xz(b) - Xz(a), Xz(c) - Xz(a));
        double u = Cross(p - Xz(a), Xz(c) - Xz(a)) / denom, v = Cross(Xz(b) - Xz(a), p - Xz(a)) / denom;
        return (float)(a.y + (b.y - a.y) * u + (c.y - a.y) * v);
    }
    public bool TryHeight(float x, float z, out float height) => TrySample(x, z, out height, out _);
    /// <summary>
    /// Tests the axis-aligned square [x, x+size]×[z, z+size] against both grids and returns on the
    /// first triangle that overlaps it.
    /// </summary>
    public bool IntersectsSquare(float x, float z, float size)
    {
        int minX = Cell(x), maxX = Cell(x + size), minZ = Cell(z), maxZ = Cell(z + size);
        for (int cx = minX; cx <= maxX; cx++) for (int cz = minZ; cz <= maxZ; cz++)
          if (bins.TryGetValue(new Vector2Int(cx, cz), out List<int> items)) foreach (int t in items) if (TriangleSquare(t, x, z, size)) return true;
        minX = LargeCell(x); maxX = LargeCell(x + size); minZ = LargeCell(z); maxZ = LargeCell(z + size);
        for (int cx = minX; cx <= maxX; cx++) for (int cz = minZ; cz <= maxZ; cz++)
          if (largeBins.TryGetValue(new Vector2Int(cx, cz), out List<int> items)) foreach (int t in items) if (TriangleSquare(t, x, z, size)) return true;
        return false;
    }
    /// <summary>
    /// Uses a separating-axis test. Degenerate triangles never count, the bounding-box check covers
    /// the X and Z axes, and the three edge normals are checked in SeparateSquare.
    /// </summary>
    private bool TriangleSquare(int t, float x, float z, float size)
    {
        Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
        if (Math.Abs((double)(b.x - a.x) * (c.z - a.z) - (double)(b.z - a.z) * (c.x - a.x)) < 1e-12) return false;
        if (Math.Max(a.x, Math.Max(b.x, c.x)) < x || Math.Min(a.x, Math.Min(b.x, c.x)) > x + size || Math.Max(a.z, Math.Max(b.z, c.z)) < z || Math.Min(a.z, Math.Min(b.z, c.z)) > z + size) return false;
        double cx = x + size / 2f, cz = z + size / 2f, half = size / 2f;
        return !SeparateSquare(b.x - a.x, b.z - a.z, a, b, c, cx, cz, half) && !SeparateSquare(c.x - b.x, c.z - b.z, a, b, c, cx, cz, half) && !SeparateSquare(a.x - c.x, a.z - c.z, a, b, c, cx, cz, half);
    }
    /// <summary>
    /// Projects the triangle and the square onto the unnormalized edge normal. The square's
    /// projected half-extent is half·(|nx|+|nz|), so scaling cancels out on both sides.
    /// </summary>
    private static bool SeparateSquare(float dx, float dz, Vector3 a, Vector3 b, Vector3 c, double cx, double cz, double half)
    {
        double nx = -dz, nz = dx;
        double projection = a.x * nx + a.z * nz, projection2 = b.x * nx + b.z * nz, projection3 = c.x * nx + c.z * nz;
        double center = cx * nx + cz * nz, radius = half * (Math.Abs(nx) + Math.Abs(nz));
        return Math.Max(projection, Math.Max(projection2, projection3)) < center - radius || Math.Min(projection, Math.Min(projection2, projection3)) > center + radius;
    }
    /// <summary>
    /// Falls back to the closest point on any nearby triangle edge within tolerance. Distances are
    /// compared squared, so 0.003 becomes 9e-6. The height is then lerped along that edge, which
    /// catches points that slip through the barycentric tolerance on shared edges.
    /// </summary>
    public bool TryHeightOnEdge(float x, float z, out float height, float tolerance = .003f)
    {
        if (TryHeight(x, z, out height)) return true;
        var p = new Vector2(x, z); float best = tolerance * tolerance; bool found = false;
        foreach (int t in LineCandidates(p, p))
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = vertices[triangles[t + i]], b = vertices[triangles[t + (i + 1) % 3]]; Vector2 e = Xz(b) - Xz(a);
                float u = Mathf.Clamp01(Vector2.Dot(p - Xz(a), e) / Mathf.Max(e.sqrMagnitude, 1e-12f));
                float distance = (p - (Xz(a) + e * u)).sqrMagnitude;
                if (distance <= best) { best = distance; height = Mathf.Lerp(a.y, b.y, u); found = true; }
            }
        return found;
    }
    /// <summary>
    /// Walks from a to b in steps of at most 50 units and gathers the 3×3 fine cells and 3×3 coarse
    /// cells around each sample. For d = (120, 30), steps = ceil(120/50) = 3, so samples fall at 0,
    /// 1/3, 2/3 and 1. With a == b it inspects the neighbourhood of one point.
    /// </summary>
    private IEnumerable<int> LineCandidates(Vector2 a, Vector2 b)
    {
        var seen = new HashSet<int>(); var seenLarge = new HashSet<Vector2Int>(); Vector2 d = b - a;
        int steps = Math.Max(1, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y)) / 50f));
        for (int i = 0; i <= steps; i++)
        {
            Vector2 p = a + d * ((float)i / steps); int cx = Cell(p.x), cz = Cell(p.y);
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                if (bins.TryGetValue(new Vector2Int(cx + dx, cz + dz), out List<int> items)) foreach (int t in items) if (seen.Add(t)) yield return t;
            cx = LargeCell(p.x); cz = LargeCell(p.y);
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                var key = new Vector2Int(cx + dx, cz + dz);
                if (seenLarge.Add(key) && largeBins.TryGetValue(key, out List<int> items)) foreach (int t in items) if (seen.Add(t)) yield return t;
            }
        }
    }
    /// <summary>
    /// Splits each path segment at terrain triangle boundaries and returns continuous polylines,
    /// each with at least two points, lifted by offset. Path Y values are ignored. A run carries
    /// over between segments and only breaks at a gap.
    /// </summary>
    public List<Vector3[]> DrapeLine(IList<Vector3> path, float offset = Clearance)
    {
        var result = new List<Vector3[]>(); var run = new List<Vector3>();
        void Flush() { if (run.Count > 1) result.Add(run.ToArray()); run.Clear(); }
        for (int segment = 1; segment < path.Count; segment++)
        {
            Vector2 a = Xz(path[segment - 1]), b = Xz(path[segment]), d = b - a;
            var changes = new List<Tuple<float, float, int>>();
            foreach (int t in LineCandidates(a, b))
            {
                Vector2 p = Xz(vertices[triangles[t]]), q = Xz(vertices[triangles[t + 1]]), r = Xz(vertices[triangles[t + 2]]);
                double orientation = Cross(q - p, r - p); if (Math.Abs(orientation) < 1e-9) continue;
                // Clips the parameter range [0,1] of a+d·s against each edge half-plane, with the
                // sign making "inside" independent of triangle winding. Low and high end up as the
                // sub-range inside the triangle.
                double sign = Math.Sign(orientation), low = 0, high = 1; Vector2[] corners = { p, q, r }; bool inside = true;
                for (int edge = 0; edge < 3; edge++)
                {
                    Vector2 e = corners[(edge + 1) % 3] - corners[edge];
                    double f = sign * Cross(e, a - corners[edge]), c = sign * Cross(e, d);
                    // A segment parallel to an edge is kept or rejected in full by which side its
                    // start lies on.
                    if (Math.Abs(c) < 1e-10) { if (f < -1e-7) { inside = false; break; } continue; }
                    if (c > 0) low = Math.Max(low, -f / c); else high = Math.Min(high, -f / c);
                }
                if (inside && high - low > 1e-7) changes.Add(Tuple.Create((float)low, (float)high, t));
            }
            float previous = 0f;
            // Intervals are sorted by start, and each is trimmed to begin at the furthest end
            // reached so far. Overlapping triangles along a shared edge therefore never emit
            // backward pieces, and previous never decreases.
            foreach (Tuple<float, float, int> change in changes.OrderBy(s => s.Item1).ThenBy(s => s.Item2))
            {
                float start = Mathf.Max(previous, change.Item1), end = change.Item2;
                if (end - start < 1e-7f) continue;
                Vector2 s0 = a + d * start, s1 = a + d * end;
                // Edge-snapped heights are preferred so adjacent triangles agree at their shared
                // boundary. The owning triangle's plane is used only when no edge is within
                // tolerance.
                float y0 = TryHeightOnEdge(s0.x, s0.y, out float h0) ? h0 : Height(change.Item3, s0);
                float y1 = TryHeightOnEdge(s1.x, s1.y, out float h1) ? h1 : Height(change.Item3, s1);
                var p0 = new Vector3(s0.x, y0 + offset, s0.y); var p1 = new Vector3(s1.x, y1 + offset, s1.y);
                // A new piece that starts more than 0.01 units (squared 1e-4) from the run's last
                // point begins a new polyline.
                if (run.Count > 0 && (run[run.Count - 1] - p0).sqrMagnitude > 1e-4f) Flush();
                if (run.Count == 0) run.Add(p0); run.Add(p1); previous = end;
            }
            // If the terrain did not cover the segment to its end, the run is closed so it does
            // not bridge the uncovered gap.
            if (previous < .99999f) Flush();
        }
        Flush(); return result;
    }
    /// <summary>
    /// Checks only the single fine cell and single coarse cell containing the point. The two
    /// ascending lists are merged so the lowest-indexed containing triangle wins, matching the
    /// order a full scan would give.
    /// </summary>
    public bool TrySample(float x, float z, out float height, out int landCover)
    {
        var point = new Vector2(x, z); height = 0; landCover = 0;
        if (!bins.TryGetValue(new Vector2Int(Cell(x), Cell(z)), out List<int> smallItems)) smallItems = null;
        if (!largeBins.TryGetValue(new Vector2Int(LargeCell(x), LargeCell(z)), out List<int> largeItems)) largeItems = null;
        int a = 0, b = 0;
        while (a < (smallItems?.Count ?? 0) || b < (largeItems?.Count ?? 0))
        {
            int t = (b >= (largeItems?.Count ?? 0) || (a < (smallItems?.Count ?? 0) && smallItems[a] < largeItems[b])) ? smallItems[a++] : largeItems[b++];
            Vector2 p0 = Xz(vertices[triangles[t]]), p1 = Xz(vertices[triangles[t + 1]]), p2 = Xz(vertices[triangles[t + 2]]);
            double denominator = Cross(p1 - p0, p2 - p0); if (Math.Abs(denominator) < 1e-10) continue;
            double u = Cross(point - p0, p2 - p0) / denominator, v = Cross(p1 - p0, point - p0) / denominator;
            if (u < -1e-5 || v < -1e-5 || u + v > 1.00001) continue;
            // Land cover comes from the corner with the largest barycentric weight: w for vertex
            // 0, u for vertex 1, v for vertex 2. For example, u=0.5, v=0.2 gives w=0.3, so vertex
            // 1's cover is returned.
            height = Height(t, point); double w = 1 - u - v; int corner = w >= u && w >= v ? 0 : u >= v ? 1 : 2; landCover = cover[triangles[t + corner]]; return true;
        }
        return false;
    }
    /// <summary>
    /// Clips the footprint polygon against each candidate triangle, one edge half-plane at a time,
    /// then fan-triangulates the piece and lifts it onto that triangle's plane. The fan from
    /// clip[0] relies on the clipped piece being convex, which holds for a convex footprint.
    /// Footprints under 3 points produce nothing.
    /// </summary>
    public void Drape(Patch patch, IList<Vector2> footprint, float offset = Clearance)
    {
        if (footprint.Count < 3) return;
        foreach (int t in Candidates(footprint))
        {
            Vector3 At(Vector2 p) => new Vector3(p.x, Height(t, p) + offset, p.y);
            Vector2 a = Xz(vertices[triangles[t]]), b = Xz(vertices[triangles[t + 1]]), c = Xz(vertices[triangles[t + 2]]);
            double sign = Math.Sign(Cross(b - a, c - a)); if (sign == 0) continue;
            var clip = new List<Vector2>(footprint);
            Vector2[] corners = { a, b, c };
            for (int corner = 0; corner < 3 && clip.Count > 0; corner++)
            {
                Vector2 origin = corners[corner], edge = corners[(corner + 1) % 3] - origin;
                var output = new List<Vector2>(); Vector2 previous = clip[clip.Count - 1];
                double previousSideValue = Cross(edge, previous - origin) * sign;
                foreach (Vector2 current in clip)
                {
                    double thisSideValue = Cross(edge, current - origin) * sign;
                    bool previousInside = previousSideValue >= 0, thisInside = thisSideValue >= 0;
                    // Adds the crossing point where the polygon edge changes side, interpolating
                    // by the ratio of the signed distances.
                    if (previousInside != thisInside) output.Add(Vector2.LerpUnclamped(previous, current, (float)(previousSideValue / (previousSideValue - thisSideValue))));
                    if (thisInside) output.Add(current);
                    previous = current; previousSideValue = thisSideValue;
                }
                clip = output;
            }
            if (clip.Count < 3) continue;
            for (int i = 1; i + 1 < clip.Count; i++)
            {
                if (Math.Abs(Cross(clip[i] - clip[0], clip[i + 1] - clip[0])) < 1e-7) continue;
                Vector3 p0 = At(clip[0]), p1 = At(clip[i]), p2 = At(clip[i + 1]);
                // Each output triangle is wound so its normal points up (positive Y), whatever the
                // footprint's winding.
                if (Vector3.Cross(p1 - p0, p2 - p0).y < 0) patch.Triangle(p0, p2, p1); else patch.Triangle(p0, p1, p2);
            }
        }
    }
    /// <summary>
    /// Drapes each of the object's triangles separately, so the surface follows the object's own
    /// triangulation cut by terrain triangles.
    /// </summary>
    public Patch Pavement(LandObject item)
    {
        var result = new Patch();
        for (int t = 0; t < item.triangles.Length; t += 3) Drape(result, new[] { XzSource(item.vertices[item.triangles[t]]), XzSource(item.vertices[item.triangles[t + 1]]), XzSource(item.vertices[item.triangles[t + 2]]) });
        return result;
    }
    private static Vector2 XzSource(LandVertex p) => new Vector2(p.x, p.z);
    /// <summary>
    /// Each segment becomes a quad of the given width. A 12-sided disc of the same radius at every
    /// point fills the joints and ends, so overlapping triangles are expected. Zero-length segments
    /// are skipped.
    /// </summary>
    public Patch Road(LandPath path, float width)
    {
        var result = new Patch(); float radius = width / 2f;
        for (int i = 1; i < path.points.Length; i++)
        {
            Vector2 a = XzSource(path.points[i - 1]), b = XzSource(path.points[i]), d = b - a;
            if (d.sqrMagnitude < 1e-8f) continue;
            Vector2 n = new Vector2(-d.y, d.x).normalized * radius;
            Drape(result, new[] { a + n, b + n, b - n, a - n });
        }
        foreach (LandVertex p in path.points)
        {
            Vector2 c = XzSource(p); var ring = new Vector2[12];
            for (int i = 0; i < ring.Length; i++) ring[i] = c + new Vector2(Mathf.Cos(i * Mathf.PI / 6f), Mathf.Sin(i * Mathf.PI / 6f)) * radius;
            Drape(result, ring);
        }
        return result;
    }
    /// <summary>
    /// Drapes with zero offset and returns the highest clipped vertex. Only polygon corners and
    /// terrain-edge crossings are sampled, and null means no terrain lies under the footprint.
    /// </summary>
    public float? MaximumUnder(IList<Vector2> footprint)
    {
        var result = new Patch();
        Drape(result, footprint, 0);
        return result.Vertices.Count > 0 ? result.Vertices.Max(p => p.y) : (float?)null;
    }
    /// <summary>
    /// Sets the building's floor at the highest draped point under its footprint, which already
    /// includes Clearance. Without terrain underneath, it uses the stored base elevation plus
    /// Clearance, and returns null if neither exists. Corners keep their scaled height above the
    /// object's lowest vertex.
    /// </summary>
    public Vector3[] Building(LandObject item, float scale, out Patch foundation)
    {
        Patch surface = Pavement(item); foundation = new Patch();
        if (surface.Vertices.Count == 0 && !item.hasBaseElevation) return null;
        float floor = surface.Vertices.Count > 0 ? surface.Vertices.Max(p => p.y) : item.baseElevation * scale + Clearance;
        float oldBase = item.vertices.Min(p => p.elevation);
        Vector3[] corners = item.vertices.Select(p => new Vector3(p.x, floor + (p.elevation - oldBase) * scale, p.z)).ToArray();
        // Builds an order-independent key from round-trip strings of both endpoints, so shared
        // edges match only when their coordinates are bit-identical.
        string Key(Vector2 p, Vector2 q) { string a = p.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + p.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture), b = q.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + q.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture); return string.CompareOrdinal(a, b) < 0 ? a + "/" + b : b + "/" + a; }
        var edges = new Dictionary<string, Tuple<Vector2, Vector2, int>>();
        for (int t = 0; t < item.triangles.Length; t += 3)
        {
            Vector2[] c = { XzSource(item.vertices[item.triangles[t]]), XzSource(item.vertices[item.triangles[t + 1]]), XzSource(item.vertices[item.triangles[t + 2]]) };
            if (Math.Abs(Cross(c[1] - c[0], c[2] - c[0])) < 1e-7) continue;
            // Counts how many non-degenerate triangles use each edge; edges used once form the
            // outline.
            for (int i = 0; i < 3; i++) { Vector2 p = c[i], q = c[(i + 1) % 3]; string key = Key(p, q); edges[key] = Tuple.Create(p, q, edges.TryGetValue(key, out Tuple<Vector2, Vector2, int> e) ? e.Item3 + 1 : 1); }
        }
        // The foundation's top is the draped surface flattened to floor height. Vertices are added
        // in the same order, so the copied triangle indices stay valid.
        foreach (Vector3 p in surface.Vertices) foundation.Vertices.Add(new Vector3(p.x, floor, p.z));
        foundation.Triangles.AddRange(surface.Triangles);
        foreach (Tuple<Vector2, Vector2, int> edge in edges.Values.Where(e => e.Item3 == 1))
        {
            // Collects the fractions along the outline edge where it crosses terrain triangle
            // edges, so each wall strip sits on a single terrain plane.
            Vector2 a = edge.Item1, b = edge.Item2, d = b - a; var ratios = new SortedSet<double> { 0, 1 };
            foreach (int t in Candidates(new[] { a, b })) for (int i = 0; i < 3; i++)
                {
                    Vector2 q = Xz(vertices[triangles[t + i]]), e = Xz(vertices[triangles[t + (i + 1) % 3]]) - q;
                    double denom = Cross(d, e); if (Math.Abs(denom) < 1e-10) continue;
                    double ratio = Cross(q - a, e) / denom, uv = Cross(q - a, d) / denom;
                    if (ratio > 0 && ratio < 1 && uv >= 0 && uv <= 1) ratios.Add(ratio);
                }
            double[] boundaries = ratios.ToArray();
            for (int segment = 1; segment < boundaries.Length; segment++)
            {
                Vector2 s0 = a + d * (float)boundaries[segment - 1], s1 = a + d * (float)boundaries[segment];
                // A wall piece is built only where the terrain exists at both ends and the
                // midpoint of the sub-segment.
                if (TryHeight((s0.x + s1.x) / 2f, (s0.y + s1.y) / 2f, out _) && TryHeight(s0.x, s0.y, out float boundaryHeightA) && TryHeight(s1.x, s1.y, out float boundaryHeightB))
                {
                    var g0 = new Vector3(s0.x, boundaryHeightA + Clearance, s0.y); var g1 = new Vector3(s1.x, boundaryHeightB + Clearance, s1.y);
                    var b0 = new Vector3(s0.x, floor, s0.y); var b1 = new Vector3(s1.x, floor, s1.y);
                    // Emits each wall quad with both windings so it renders from either side. Each
                    // piece runs from the terrain plus Clearance up to the floor.
                    foundation.Triangle(g0, b0, g1); foundation.Triangle(g1, b0, b1); foundation.Triangle(g1, b0, g0); foundation.Triangle(b1, b0, g1);
                }
            }
        }
        return corners;
    }
    /// <summary>
    /// An unindexed triangle list: each triangle gets three new vertices, and nearly zero-area
    /// triangles (squared cross product under 1e-10) are dropped.
    /// </summary>
    public sealed class Patch
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<int> Triangles = new List<int>();
        public void Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-10f) return;
            int i = Vertices.Count; Vertices.Add(a); Vertices.Add(b); Vertices.Add(c);
            Triangles.Add(i); Triangles.Add(i + 1); Triangles.Add(i + 2);
        }
    }
}
}
