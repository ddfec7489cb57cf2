/*
 * Turns depth contours, soundings, seabed notes and unsurveyed areas into line batches and text
 * labels under roots the caller gives. The Add methods only collect. Lines go into S57Lines
 * batches keyed by root and purpose, and text goes to the FairwayPresentation created in
 * Initialize, so Initialize must run before any Add call. Build then either registers each batch
 * with the spatial presentation or makes one mesh child per batch, and builds the labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Syvyyskäyrät, luotaukset ja merenpohja.</summary>
    public sealed class ChartDepthPresentation : MonoBehaviour
    {
        private readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// The key is the root id plus a suffix; each value holds the lines, the root they are
        /// drawn under and their material.
        /// </summary>
        private readonly Dictionary<string, Tuple<S57Lines, GameObject, Material>> batches =
            new Dictionary<string, Tuple<S57Lines, GameObject, Material>>();
        private FairwayPresentation labels;
        private SpatialMapPresentation spatial;

        public void Initialize(Camera camera, Rect panel, SpatialMapPresentation presentation = null)
        {
            spatial = presentation;
            labels = gameObject.AddComponent<FairwayPresentation>();
            labels.LabelCapacity = 128;
            labels.Initialize(camera, panel, presentation);
        }

        public void AddContour(GameObject root, Vector3[] points, float depth)
        {
            // Contours of one root and one depth class share a batch, so 12 m and 50 m lines end
            // up in one mesh whose material was made from the first depth seen.
            string key = root.GetEntityId() + "/" + ChartDepthStyle.ContourClass(depth);
            if (!batches.TryGetValue(key, out var batch))
            {
                batches[key] = batch = Tuple.Create(
                    new S57Lines(),
                    root,
                    ChartDepthStyle.ContourMaterial(depth));
            }
            batch.Item1.Add(points, false, true);
            // Labels are placed 350 m along the line and then every 1000 m.
            // A short contour still gets one label at its midpoint.
            float distance = 0f;
            float next = 350f;
            for (int i = 1; i < points.Length; i++)
            {
                float segment = Vector3.Distance(points[i - 1], points[i]);
                // The while loop lets one long segment carry several labels; on a straight 2400 m
                // contour they fall at 350, 1350 and 2350 m.
                while (distance + segment >= next)
                {
                    Vector3 position = Vector3.Lerp(
                        points[i - 1],
                        points[i],
                        (next - distance) / Mathf.Max(segment, 0.001f));
                    labels.AddChartAnnotation(
                        root,
                        position,
                        (points[i] - points[i - 1]).normalized,
                        ChartDepthStyle.ContourText(depth),
                        ChartDepthStyle.Blue,
                        25,
                        true,
                        false,
                        default,
                        false,
                        null,
                        false,
                        ZoomClass.Always);
                    next += 1000;
                }
                distance += segment;
            }
            // Contours of 30 m or less get no label, and those of 350 m or more were already
            // labelled by the loop.
            if (distance < 350f && distance > 30f)
            {
                var middle = FairwayPresentation.Halfway(points);
                labels.AddChartAnnotation(
                    root,
                    middle.Item1,
                    middle.Item2,
                    ChartDepthStyle.ContourText(depth),
                    ChartDepthStyle.Blue,
                    8,
                    true,
                    false,
                    default,
                    false,
                    null,
                    false,
                    ZoomClass.Always);
            }
        }

        public void AddFeature(GameObject root, string kind, Vector3 position, float depth,
                               bool hasDepth, string attributes)
        {
            string text = "";
            var colour = ChartAidSymbols.Ink;
            bool swept = false;
            if (kind == "SOUNDG" && hasDepth)
            {
                text = ChartDepthStyle.SoundingText(depth);
                // Unreliability is tested first, so a sounding that is both unreliable and swept
                // is drawn red and not marked as swept.
                if (ChartDepthStyle.Unreliable(attributes)) colour = Color.red;
                else if (ChartDepthStyle.SweptSounding(attributes))
                {
                    colour = ChartAidSymbols.Magenta;
                    swept = true;
                }
            }
            // An SBDARE with no recognised NATSUR code leaves the text empty and is skipped below,
            // and so is an SWPARE without a numeric DRVAL1.
            if (kind == "SBDARE") text = ChartDepthStyle.BottomLetters(attributes);
            if (kind == "SWPARE")
            {
                text = ChartDepthStyle.SweptText(attributes);
                colour = ChartAidSymbols.Magenta;
                swept = true;
            }
            if (text.Length > 0)
                labels.AddChartAnnotation(root, position, Vector3.zero, text, colour,
                    kind == "SWPARE" ? 15 : 5, false, swept, default, false, null, false,
                    ZoomClass.Always);
        }

        public void AddUnsurveyed(GameObject root, Vector3[][] rings)
        {
            var borders = new S57Lines();
            foreach (var ring in rings) borders.Add(ring, false, true);
            // Dashed ink border, 12 px dashes and 8 px gaps; a second call for the same root
            // replaces the earlier border and hatch entries.
            var borderMaterial = S57Lines.Material(ChartAidSymbols.Ink);
            borderMaterial.SetFloat("_DashPixels", 12);
            borderMaterial.SetFloat("_GapPixels", 8);
            batches[root.GetEntityId() + "/unsurveyed border"] = Tuple.Create(
                borders, root, borderMaterial);
            var all = rings.SelectMany(r => r).ToArray();
            // Fewer than three points cannot enclose an area, so only the border is kept.
            if (all.Length < 3) return;
            float minimum = all.Min(p => p.z);
            float maximum = all.Max(p => p.z);
            // Hatch spacing is a hundredth of the area's height, but at least 25; a 140-unit tall
            // area gives 25, so lines run at 12.5, 37.5 and so on above its bottom.
            float spacing = Mathf.Max(25, (maximum - minimum) / 100);
            var hatch = new S57Lines();
            for (float z = minimum + spacing * 0.5f; z < maximum; z += spacing)
            {
                var xs = new List<float>();
                foreach (var ring in rings)
                    for (var i = 1; i < ring.Length; i++)
                    {
                        Vector3 a = ring[i - 1], b = ring[i];
                        // The half-open test counts a vertex lying on the scanline once and skips
                        // horizontal edges, which also keeps b.z − a.z away from zero.
                        if ((a.z <= z && b.z > z) || (b.z <= z && a.z > z))
                            xs.Add(Mathf.Lerp(a.x, b.x, (z - a.z) / (b.z - a.z)));
                    }
                xs.Sort();
                // The sorted crossings are paired first with second, third with fourth and so on,
                // so the spans cover the inside of the rings and inner rings stay empty.
                for (var i = 1; i < xs.Count; i += 2)
                    hatch.Add(new[]
                    {
                        new Vector3(xs[i - 1], 2, z),
                        new Vector3(xs[i], 2, z)
                    }, false, true);
            }
            var material = S57Lines.Material(new Color(0.55f, 0.82f, 0.92f));
            material.SetFloat("_Width", 1);
            batches[root.GetEntityId() + "/unsurveyed hatch"] = Tuple.Create(hatch, root, material);
        }

        public void Build()
        {
            foreach (var batch in batches.Values)
            {
                // With a spatial presentation each batch is handed over rather than getting its
                // own mesh, and no mesh is added to meshes.
                if (spatial != null)
                    batch.Item1.Register(
                        spatial,
                        "Depth contours",
                        batch.Item2.transform,
                        batch.Item3,
                        0,
                        0,
                        0);
                else
                {
                    var child = new GameObject("Depth contours") { layer = batch.Item2.layer };
                    child.transform.SetParent(batch.Item2.transform, false);
                    var mesh = batch.Item1.Mesh();
                    meshes.Add(mesh);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    child.AddComponent<MeshRenderer>().sharedMaterial = batch.Item3;
                }
            }
            labels.Build();
        }

        public void Refresh() { labels.RefreshLabels(); }

        private void OnDestroy()
        {
            foreach (var batch in batches.Values) Release(batch.Item3);
            foreach (var mesh in meshes) Release(mesh);
        }

        private static void Release(UnityEngine.Object o)
        {
            // Destroy is deferred and allowed only in play mode, so use in edit mode goes through
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }
    }
}
