/*
 * Positions a camera over ChartAnnotationSurface and finds where rays meet it. Camera placement
 * and ray hits both rely on the shared Clearance setting, which the settings panel edits. The same
 * file reduces surface meshes by merging interior vertices per grid cell, builds a synthetic depth
 * grid from an analytic function, and smooths normals by blending neighbouring grid cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selronor.Demo
{
    public static class SurfaceCamera
    {
        public static float Clearance = 2;
        public static float MaximumDistance = 80000000;

        public static Vector3 Pivot(Vector3 p) { ChartAnnotationSurface.TryHeight(p.x, p.z, out p.y); return p; }

        /// <summary>
        /// Raises a point to at least Clearance above the surface, and returns points that are
        /// already higher unchanged.
        /// </summary>
        public static Vector3 Constrain(Vector3 p)
        {
            ChartAnnotationSurface.TryHeight(p.x, p.z, out float h);
            p.y = Mathf.Max(p.y, h + Clearance);
            return p;
        }

        public static void Place(Camera camera, Vector3 pivot, float distance, float pitch, float yaw,
            bool surfacePivot = true)
        {
            if (surfacePivot) pivot = Pivot(pivot);
            distance = Mathf.Clamp(distance, Clearance, MaximumDistance);
            // The near plane scales with distance but stays within limits. For example, with
            // Clearance 2 and distance 1000, max(min(0.5, 0.2), 0.05, 1.0) gives 1.0.
            camera.nearClipPlane = Mathf.Max(Mathf.Min(0.5f, Clearance * 0.1f), 0.05f, distance * 0.001f);
            // The far plane grows with distance, so a distance of 1000 gives 25000, and it is held
            // between 20000 and 160000000.
            camera.farClipPlane = Mathf.Clamp(distance * 5 + 20000, 20000, 160000000);
            var rotation = Quaternion.Euler(pitch, yaw, 0);
            // The camera sits distance behind the pivot along the rotated forward axis. Constrain
            // may then lift it, so the actual distance can exceed the requested one.
            camera.transform.position = Constrain(pivot + rotation * new Vector3(0, 0, -distance));
            camera.transform.LookAt(pivot, rotation * Vector3.up);
        }

        /// <summary>
        /// Finds the first point along the ray at or below the surface. If no sample reaches the
        /// surface within maximum, it returns false with a zero point.
        /// </summary>
        public static bool Raycast(Ray ray, out Vector3 point, float maximum = 120000000)
        {
            float lower = 0;
            ChartAnnotationSurface.TryHeight(ray.origin.x, ray.origin.z, out float floor);
            // Sample distances grow geometrically (0.5, 1.15, 1.995, ...), so distant hits need
            // few steps. lower tracks the last distance still above the surface.
            for (float upper = 0.5f; upper <= maximum; upper = upper * 1.3f + 0.5f)
            {
                var p = ray.GetPoint(upper);
                ChartAnnotationSurface.TryHeight(p.x, p.z, out float h);
                if (p.y > h) { lower = upper; continue; }
                // The hit lies between lower and upper, and 22 halvings shrink that bracket about
                // four million times.
                float high = upper;
                for (int i = 0; i < 22; i++)
                {
                    float middle = (lower + high) * 0.5f;
                    var q = ray.GetPoint(middle);
                    ChartAnnotationSurface.TryHeight(q.x, q.z, out h);
                    if (q.y <= h) high = middle; else lower = middle;
                }
                // high only ever moves to points at or below the surface, so the returned point
                // never sits above it.
                point = ray.GetPoint(high);
                return true;
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Draws the settings controls with GUILayout, so it belongs in an OnGUI pass. The far
        /// limit is shown in kilometres by dividing by 1000.
        /// </summary>
        public static void DrawPanel()
        {
            GUILayout.Label("Kameran etäisyys pinnasta: " + Clearance.ToString("F1") + " m");
            Clearance = GUILayout.HorizontalSlider(Clearance, 0.25f, 50);
            GUILayout.Label("Kaukoraja: " + (MaximumDistance / 1000).ToString("F0") + " km");
            MaximumDistance = GUILayout.HorizontalSlider(MaximumDistance, 100000, 80000000);
        }
    }

    /// <summary>
    /// Builds a lower-resolution display copy of a surface tile.  Boundary
    /// vertices keep their exact positions so adjacent tiles remain watertight;
    /// interior vertices sharing a grid cell are merged.
    /// </summary>
    public static class SurfaceMeshLod
    {
        public sealed class Result
        {
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Color[] Colors;
            public Vector2[] Uv;
            public int[] Indices;
        }

        /// <summary>
        /// metres is the grid cell size in x and z, and normals must match vertices. When colors or
        /// uv are null, the result carries null for them.
        /// </summary>
        public static Result Reduce(Vector3[] vertices, int[] indices, Vector3[] normals,
            Color[] colors, Vector2[] uv, float metres)
        {
            var edges = new Dictionary<long, int>(new SeabedDisplay.EdgeKeyComparer());
            void Edge(int a, int b)
            {
                // Orders the pair so both windings give one key. For example, (7,3) and (3,7) both
                // become 3<<32|7.
                long key = ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
                edges.TryGetValue(key, out int c);
                edges[key] = c + 1;
            }
            for (int i = 0; i < indices.Length; i += 3)
            {
                Edge(indices[i], indices[i + 1]); Edge(indices[i + 1], indices[i + 2]); Edge(indices[i + 2], indices[i]);
            }
            var boundary = new HashSet<int>();
            // An edge used by only one triangle lies on the open border of the mesh, so both of
            // its ends are kept as boundary vertices.
            foreach (var pair in edges) if (pair.Value == 1)
            {
                boundary.Add((int)(pair.Key >> 32)); boundary.Add((int)pair.Key);
            }
            var cells = new Dictionary<Vector2Int, int>();
            var remap = new int[vertices.Length];
            var outVertices = new List<Vector3>(); var outNormals = new List<Vector3>();
            var outColors = new List<Color>(); var outUv = new List<Vector2>(); var counts = new List<int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                var cell = new Vector2Int(Mathf.FloorToInt(vertices[i].x / metres), Mathf.FloorToInt(vertices[i].z / metres));
                // An interior vertex joins the first earlier interior vertex in its cell. Boundary
                // vertices never enter cells, so each one gets its own slot and averages to
                // exactly its own position.
                if (!boundary.Contains(i) && cells.TryGetValue(cell, out int existing)) { remap[i] = existing; }
                else
                {
                    existing = outVertices.Count; if (!boundary.Contains(i)) cells[cell] = existing;
                    outVertices.Add(Vector3.zero); outNormals.Add(Vector3.zero); outColors.Add(Color.clear); outUv.Add(Vector2.zero); counts.Add(0);
                    remap[i] = existing;
                }
                outVertices[existing] += vertices[i]; outNormals[existing] += normals[i];
                outColors[existing] += colors != null ? colors[i] : Color.white;
                if (uv != null) outUv[existing] += uv[i];
                counts[existing]++;
            }
            for (int i = 0; i < outVertices.Count; i++)
            {
                outVertices[i] /= counts[i]; outNormals[i] = outNormals[i].normalized;
                outColors[i] /= counts[i]; outUv[i] /= counts[i];
            }
            var output = new List<int>(); var seen = new HashSet<Vector3Int>();
            for (int i = 0; i < indices.Length; i += 3)
            {
                int a = remap[indices[i]], b = remap[indices[i + 1]], c = remap[indices[i + 2]];
                // Triangles whose corners merged into each other are dropped.
                if (a == b || b == c || c == a) continue;
                int lowest = Mathf.Min(a, Mathf.Min(b, c)), highest = Mathf.Max(a, Mathf.Max(b, c));
                // The key is the sorted corner triple, with a+b+c-lowest-highest as the middle
                // index, so the same three vertices are dropped on repeat whatever their winding.
                if (!seen.Add(new Vector3Int(lowest, a + b + c - lowest - highest, highest))) continue;
                output.Add(a); output.Add(b); output.Add(c);
            }
            return new Result { Vertices = outVertices.ToArray(), Normals = outNormals.ToArray(), Colors = colors != null ? outColors.ToArray() : null, Uv = uv != null ? outUv.ToArray() : null, Indices = output.ToArray() };
        }
    }

    /// <summary>
    /// Compact synthetic bay for the regression suite: a deep channel, a reef,
    /// and gentle undulation, sampled at each cell's shallowest point.
    /// </summary>
    public static class SyntheticBay
    {
        public const int Width = 64, Height = 48;
        public const double CellSize = 5;
        /// <summary>
        /// Starts from 13, subtracts Gaussian terms centred at (155,120) and (235,65) and a ±3 sine
        /// undulation, and never returns below -2. At (0,0) both Gaussians are negligible and the
        /// sine is 0, giving about 13.
        /// </summary>
        public static double Depth(double x, double z)
        {
            const double channelWidth = 1500, channelDepth = 23, interiorDepth = 13;
            double channel = channelDepth * Math.Exp(-((x - 155) * (x - 155) / channelWidth + (z - 120) * (z - 120) / 850));
            double reef = 8 * Math.Exp(-((x - 235) * (x - 235) / 1400 + (z - 65) * (z - 65) / 450));
            return Math.Max(-2, interiorDepth - channel - reef - 3 * Math.Sin(x / 90) * Math.Sin(z / 65));
        }
        public static Selronor.Core.DepthGrid Create()
        {
            var depths = new double[Width * Height];
            for (int z = 0; z < Height; z++) for (int x = 0; x < Width; x++)
            {
                double shallow = double.PositiveInfinity;
                // Samples a 5 by 5 lattice at quarter-cell steps, far edges included, and keeps
                // the minimum value.
                for (int v = 0; v <= 4; v++) for (int u = 0; u <= 4; u++)
                    shallow = Math.Min(shallow, Depth((x + u / 4.0) * CellSize, (z + v / 4.0) * CellSize));
                depths[z * Width + x] = shallow;
            }
            return new Selronor.Core.DepthGrid(Width, Height, CellSize, depths, null);
        }
    }

    /// <summary>
    /// Triangle normals often differ slightly at a shared vertex, creating a
    /// visible shading cell even when positions match.  Blend them in fixed
    /// projected cells and renormalise per vertex.
    /// </summary>
    public static class TerrainLightingNormals
    {
        public static Vector3[] Soften(Vector3[] points, Vector3[] normals, float radius)
        {
            var buckets = new Dictionary<Vector2Int, Vector3>();
            for (int i = 0; i < points.Length; i++)
            {
                var key = new Vector2Int(Mathf.FloorToInt(points[i].x / radius), Mathf.FloorToInt(points[i].z / radius));
                buckets.TryGetValue(key, out var sum); buckets[key] = sum + normals[i];
            }
            foreach (var key in new List<Vector2Int>(buckets.Keys)) buckets[key] = buckets[key].normalized;
            var output = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // The half-cell shift treats bucket centres as grid nodes. With radius 1, x=1.5
                // gives u=1.0 and lies wholly on bucket 1, while x=2.0 gives tx=0.5 and blends
                // buckets 1 and 2 equally.
                float u = points[i].x / radius - .5f, v = points[i].z / radius - .5f;
                int x = Mathf.FloorToInt(u), z = Mathf.FloorToInt(v);
                float tx = u - x, tz = v - z;
                var sum = Vector3.zero;
                for (int j = 0; j <= 1; j++) for (int k = 0; k <= 1; k++)
                {
                    // Missing neighbours are skipped without reweighting, and the final
                    // normalisation absorbs the lost weight.
                    if (buckets.TryGetValue(new Vector2Int(x + k, z + j), out var n))
                        sum += n * (k == 0 ? 1 - tx : tx) * (j == 0 ? 1 - tz : tz);
                }
                // When no neighbour contributed, or their contributions cancel, the vertex keeps
                // its original normal.
                output[i] = sum.sqrMagnitude > 1e-8f ? sum.normalized : normals[i];
            }
            return output;
        }
    }
}
