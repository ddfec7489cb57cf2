/*
 * Builds triangle strips for antialiased line meshes, with each point doubled into two vertices
 * marked by uv.y of −1 and +1. The line direction goes into the normals channel, and uv.x carries
 * the distance along the line. Add can be called repeatedly to append lines into shared lists.
 * Those lists are then either baked into a Mesh or handed to SpatialMapPresentation through
 * Register. A static hook also sets 4x multisampling and background running before the first scene
 * loads.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    /// <summary>
    /// Collects stable geometry and its antialiasing tangents for one line mesh.
    /// </summary>
    public sealed class S57Lines
    {
        readonly List<Vector3> vertices = new List<Vector3>();

        /// <summary>
        /// Enables multisampling and background running before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ConfigureAntialiasing()
        {
            Application.runInBackground = true;
            QualitySettings.antiAliasing = 4;
        }

        readonly List<Vector3> tangents = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> indices = new List<int>();

        // Public path/display layers place coordinates before drawing; model helpers keep raw local coordinates.
        public void Add(Vector3[] points, bool segmentTangents = false, bool drapeToSurface = true)
        {
            // One point can form no segment, so the call adds nothing.
            if (points.Length < 2) return;
            // Distances come from the undraped source points, so uv.x measures the real path
            // length even after the points are placed on the surface.
            var source = points;
            if (drapeToSurface) points = points.Select(ChartAnnotationSurface.Place).ToArray();
            if (segmentTangents)
            {
                float length = 0f;
                for (int i = 1; i < points.Length; i++)
                {
                    var start = points[i - 1]; var end = points[i];
                    float segment = Vector3.Distance(source[i - 1], source[i]);
                    // Segments of 0.001 or less in source length are dropped, which avoids an
                    // undefined direction; the running length does not advance for them.
                    if (segment <= .001f) continue;
                    int index = vertices.Count;
                    var direction = (end - start).normalized;
                    // In segment mode each segment gets its own four vertices, so corners are not
                    // shared and each piece keeps its exact direction.
                    vertices.AddRange(new[] { start, start, end, end });
                    tangents.AddRange(new[] { direction, direction, direction, direction });
                    uv.AddRange(new[] { new Vector2(length, -1f), new Vector2(length, 1f),
                        new Vector2(length + segment, -1f), new Vector2(length + segment, 1f) });
                    // For example, with index 8 the triangles are (8, 10, 9) and (9, 10, 11),
                    // which make up one quad.
                    indices.AddRange(new[] { index, index + 2, index + 1, index + 1, index + 2, index + 3 });
                    length += segment;
                }
                return;
            }
            int first = vertices.Count;
            // First and last points within 0.01 units count as a closed ring, and this decides how
            // the end tangents wrap.
            bool closed = (points[0] - points[points.Length - 1]).sqrMagnitude < .0001f;
            float metres = 0f;
            for (int i = 0; i < points.Length; i++)
            {
                if (i > 0) metres += Vector3.Distance(source[i], source[i - 1]);
                // In a closed ring the last point repeats the first, so point 0 looks back to
                // Length−2 and the last point looks ahead to 1. In an open line, an end uses
                // itself as its neighbour, which gives a zero vector on that side.
                int previous = i > 0 ? i - 1 : closed ? points.Length - 2 : 0;
                int next = i + 1 < points.Length ? i + 1 : closed ? 1 : i;
                var incoming = (points[i] - points[previous]).normalized;
                var outgoing = (points[next] - points[i]).normalized;
                var averaged = (incoming + outgoing).normalized;
                // The average collapses at open ends and at 180° turns. In that case the code
                // falls back to outgoing, or to incoming at the final point where outgoing is
                // zero.
                if (averaged.sqrMagnitude < .001f) averaged = outgoing.sqrMagnitude > 0 ? outgoing : incoming;
                vertices.Add(points[i]); vertices.Add(points[i]);
                tangents.Add(averaged); tangents.Add(averaged);
                uv.Add(new Vector2(metres, -1f)); uv.Add(new Vector2(metres, 1f));
                if (i == 0) continue;
                // Point i−1 owns vertices first+2(i−1) and the next one; for example, with first 0
                // and i 1 the triangles are (0, 2, 1) and (1, 2, 3).
                int segment = first + (i - 1) * 2;
                int segmentNext = segment + 2;
                indices.AddRange(new[] { segment, segmentNext, segment + 1, segment + 1, segmentNext, segmentNext + 1 });
            }
        }

        public Mesh Mesh()
        {
            // 32-bit indices let a mesh hold more than 65535 vertices.
            var mesh = new Mesh { name = "S-57 antialiased lines", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = vertices.ToArray(); mesh.normals = tangents.ToArray(); mesh.uv = uv.ToArray();
            mesh.triangles = indices.ToArray();
            // Growing the bounds by 40 keeps a margin beyond the centreline vertices, and Register
            // passes the same 40.
            mesh.RecalculateBounds(); var bounds = mesh.bounds; bounds.Expand(40); mesh.bounds = bounds;
            return mesh;
        }

        public void Register(SpatialMapPresentation presentation, string name, Transform parent, Material material,
            float detail = 0f, float maximumPixel = 0f, float minimumPixel = 0f)
        {
            presentation.Add(name, parent, vertices.ToArray(), indices.ToArray(), null, material, detail,
                MeshTopology.Triangles, uv.ToArray(), 40f, tangents.ToArray(), maximumPixel, minimumPixel);
        }

        public static Material Material(Color color)
        {
            // Queue 3140 sits in Unity's transparent range, so the lines draw after opaque
            // geometry.
            var material = new Material(Shader.Find("UXV30fleet/S57 antialiased line"))
            {
                color = color, renderQueue = 3140
            };
            material.SetFloat("_Width", 2f);
            return material;
        }
    }
}
