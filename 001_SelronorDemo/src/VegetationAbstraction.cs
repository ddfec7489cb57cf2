/*
 * Scatters abstract vegetation patches over a land surface and merges them into one coloured mesh.
 * Build turns path segments and object triangles into obstacles and buckets them in a 200-unit
 * grid. It then visits a 90-unit lattice covering the chart vertices and places one hashed,
 * jittered point per cell. A point becomes a candidate only when its land code and eight rim
 * samples all pass Eligible and no obstacle in its bucket blocks it. Candidates are ordered by
 * hash and capped at 4500. Each one is draped onto the surface as an eight-sided fan, raised into
 * a dome and appended to Result with per-vertex colours and a per-code tally.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selronor.Demo
{
    public static class VegetationAbstraction
    {
        /// <summary>
        /// Geometry.Vertices and Colors are filled in lockstep, so index i of one matches index i
        /// of the other. Classes maps a land code to the number of patches emitted for it, and
        /// Count sums those tallies.
        /// </summary>
        public sealed class Result
        {
            public readonly LandSurfaceGeometry.Patch Geometry = new LandSurfaceGeometry.Patch();
            public readonly List<Color> Colors = new List<Color>();
            public readonly Dictionary<int, int> Classes = new Dictionary<int, int>();
            public int Count { get { return System.Linq.Enumerable.Sum(Classes.Values); } }
        }

        /// <summary>
        /// Deterministic integer mix of a lattice cell's coordinates. Unchecked arithmetic lets the
        /// products wrap, so the same cell always yields the same 32-bit value whatever order cells
        /// are visited in.
        /// </summary>
        private static uint Hash(int x, int z)
        {
            unchecked
            {
                int value = x * 374761393 + z * 668265263 + 1597334677;
                int mixed = (value ^ (int)((uint)value >> 13)) * 1274126177; return (uint)(mixed ^ (int)((uint)mixed >> 16));
            }
        }
        /// <summary>
        /// Takes the byte of h that starts at bit shift and maps it to 0..1, so shifts 0, 8, 16 and
        /// 24 give four separate values from one hash; a byte of 51 gives 0.2.
        /// </summary>
        private static float Random(uint h, int shift) { return ((h >> shift) & 255u) / 255f; }
        private static bool Eligible(int code) { return code == 10 || code == 20 || code == 30 || code == 40 || code == 90 || code == 100; }
        /// <summary>
        /// Distance from p to segment a-b: t is the projection clamped to 0..1, and a zero-length
        /// segment uses t = 0. Example: a=(0,0), b=(10,0), p=(15,3) clamps t to 1, giving the
        /// distance to (10,0), sqrt(34) ≈ 5.83.
        /// </summary>
        private static float Distance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude <= 0f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - a - ab * t).magnitude;
        }
        /// <summary>
        /// Z component of the 2D cross product; its sign tells which side of a-b the point lies on,
        /// and its magnitude is twice the triangle's area.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

        /// <summary>
        /// A path segment A-B with half-width Width, or, when Triangle is set, the triangle A,B,C.
        /// Bounds is a padded box used as a quick reject before the exact test.
        /// </summary>
        private struct Obstacle
        {
            public Vector2 A, B, C;
            public float Width;
            public bool Triangle;
            public Rect Bounds;
        }
        /// <summary>
        /// Segments pass a as the third corner, so the box collapses to the two endpoints plus
        /// padding.
        /// </summary>
        private static Rect Bounds(Vector2 a, Vector2 b, Vector2 c, float padding)
        {
            float x = Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - padding;
            float y = Mathf.Min(a.y, Mathf.Min(b.y, c.y)) - padding;
            float maximumX = Mathf.Max(a.x, Mathf.Max(b.x, c.x)) + padding;
            float maximumY = Mathf.Max(a.y, Mathf.Max(b.y, c.y)) + padding;
            return new Rect(x, y, maximumX - x, maximumY - y);
        }
        private static List<Obstacle> Obstacles(LandChartData data)
        {
            List<Obstacle> result = new List<Obstacle>();
            foreach (LandPath path in data.paths)
            {
                if (path.tunnel) continue;
                // Half-width is the path width, or a default by kind, halved plus 2 of clearance;
                // a track with no width gives 3*0.5+2 = 3.5. The 28 padding exceeds the largest
                // candidate radius of 24, so the box never rejects a point that the exact test
                // would block.
                float half = (path.width > 0f ? path.width : (path.kind == "runway" ? 20f : path.kind == "track" ? 3f : 5f)) * 0.5f + 2f;
                for (int i = 1; i < path.points.Length; i++)
                {
                    Vector2 a = new Vector2(path.points[i - 1].x, path.points[i - 1].z), b = new Vector2(path.points[i].x, path.points[i].z);
                    result.Add(new Obstacle { A = a, B = b, Width = half, Bounds = Bounds(a, b, a, 28f + half) });
                }
            }
            foreach (LandObject obj in data.objects)
            {
                // Triangle entries index into vertices, and only x and z are kept for the 2D test.
                System.Func<int, Vector2> at = index => { LandVertex v = obj.vertices[obj.triangles[index]]; return new Vector2(v.x, v.z); };
                for (int i = 0; i < obj.triangles.Length; i += 3)
                {
                    Vector2 a = at(i), b = at(i + 1), c = at(i + 2);
                    // Near-degenerate triangles, with area under 0.0005, are skipped.
                    if (Mathf.Abs(Cross(b - a, c - a)) < .001f) continue;
                    result.Add(new Obstacle { A = a, B = b, C = c, Triangle = true, Bounds = Bounds(a, b, c, 28f) });
                }
            }
            return result;
        }
        /// <summary>
        /// Segments block when p is within radius plus half-width. For triangles, equal cross signs
        /// mean p is inside whichever way the triangle winds, and an edge within radius+2 also
        /// blocks.
        /// </summary>
        private static bool Blocked(Vector2 p, float radius, List<Obstacle> obstacles)
        {
            foreach (Obstacle obstacle in obstacles)
            {
                if (!obstacle.Bounds.Contains(p)) continue;
                if (!obstacle.Triangle)
                {
                    if (Distance(p, obstacle.A, obstacle.B) < radius + obstacle.Width) return true;
                    continue;
                }
                float one = Cross(obstacle.B - obstacle.A, p-obstacle.A), two = Cross(obstacle.C - obstacle.B, p-obstacle.B), three = Cross(obstacle.A - obstacle.C, p-obstacle.C);
                bool inside = (one >= 0 && two >= 0 && three >= 0) || (one <= 0 && two <= 0 && three <= 0);
                if (inside || Distance(p, obstacle.A, obstacle.B) < radius + 2 ||
                    Distance(p, obstacle.B, obstacle.C) < radius + 2 || Distance(p, obstacle.C, obstacle.A) < radius + 2) return true;
            }
            return false;
        }
        public static Result Build(LandChartData data, LandSurfaceGeometry surface, float heightScale)
        {
            Result result = new Result(); List<Obstacle> obstacles = Obstacles(data);
            Dictionary<Vector2Int, List<Obstacle>> grid = new Dictionary<Vector2Int, List<Obstacle>>();
            // Each obstacle joins every 200-unit cell its padded box overlaps, so looking up only
            // a candidate's own cell still finds every obstacle whose box contains it.
            foreach (Obstacle obstacle in obstacles)
                for (int x = Mathf.FloorToInt(obstacle.Bounds.xMin / 200f); x <= Mathf.FloorToInt(obstacle.Bounds.xMax / 200f); x++)
                for (int z = Mathf.FloorToInt(obstacle.Bounds.yMin / 200f); z <= Mathf.FloorToInt(obstacle.Bounds.yMax / 200f); z++)
                {
                    Vector2Int key = new Vector2Int(x, z); List<Obstacle> cell;
                    if (!grid.TryGetValue(key, out cell)) grid[key] = cell = new List<Obstacle>();
                    cell.Add(obstacle);
                }
            // data.vertices must be non-empty, because Enumerable.Min and Max throw on an empty
            // sequence.
            float minimumX = System.Linq.Enumerable.Min(data.vertices, v=>v.x), maximumX = System.Linq.Enumerable.Max(data.vertices, v=>v.x);
            float minimumZ = System.Linq.Enumerable.Min(data.vertices, v=>v.z), maximumZ = System.Linq.Enumerable.Max(data.vertices, v=>v.z);
            const float scale = 90f;
            List<System.Tuple<uint, Vector2, int, float, float>> candidates = new List<System.Tuple<uint, Vector2, int, float, float>>();
            for (int gridX = Mathf.FloorToInt(minimumX / scale); gridX * scale <= maximumX; gridX++)
            for (int gridZ = Mathf.FloorToInt(minimumZ / scale); gridZ * scale <= maximumZ; gridZ++)
            {
                uint identity = Hash(gridX, gridZ);
                // The offset within the cell lies in 0.2..0.8 of scale, so points of neighbouring
                // cells stay at least 36 apart. Example: gridX=3 with Random 0.5 gives
                // (3+0.2+0.3)*90 = 315.
                Vector2 point = new Vector2((gridX + .2f + .6f * Random(identity, 0)) * scale, (gridZ + .2f + .6f * Random(identity, 8)) * scale);
                int code; float height;
                if (!surface.TrySample(point.x, point.y, out height, out code) || !Eligible(code)) continue;
                // Code 20 gets a radius of 5–9 and code 10 gets 7–11; others get 12–24. Height is
                // 2 for code 100, 1–2 for 20, 4–8 for 10, 0.6 for 90, and 0.25–0.7 otherwise.
                float sizeJitter = Random(identity, 16), radius = code==20 ? 5f + sizeJitter * 4f : code==10 ? 7f + sizeJitter * 4f : 12f + sizeJitter * 12f;
                float visual = code==100 ? 2f : code==20 ? 1f + sizeJitter : code==10 ? 4f + sizeJitter*4f : code==90 ? .6f : .25f+sizeJitter*.45f;
                List<Obstacle> cell; bool rimEligible = true;
                if (grid.TryGetValue(new Vector2Int(Mathf.FloorToInt(point.x / 200f), Mathf.FloorToInt(point.y / 200f)), out cell) && Blocked(point, radius, cell)) continue;
                // Eight rim points at 45° steps must each sample and be eligible; &= keeps false
                // once any one fails.
                for (int i=0; i<8; i++) { Vector2 sample = point + new Vector2(Mathf.Cos(i*Mathf.PI/4f), Mathf.Sin(i*Mathf.PI/4f))*radius; int sampleCode; rimEligible &= surface.TrySample(sample.x, sample.y, out height, out sampleCode) && Eligible(sampleCode); }
                // Tuple items are hash, point, land code, radius and visual height.
                if (rimEligible) candidates.Add(System.Tuple.Create(identity, point, code, radius, visual));
            }
            // Sorting by hash picks a deterministic, scan-order-independent subset when more than
            // 4500 candidates pass.
            foreach (System.Tuple<uint, Vector2, int, float, float> candidate in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(candidates, c=>c.Item1), 4500))
            {
                LandSurfaceGeometry.Patch plant = new LandSurfaceGeometry.Patch();
                Vector2 p = candidate.Item2; float radius = candidate.Item4;
                for (int i=0;i<8;i++) surface.Drape(plant, new[]{p, p+new Vector2(Mathf.Cos(i*Mathf.PI/4), Mathf.Sin(i*Mathf.PI/4))*radius, p+new Vector2(Mathf.Cos((i+1)*Mathf.PI/4), Mathf.Sin((i+1)*Mathf.PI/4))*radius}, .18f);
                // A patch that drapes to nothing is dropped and not counted in Classes.
                if (plant.Vertices.Count == 0) continue;
                // Offset that rebases the plant's local triangle indices into the shared vertex
                // list.
                int first = result.Geometry.Vertices.Count;
                Color colour = LandEnvironment.LandColor(candidate.Item3);
                // Tints toward a fixed green, 10% for code 10 and 40% otherwise. It then scales
                // brightness by 0.85–1.15 from the fourth hash byte and resets alpha, which the
                // multiply also scaled.
                colour = Color.Lerp(colour, new Color(.32f,.48f,.17f), candidate.Item3==10?.1f:.4f);
                colour *= .85f + Random(candidate.Item1,24)*.3f; colour.a = 1f;
                foreach (Vector3 vertex in plant.Vertices)
                {
                    // Blend is 0 at the centre and 1 at the rim, so the lift
                    // height*heightScale*(1-blend²) forms a dome: height 4 at half radius rises 3.
                    // Colour darkens by up to 15% toward the rim.
                    float blend = Mathf.Clamp01(Vector2.Distance(new Vector2(vertex.x, vertex.z), p) / radius);
                    result.Geometry.Vertices.Add(vertex + Vector3.up * (candidate.Item5 * heightScale * (1 - blend*blend)));
                    result.Colors.Add(Color.Lerp(colour, colour*.85f, blend));
                }
                result.Geometry.Triangles.AddRange(System.Linq.Enumerable.Select(plant.Triangles, i=> i + first));
                int old; result.Classes[candidate.Item3] = result.Classes.TryGetValue(candidate.Item3, out old) ? old + 1 : 1;
            }
            return result;
        }
    }
}
