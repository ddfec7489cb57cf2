/*
 * Collects fairway centre lines, area boundaries, verified-area meshes and leading lines into
 * per-root line batches, and places draft and bearing labels over them on screen. Callers first
 * call Initialize, then feed features through Add and AddLeadingLine, then call Build once. Build
 * turns the batches into meshes and creates a fixed pool of text labels with mask quads. After
 * that, RenderFor runs per frame, from Update or from outside, and normally refreshes no more than
 * every 0.15 s. It walks the annotation list in order and writes the ones that fit without
 * overlapping into the pooled labels. Every mesh and material created along the way is kept in a
 * list and destroyed with the component.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo {
    public sealed class FairwayPresentation : MonoBehaviour {
        /// <summary>
        /// Keyed by root name plus style, so all paths added under one root name with one style
        /// share a single material and mesh. The first call for a key fixes its colour, width and
        /// dash settings.
        /// </summary>
        private readonly Dictionary<string, Batch> batches = new Dictionary<string, Batch>();
        /// <summary>
        /// Insertion order is placement priority in RenderFor, because earlier entries claim screen
        /// space first. That is why junction labels are inserted at index 0.
        /// </summary>
        private readonly List<Annotation> annotations = new List<Annotation>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Filled by Build with LabelCapacity labels. labelMasks holds each label's mask mesh at
        /// the same index.
        /// </summary>
        private readonly List<TextMesh> labels = new List<TextMesh>();
        private readonly List<Mesh> labelMasks = new List<Mesh>();
        /// <summary>
        /// Ends of approved, depth-qualified centre lines, keyed by route, reference and rounded
        /// x/z. They are used to find points where two pieces of one route meet with different
        /// drafts.
        /// </summary>
        private readonly Dictionary<string, Tuple<FairwayChartData, Vector3>> endpoints = new Dictionary<string, Tuple<FairwayChartData, Vector3>>();
        private Camera view;
        private Rect panel;
        private SpatialMapPresentation presentation;
        public bool DepthTested;
        private Material fontMaterial;
        private Material maskMaterial;
        public int LabelCapacity = 64;
        /// <summary>
        /// RenderFor keeps the current labels until this unscaled time. calibrationRevision starts
        /// at -1 so the first call never matches ZoomCalibration.Revision and always places labels.
        /// </summary>
        private float nextLabels;
        private int calibrationRevision = -1;
        private void OnEnable() { RenderParticipants<FairwayPresentation>.Add(this); }
        private void OnDisable() { RenderParticipants<FairwayPresentation>.Remove(this); }
        private sealed class Batch { public GameObject Root; public Material Material; public S57Lines Lines = new S57Lines(); }
        private sealed class Annotation {
            public Vector3 Position, Tangent;
            public string Text;
            public GameObject Root;
            public Color Colour = ChartAidSymbols.Ink;
            public float MaximumPixel = 25f;
            public bool Mask = true;
            public bool Underline, Italic, Frame;
            public Vector2 PixelOffset;
            public string CollisionGroup;
            /// <summary>
            /// A Category still at Always is replaced once, on first render, by the class
            /// ZoomCalibration derives from the root transform. Classified stops that lookup from
            /// repeating.
            /// </summary>
            public ZoomClass Category;
            public bool Classified;
        }
        /// <summary>
        /// The box is the rotated extent of a label of the given width and 16 px height, plus 24 px
        /// of margin. For example, width 70 at angle 0 gives a 94 x 40 box, and at angle 90 it
        /// gives 40 x 94.
        /// </summary>
        public static Rect AnnotationBounds(Vector2 centre, float width, float angle) {
            float c = Mathf.Abs(Mathf.Cos(angle * Mathf.Deg2Rad)), s = Mathf.Abs(Mathf.Sin(angle * Mathf.Deg2Rad));
            Vector2 size = new Vector2(width * c + 16f * s + 24f, width * s + 16f * c + 24f);
            return new Rect(centre - size * .5f, size);
        }
        public int VerifiedAreas { get; private set; }
        public int CentreLines { get; private set; }
        /// <summary>
        /// True only for classification 1 or 2 whose reference contains "N2000" in any case. A null
        /// reference counts as not containing it.
        /// </summary>
        public static bool OmitCommercialDraft(FairwayChartData d) {
            return d != null && (d.classification == 1 || d.classification == 2) && (d.reference ?? "").IndexOf("N2000", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Returns "" when nothing should be shown, and Add then creates no label. Returns "&lt; —
        /// &gt;" without a usable depth. Otherwise the draft is formatted with a Finnish decimal
        /// comma, so 8.5 gives "&lt; 8,5 &gt;" and 8.0 gives "&lt; 8 &gt;".
        /// </summary>
        public static string DraftText(FairwayChartData d) {
            if (d == null || OmitCommercialDraft(d)) return "";
            if (!d.hasDepth || (!d.approved && !d.estimated)) return "< — >";
            return "< " + d.designDraft.ToString("0.#", CultureInfo.GetCultureInfo("fi-FI")) + " >";
        }
        /// <summary>
        /// Must run before Add when a spatial presentation is wanted. Register checks presentation
        /// at the moment an area is added, and Build checks it for line batches.
        /// </summary>
        public void Initialize(Camera camera, Rect settings, SpatialMapPresentation spatial = null) { view = camera; panel = settings; presentation = spatial; }
        public void AddChartAnnotation(GameObject root, Vector3 position, Vector3 tangent, string text, Color colour, float maximumPixel = 25f, bool mask = true, bool underline = false,
            Vector2 pixelOffset = default(Vector2), bool italic = false, string collisionGroup = null, bool frame = false, ZoomClass category = ZoomClass.Always) {
            annotations.Add(new Annotation {
                Root = root, Position = position, Tangent = tangent, Text = text, Colour = colour,
                MaximumPixel = maximumPixel, Mask = mask, Underline = underline, PixelOffset = pixelOffset,
                Italic = italic, CollisionGroup = collisionGroup, Frame = frame, Category = category
            });
        }
        /// <summary>
        /// Updates every annotation matching root, exact position and text. When none match,
        /// nothing happens. A null collisionGroup keeps the existing group.
        /// </summary>
        public void MoveChartAnnotation(GameObject root, Vector3 position, string text, Vector2 offset, string collisionGroup = null) {
            foreach (Annotation a in annotations)
                if (a.Root == root && a.Position == position && a.Text == text) {
                    a.PixelOffset = offset;
                    if (collisionGroup != null) a.CollisionGroup = collisionGroup;
                }
        }
        public void AddLeadingLine(WaterwayFeature data, Vector3[][] paths, GameObject root) {
            // Wraps into 0–360 with one decimal, so 370 becomes "010.0°". The label pairs a
            // bearing with its reciprocal, for example "045.0° – 225.0°".
            Func<float, string> bearing = v => Mathf.Repeat(v, 360f).ToString("000.0", CultureInfo.InvariantCulture) + "°";
            // Captures the number after the "suunta" key, quoted or not. Every path of this
            // feature gets the same bearing, and no label is added when the match or parse fails.
            Match m = Regex.Match(data.attributes ?? "", "\"suunta\"\\s*:\\s*\"?([0-9]+(?:[.][0-9]+)?)");
            foreach (Vector3[] path in paths) {
                if (path.Length < 2) continue;
                Line(root, "leading core", path, ChartAidSymbols.Ink, 1.5f, 0f, 10f);
                float value;
                if (m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                    Tuple<Vector3, Vector3> anchor = Halfway(path);
                    annotations.Add(new Annotation { Position = anchor.Item1, Tangent = anchor.Item2, Root = root,
                        Text = bearing(value) + " – " + bearing(value + 180f), Colour = ChartAidSymbols.LightColor("p") });
                }
            }
        }
        /// <summary>
        /// Appends a path to the batch for this root and style, creating the batch's material on
        /// first use.
        /// </summary>
        private void Line(GameObject root, string style, Vector3[] path, Color colour, float width, float dash = 0, float gap = 10) {
            string key = root.name + style;
            Batch b;
            if (!batches.TryGetValue(key, out b)) {
                Material material = S57Lines.Material(colour);
                material.SetFloat("_Width", width);
                material.SetFloat("_DashPixels", dash);
                material.SetFloat("_GapPixels", gap);
                // Styles starting with "core" draw at 3132 and all others at 3130, so centre lines
                // sit above boundaries and the green backing.
                material.renderQueue = 3130 + (style.StartsWith("core") ? 2 : 0);
                materials.Add(material);
                b = new Batch { Root = root, Material = material };
                batches[key] = b;
            }
            b.Lines.Add(path, false, true);
        }
        /// <summary>
        /// Area features draw as dashed boundary lines, plus a filled mesh when verified. Other
        /// features draw as centre lines with a midpoint draft label, and their ends may get a
        /// combined junction label.
        /// </summary>
        public void Add(WaterwayFeature data, Vector3[][] paths, GameObject root, Func<WaterwayPoint, Vector3> project, bool area) {
            FairwayChartData d = data.fairway;
            foreach (Vector3[] path in paths) {
                // Lines are lifted to height 2, above the verified-area fill at height 1.
                Vector3[] flatPath = path.Select(p => new Vector3(p.x, 2f, p.z)).ToArray();
                if (flatPath.Length < 2) continue;
                if (area) {
                    bool verified = d != null && d.verifiedArea;
                    Line(root, verified ? "verified boundary" : "other boundary", flatPath, verified ? ChartAidSymbols.Magenta : new Color(.5f, .5f, .5f, .55f), 1.2f, 12f, 7f);
                } else {
                    // Counts each centre-line path with at least two points.
                    ++CentreLines;
                    int classification = d != null ? d.classification : 0;
                    // Classification 4 gets a 7 px green line under its core line. In the next
                    // call, classification 0 is grey and classification 6 is dashed with 24 px
                    // dashes and 17 px gaps.
                    if (classification == 4) Line(root, "green backing", flatPath, new Color(.55f, .76f, .36f), 7f, 0f, 10f);
                    Line(root, "core" + classification, flatPath, classification == 0 ? new Color(.4f, .4f, .4f) : ChartAidSymbols.Ink, 1.8f, classification == 6 ? 24 : 0, 17f);
                    string text = DraftText(d);
                    if (text.Length > 0) {
                        Tuple<Vector3, Vector3> anchor = Halfway(flatPath);
                        annotations.Add(new Annotation { Position = anchor.Item1, Tangent = anchor.Item2, Text = text, Root = root });
                        if (d != null && d.approved && d.hasDepth && !d.estimated && !OmitCommercialDraft(d) && !string.IsNullOrEmpty(d.routeId)) {
                            // Remember only ends of approved, depth-qualified fairways and, where another piece of the
                            // same route ends at the same point with a different draft, show both drafts there.
                            foreach (Vector3 terminus in new[] { flatPath[0], flatPath[flatPath.Length - 1] }) {
                                // Coordinates are rounded to whole units, so ends at x 1234.6 and
                                // 1235.4 share a key.
                                string key = d.routeId + "/" + d.reference + "/" + Mathf.RoundToInt(terminus.x) + "/" +
                                    Mathf.RoundToInt(terminus.z);
                                Tuple<FairwayChartData, Vector3> other;
                                // A second piece ending at the same key with a draft differing by
                                // more than 0.01 gets a label with the earlier draft first, for
                                // example "< 7,3 > | < 8 >". Inserting it at the front gives it
                                // placement priority.
                                if (endpoints.TryGetValue(key, out other) && Mathf.Abs(other.Item1.designDraft - d.designDraft) > .01f)
                                    annotations.Insert(0, new Annotation { Position = terminus, Tangent = anchor.Item2,
                                        Text = DraftText(other.Item1) + " | " + text, Root = root });
                                else endpoints[key] = Tuple.Create(d, terminus);
                            }
                        }
                    }
                }
            }
            // The fill mesh needs a verified area with non-empty triangle data.
            if (!area || d == null || !d.verifiedArea || d.vertices == null || d.triangles == null || d.triangles.Length == 0) return;
            // Vertices are projected through the caller's function and flattened to height 1,
            // under the boundary lines.
            Vector3[] vertices = d.vertices.Select(project).Select(p => new Vector3(p.x, 1f, p.z)).ToArray();
            Material material = new Material(Shader.Find("UXV30fleet/Marine annotations")) { color = new Color(.65f, .65f, .67f, .25f), renderQueue = 3108 };
            materials.Add(material);
            Register(root, "Verified fairway area", vertices, d.triangles, material);
            ++VerifiedAreas;
        }
        /// <summary>
        /// Returns the point at half the path length and the direction of the segment containing
        /// it. For (0,0,0)→(10,0,0)→(10,0,10), the total is 20 and the target is 10. The first
        /// segment absorbs it, giving (10,0,0) with tangent (1,0,0).
        /// </summary>
        public static Tuple<Vector3, Vector3> Halfway(Vector3[] path) {
            float total = 0f;
            for (int i = 1; i < path.Length; ++i) total += Vector3.Distance(path[i - 1], path[i]);
            float target = total * .5f;
            for (int i = 1; i < path.Length; ++i) {
                float step = Vector3.Distance(path[i - 1], path[i]);
                // A zero-length segment uses t = 0 instead of dividing by zero.
                if (target <= step) return Tuple.Create(Vector3.Lerp(path[i - 1], path[i], step > 0 ? target / step : 0), (path[i] - path[i - 1]).normalized);
                target -= step;
            }
            // Reached when no segment absorbs the target, for example a single-point path.
            return Tuple.Create(path[0], Vector3.right);
        }
        /// <summary>
        /// Hands the mesh to the spatial presentation when one is set. Otherwise it builds a child
        /// renderer under parent, with the mesh owned by this component.
        /// </summary>
        private void Register(GameObject parent, string name, Vector3[] vertices, int[] indices, Material material) {
            if (presentation != null) {
                presentation.Add(name, parent.transform, vertices, indices, null, material, 0, MeshTopology.Triangles, null, 0f, null, 150f, 0f);
                return;
            }
            // 32-bit indices allow meshes with more than 65535 vertices.
            Mesh mesh = new Mesh { indexFormat = IndexFormat.UInt32, vertices = vertices, triangles = indices };
            mesh.RecalculateBounds();
            meshes.Add(mesh);
            GameObject renderer = new GameObject(name) { layer = parent.layer };
            renderer.transform.SetParent(parent.transform, false);
            renderer.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// Call once after all features are added. It creates the fixed label pool that RenderFor
        /// reuses, and RenderFor does nothing until fontMaterial exists.
        /// </summary>
        public void Build() {
            foreach (KeyValuePair<string, Batch> pair in batches) {
                Batch batch = pair.Value;
                if (presentation != null) {
                    batch.Lines.Register(presentation, pair.Key, batch.Root.transform, batch.Material, 0, 0, 0);
                    continue;
                }
                Mesh mesh = batch.Lines.Mesh();
                meshes.Add(mesh);
                GameObject renderer = new GameObject(pair.Key) { layer = batch.Root.layer };
                renderer.transform.SetParent(batch.Root.transform, false);
                renderer.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer.AddComponent<MeshRenderer>().sharedMaterial = batch.Material;
            }
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Loads the glyphs draft labels use into the font atlas at size 48 before the atlas
            // texture is taken.
            font.RequestCharactersInTexture("<>—0123456789,", 48);
            fontMaterial = new Material(Shader.Find("UXV30fleet/Chart light text")) {
                mainTexture = font.material.mainTexture,
                renderQueue = 3270
            };
            materials.Add(fontMaterial);
            // Queue 3269 draws each mask just before its text at 3270, so the text lands on the
            // cleared band.
            maskMaterial = new Material(Shader.Find("UXV30fleet/Chart surface text mask")) { renderQueue = 3269 };
            materials.Add(maskMaterial);
            // Without DepthTested, the shaders' own ZTest setting stays in force.
            if (DepthTested) {
                fontMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
                maskMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            }
            // Each pooled label starts inactive and has one child mask object. RenderFor relies on
            // GetChild(0) being that mask.
            for (int i = 0; i < LabelCapacity; ++i) {
                GameObject go = new GameObject("Fairway draft annotation"); go.layer = gameObject.layer; go.transform.SetParent(transform, false);
                TextMesh text = go.AddComponent<TextMesh>(); text.font = font; text.fontSize = 48; text.anchor = TextAnchor.MiddleCenter; text.color = ChartAidSymbols.Ink;
                go.GetComponent<MeshRenderer>().sharedMaterial = fontMaterial; labels.Add(text); go.SetActive(false);
                GameObject mask = new GameObject("Gap under chart text"); mask.layer = gameObject.layer; mask.transform.SetParent(go.transform, false);
                // The vertices and UVs here are placeholders. RenderFor rewrites the mesh for each
                // placement.
                Mesh m = new Mesh { vertices = new Vector3[4], uv = new Vector2[4], colors = Enumerable.Repeat(new Color(1f, 1f, 1f, .96f), 4).ToArray(), triangles = new[] { 0, 1, 2, 0, 2, 3 } };
                // The fixed large bounds stop the mesh from being culled, since all its vertices
                // sit at the local origin.
                m.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
                meshes.Add(m); labelMasks.Add(m); mask.AddComponent<MeshFilter>().sharedMesh = m;
                mask.AddComponent<MeshRenderer>().sharedMaterial = maskMaterial;
            }
        }
        private void Update() {
            // Renders for the configured camera unless that camera carries a
            // MapDistancePresentation component.
            if (view != null && view.GetComponent<MapDistancePresentation>() == null) RenderFor(view);
        }
        public void RenderFor(Camera camera) {
            if (camera == null || fontMaterial == null) return;
            // The built-in font's atlas texture can be replaced when glyphs are added, so it is
            // reassigned on every call.
            fontMaterial.mainTexture = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf").material.mainTexture;
            // Skips only when all three hold: the interval has not passed, no Quad viewport is
            // active, and the zoom calibration is unchanged.
            if (Time.unscaledTime < nextLabels && (MapViewportRig.Current == null || !MapViewportRig.Current.Quad) &&
                    calibrationRevision == ZoomCalibration.Revision) return;
            nextLabels = Time.unscaledTime + .15f;
            calibrationRevision = ZoomCalibration.Revision;
            float cameraPixel = ZoomCalibration.CameraPixel(camera);
            int count = 0;
            List<Tuple<Rect, string>> placed = new List<Tuple<Rect, string>>();
            foreach (Annotation a in annotations) {
                if (!a.Classified) {
                    if (a.Category == ZoomClass.Always) a.Category = ZoomCalibration.Category(a.Root.transform, "");
                    a.Classified = true;
                }
                // Hidden roots, points under 0.4 distance presentation, points behind the near
                // plane and points off the camera's pixel rect are all skipped.
                if (!a.Root.activeInHierarchy || MapDistancePresentation.At(camera, a.Position) < .4f) continue;
                Vector3 position = ChartAnnotationSurface.Place(a.Position);
                Vector3 screen = camera.WorldToScreenPoint(position); if (screen.z <= camera.nearClipPlane || !camera.pixelRect.Contains(screen)) continue;
                // With the default MaximumPixel of 25, a label disappears once one pixel covers
                // more than 25 metres. Visibility uses the coarser of label and camera pixel size.
                float pixel = ChartHoverIndex.MetresPerPixel(camera, screen.z); if (pixel > a.MaximumPixel || !ZoomCalibration.Visible(a.Category, Mathf.Max(pixel, cameraPixel))) continue;
                float scale = ChartHoverIndex.AnnotationScale(pixel);
                screen.x += a.PixelOffset.x * scale;
                screen.y += a.PixelOffset.y * scale;
                Vector3 along = camera.WorldToScreenPoint(position + a.Tangent * 100f) - screen;
                // Folds the angle into −90…90 so text never reads upside down, for example 135
                // becomes −45. A near-zero tangent keeps the label horizontal.
                float angle = a.Tangent.sqrMagnitude < .001f ? 0f : Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg; if (angle > 90f) angle -= 180f; if (angle < -90f) angle += 180f;
                // Estimates 7 px per character with a 16 px minimum, so a 7-character label is 49
                // px before scaling.
                float width = Mathf.Max(16, a.Text.Length * 7) * scale;
                // Screen y is flipped because the panel bounds and collision boxes use top-left
                // origin coordinates.
                Rect box = AnnotationBounds(new Vector2(screen.x, Screen.height - screen.y), width, angle);
                box.yMin -= 8f * (scale - 1f); box.yMax += 8f * (scale - 1f);
                // The settings control is a fixed screen-space panel, independently of whatever map camera is
                // on top. A label may not be painted under it.
                if (box.Overlaps(MapSettingsMenu.ResolveBounds(panel)) || placed.Any(r => {
                    // Overlap rejects the label unless both labels share the same non-null
                    // collision group. Labels in one group may overlap each other.
                    return r.Item1.Overlaps(box) && (a.CollisionGroup == null || a.CollisionGroup != r.Item2);
                })) continue;
                placed.Add(Tuple.Create(box, a.CollisionGroup));
                // Taking the next pooled label only after all checks means count equals the number
                // of labels placed.
                TextMesh t = labels[count++]; t.gameObject.SetActive(true); t.text = a.Text; t.color = a.Colour; t.characterSize = pixel * 3.2f * scale;
                t.fontStyle = a.Italic ? FontStyle.Italic : FontStyle.Normal;
                // Converts the pixel offset to world metres along the camera's right and up axes,
                // matching the screen-space shift used for the box.
                t.transform.position = ChartAnnotationSurface.Place(position + (camera.transform.right * a.PixelOffset.x + camera.transform.up * a.PixelOffset.y) * pixel * scale);
                t.transform.rotation = camera.transform.rotation * Quaternion.Euler(0, 0, angle);
                float radians = angle * Mathf.Deg2Rad; Func<Vector2, Vector2> rotate = p => new Vector2(p.x * Mathf.Cos(radians) - p.y * Mathf.Sin(radians), p.x * Mathf.Sin(radians) + p.y * Mathf.Cos(radians));
                // The mask child is shown for a plain mask and also for an underline, which reuses
                // it as a thin coloured bar.
                t.transform.GetChild(0).gameObject.SetActive(a.Mask || a.Underline);
                // An underline is a 1-unit band from −10 to −9 under the text. A mask is a 16-unit
                // band from −8 to 8 behind it. Both are multiplied by scale.
                float yn = (a.Underline ? -10f : -8f) * scale, yo = (a.Underline ? -9f : 8f) * scale;
                Mesh mask = labelMasks[count - 1]; mask.Clear();
                // Vertices stay at zero and the rotated corner offsets go into the UVs.
                mask.vertices = Enumerable.Repeat(Vector3.zero, a.Frame ? 8 : 4).ToArray();
                // A frame draws a quad 1 unit larger in the label colour, then a white quad of
                // normal size over it, leaving a coloured outline.
                if (a.Frame) {
                    mask.colors = Enumerable.Repeat(a.Colour, 4).Concat(Enumerable.Repeat(Color.white, 4)).ToArray();
                    mask.uv = new[] { rotate(new Vector2(-width * .5f - 1f, yn - 1f)), rotate(new Vector2(width * .5f + 1f, yn - 1f)),
                        rotate(new Vector2(width * .5f + 1f, yo + 1f)), rotate(new Vector2(-width * .5f - 1f, yo + 1f)),
                        rotate(new Vector2(-width * .5f, yn)), rotate(new Vector2(width * .5f, yn)), rotate(new Vector2(width * .5f, yo)), rotate(new Vector2(-width * .5f, yo)) };
                    mask.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 };
                } else {
                    mask.colors = Enumerable.Repeat(a.Underline ? a.Colour : new Color(1f, 1f, 1f, .96f), 4).ToArray();
                    mask.uv = new[] { rotate(new Vector2(-width * .5f, yn)), rotate(new Vector2(width * .5f, yn)), rotate(new Vector2(width * .5f, yo)), rotate(new Vector2(-width * .5f, yo)) };
                    mask.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                }
                // Clear drops the bounds, so they are set again here.
                mask.bounds = new Bounds(Vector3.zero, Vector3.one * 2000f);
                // Stops once every pooled label is used. The remaining annotations are not shown
                // this round.
                if (count == labels.Count) break;
            }
            // Hides labels left over from the previous placement.
            for (int i = count; i < labels.Count; ++i) labels[i].gameObject.SetActive(false);
        }
        /// <summary>
        /// Zeroing the throttle time makes the next pass place labels immediately.
        /// </summary>
        public void RefreshLabels() { nextLabels = 0f; Update(); }
        private void OnDestroy() {
            // DestroyImmediate is used outside play mode, where Destroy is not allowed.
            foreach (Mesh mesh in meshes) if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
            foreach (Material material in materials) if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
        }
    }
}
