/*
 * Collects chart boundary and area paths into shared line batches, keyed by root object name,
 * boundary kind and interior side, and turns each batch into one renderer when Build runs.
 * Initialize supplies an optional spatial presentation and label layer. Without the first, Build
 * and AddAnchor create their own mesh objects, and without the second no labels are placed.
 * LoadMml and outside callers both feed paths through Add, which also places labels once per root
 * name and identity. ChartBoundaryPreview drives the same layer with an offscreen camera to render
 * every symbol on a captioned sheet and save it as a PNG. Materials the layer creates and meshes
 * it builds itself are destroyed with the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    // Boundary and area lines, batched into one mesh and one material per (root, kind, interior side) group.
    public sealed class ChartBoundaryLayer : MonoBehaviour
    {
        /// <summary>
        /// One render group: every path added under the same key is appended to Lines and drawn
        /// with the single Material made when the group was first seen.
        /// </summary>
        private sealed class Batch
        {
            public GameObject Root;
            public Material Material;
            public ChartBoundaryKind Kind;
            public S57Lines Lines = new S57Lines();
        }

        /// <summary>
        /// Keyed by "rootName/kind/side", so roots with equal names and the same kind and side
        /// share one batch and one material.
        /// </summary>
        private readonly Dictionary<string, Batch> batches = new Dictionary<string, Batch>();

        /// <summary>
        /// Every material this layer creates, held so OnDestroy can free them.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();

        /// <summary>
        /// Only meshes this layer builds itself, in the fallback paths of Build and AddAnchor; they
        /// are freed in OnDestroy.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// Label layer from Initialize; when it is null, Add and LoadMml place no labels.
        /// </summary>
        private FairwayPresentation annotations;

        //The named and tappable boundary and area geometry. It remains separately toggleable by the owner.
        private SpatialMapPresentation presentation;

        /// <summary>
        /// Root name plus identity of each path already labelled, so a feature split into several
        /// paths gets only one label from Add.
        /// </summary>
        private readonly HashSet<string> annotated = new HashSet<string>();

        /// <summary>
        /// Parent of everything LoadMml creates. It stays null until LoadMml has found its asset,
        /// which makes MmlVisible false and SetMmlVisible a no-op.
        /// </summary>
        private GameObject mmlRoot;
        public bool MmlVisible => mmlRoot && mmlRoot.activeSelf;

        public void SetMmlVisible(bool visible)
        {
            if (mmlRoot) mmlRoot.SetActive(visible);
        }


        /// <summary>
        /// Count of paths accepted by Add, including those from LoadMml. Paths rejected for kind
        /// None or fewer than two points are not counted.
        /// </summary>
        public int StyledPaths { get; private set; }

        /// <summary>
        /// Both arguments are optional and must be set before Add, AddAnchor and Build run, since
        /// those methods read them at call time.
        /// </summary>
        public void Initialize(SpatialMapPresentation spatial = null, FairwayPresentation labels = null)
        {
            presentation = spatial;
            annotations = labels;
        }

        /// <summary>Loads the bundled MML boundary extract and adds each of its paths, grouped by boundary kind.</summary>
        public void LoadMml(LandSurfaceGeometry surface)
        {
            // If the resource is missing there is no MML layer at all: the method returns before
            // mmlRoot is created.
            var asset = Resources.Load<TextAsset>("MapBoundaries/Kotka");
            if (!asset) return;
            var data = JsonUtility.FromJson<MapBoundaryData>(asset.text);
            // The text has already been parsed at this point, so only the parsed data is kept
            // after the asset is unloaded.
            Resources.UnloadAsset(asset);
            mmlRoot = new GameObject("MML areas and boundaries");
            mmlRoot.transform.SetParent(transform, false);
            // One child root per boundary kind. Because the root name goes into the batch key, all
            // paths of a kind share batches.
            var roots = new Dictionary<ChartBoundaryKind, GameObject>();
            foreach (var feature in data.features)
            {
                // The integer kind from the data is cast directly, so its numbering must match
                // ChartBoundaryKind.
                var kind = (ChartBoundaryKind)feature.kind;
                if (!roots.TryGetValue(kind, out var root))
                {
                    root = new GameObject("MML boundary " + kind);
                    root.transform.SetParent(mmlRoot.transform, false);
                    roots.Add(kind, root);
                }

                foreach (var path in feature.paths)
                {
                    var points = path.points.Select(p =>
                    {
                        //Sea boundaries sit at a fixed height. Other boundaries keep one metre above the terrain where it is known.
                        var y = 2f;
                        // Without a surface, or where TryHeight fails, land kinds also stay at the
                        // fixed 2 m.
                        if (kind != ChartBoundaryKind.MaritimeBorder && kind != ChartBoundaryKind.Baseline &&
                            kind != ChartBoundaryKind.TerritorialLimit && surface != null && surface.TryHeight(p.x, p.z, out var h))
                            y = h + 1f;
                        return new Vector3(p.x, y, p.z);
                    }).ToArray();
                    // path.side is passed as the interior side, and a value of 0 lets Add derive
                    // it from the points. The feature label overrides the kind's default label.
                    Add(kind, points, root, feature.id, feature.attributes, path.side, feature.label);
                    // For the four border and limit kinds, every path also gets its own midpoint
                    // label here, besides the one label per feature identity that Add may place.
                    if (kind == ChartBoundaryKind.LandBorder || kind == ChartBoundaryKind.MaritimeBorder ||
                        kind == ChartBoundaryKind.Baseline || kind == ChartBoundaryKind.TerritorialLimit)
                    {
                        var mid = FairwayPresentation.Halfway(points);
                        annotations?.AddChartAnnotation(root, mid.Item1, mid.Item2, feature.label,
                            ChartBoundary.Tint(kind), 25f, true, false);
                    }
                }
            }
        }

        public void Add(ChartBoundaryKind kind, Vector3[] points, GameObject root, string identity,
            string attributes = "", float interiorSide = 0f, string labelOverride = null,
            Vector3? labelPosition = null)
        {
            // Paths of kind None or with fewer than two points are dropped without counting or
            // labelling.
            if (kind == ChartBoundaryKind.None || points.Length < 2) return;
            // A non-zero interiorSide is taken as given; 0 asks ChartBoundary.RingSide to work the
            // side out from the points.
            var side = interiorSide != 0f ? interiorSide : ChartBoundary.RingSide(points);
            // The side is part of the key because each batch has one material, and that material
            // is chosen by kind and side.
            var key = root.name + "/" + kind + "/" + side;
            if (!batches.TryGetValue(key, out var batch))
            {
                // A material is made only for the first path of each key; later paths reuse it.
                var material = ChartBoundary.Material(kind, side);
                materials.Add(material);
                batch = new Batch { Root = root, Material = material, Kind = kind };
                batches[key] = batch;
            }

            batch.Lines.Add(points, true, true);
            StyledPaths++;

            // An empty label, a missing label layer or a repeated root name plus identity ends the
            // method after the path is batched. The HashSet.Add call both checks and records the
            // identity.
            var label = labelOverride ?? ChartBoundary.Label(kind, attributes);
            if (label.Length == 0 || !annotations || !annotated.Add(root.name + identity)) return;
            var mid = FairwayPresentation.Halfway(points);
            if (kind == ChartBoundaryKind.MagneticAnomaly)
            {
                //The label goes to the given position, or else to the centre of the ring's vertices.
                var position = labelPosition ?? points.Take(points.Length - 1).Aggregate(Vector3.zero, (a, b) => a + b) /
                    Mathf.Max(1, points.Length - 1);
                annotations.AddChartAnnotation(root, position, Vector3.right, label, ChartBoundary.Tint(kind),
                    25f, true, false);
            }
            else if (kind == ChartBoundaryKind.NatureReserve && (points[0] - points[points.Length - 1]).sqrMagnitude < 1f)
            {
                //A closed reserve ring is labelled twice, at a quarter and at three quarters of its length.
                foreach (var f in new[] { .25f, .75f })
                {
                    var anchor = Along(points, f);
                    annotations.AddChartAnnotation(root, anchor.Item1, anchor.Item2, label, ChartBoundary.Tint(kind),
                        25f, true, false);
                }
            }
            else
                annotations.AddChartAnnotation(root, mid.Item1, mid.Item2, label, ChartBoundary.Tint(kind),
                    25f, true, false);
        }

        /// <summary>
        /// Finds the point at a fraction of the polyline's length and the direction of the segment
        /// it falls on. For (0,0,0),(10,0,0),(10,0,10) the total is 20. Fraction .25 gives target
        /// 5, inside the first segment at t .5, so the result is (5,0,0) heading +x. Fraction .75
        /// gives 15, which passes the first segment, leaves 5, and lands at (10,0,5) heading +z.
        /// </summary>
        private static Tuple<Vector3, Vector3> Along(Vector3[] points, float fraction)
        {
            var total = 0f;
            for (var i = 1; i < points.Length; i++) total += Vector3.Distance(points[i - 1], points[i]);
            var target = total * fraction;
            for (var i = 1; i < points.Length; i++)
            {
                var length = Vector3.Distance(points[i - 1], points[i]);
                // Zero-length segments are guarded so the lerp never divides by zero.
                if (target <= length)
                    return Tuple.Create(Vector3.Lerp(points[i - 1], points[i], length > 0 ? target / length : 0f),
                        (points[i] - points[i - 1]).normalized);
                target -= length;
            }
            // Reached when the walk runs out of segments, as with a fraction above 1, a rounding
            // overshoot or a single point; the start point and +x are returned instead.
            return Tuple.Create(points[0], Vector3.right);
        }


        /// <summary>
        /// Builds an anchor figure from filled polygons at one world point. Every vertex sits at
        /// position, and the drawn outline exists only in the UV offsets, in symbol units.
        /// recommended selects grey; otherwise the anchorage tint is used.
        /// </summary>
        public void AddAnchor(Vector3 position, GameObject root, bool recommended)
        {
            var vertices = new List<Vector3>();
            var offsets = new List<Vector2>();
            var colors = new List<Color>();
            var indices = new List<int>();
            // Adds one triangle fan: a centre vertex whose offset is the mean of the corners, then
            // one vertex per corner. For four corners starting at index 0 the triangles are
            // (0,1,2), (0,2,3), (0,3,4) and (0,4,1); the modulo closes the fan back to the first
            // corner.
            void Polygon(Vector2[] p)
            {
                var first = vertices.Count;
                vertices.Add(position); offsets.Add(p.Aggregate(Vector2.zero, (a, b) => a + b) / p.Length);
                colors.Add(recommended ? Color.gray : ChartBoundary.Tint(ChartBoundaryKind.Anchorage));
                foreach (var v in p) { vertices.Add(position); offsets.Add(v); colors.Add(colors[first]); }
                for (var i = 0; i < p.Length; i++) indices.AddRange(new[] { first, first + 1 + i, first + 1 + (i + 1) % p.Length });
            }
            // Turns a segment into a quad 1.3 units wide, .65 to each side. From (0,4.5) to (0,-5)
            // the direction is (0,-9.5), so the normal is (.65,0) and the quad spans x from -.65
            // to .65.
            void Line(Vector2 a, Vector2 b)
            {
                var normal = new Vector2(-(b - a).y, (b - a).x).normalized * .65f;
                Polygon(new[] { a + normal, b + normal, b - normal, a - normal });
            }
            // Approximates an arc between two angles in degrees with 20 straight Line quads; 0 to
            // 360 gives a full ring.
            void Curve(Vector2 centre, float radius, float start, float end)
            {
                for (var i = 0; i < 20; i++)
                {
                    var a = Mathf.Lerp(start, end, i / 20f) * Mathf.Deg2Rad;
                    var b = Mathf.Lerp(start, end, (i + 1) / 20f) * Mathf.Deg2Rad;
                    Line(centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius,
                        centre + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * radius);
                }
            }
            // The pieces meet. The ring of radius 1.5 around (0,6) reaches down to y 4.5, where
            // the shank starts. The lower half circle of radius 5 around (0,-1) runs from (-5,-1)
            // through (0,-6) to (5,-1), where the two short uprights start.
            Curve(new Vector2(0f, 6f), 1.5f, 0f, 360f);
            Line(new Vector2(0f, 4.5f), new Vector2(0f, -5f));
            Line(new Vector2(-3f, 2f), new Vector2(3f, 2f));
            Curve(new Vector2(0f, -1f), 5f, 180f, 360f);
            Line(new Vector2(-5f, -1f), new Vector2(-5f, -4f));
            Line(new Vector2(5f, -1f), new Vector2(5f, -4f));
            // Queue 3250 draws after Unity's default transparent queue of 3000.
            var material = new Material(Shader.Find("MireVia/Waterway symbols")) { renderQueue = 3250 };
            materials.Add(material);
            // With a spatial presentation the geometry is handed over there; otherwise a local
            // mesh object is built under root.
            if (presentation)
                presentation.Add("Anchorage symbol", root.transform, vertices.ToArray(), indices.ToArray(),
                    colors.ToArray(), material, 0, MeshTopology.Triangles, offsets.ToArray(), 1000f, null, 150f, 0f);
            else
            {
                var mesh = new Mesh { vertices = vertices.ToArray(), uv = offsets.ToArray(), colors = colors.ToArray(), triangles = indices.ToArray() };
                // Because every vertex shares one position, the mesh's own bounds would have no
                // size. A 2000-unit box around the point gives culling something to work with.
                mesh.bounds = new Bounds(position, Vector3.one * 2000); meshes.Add(mesh);
                var symbol = new GameObject("Anchorage symbol") { layer = root.layer };
                symbol.transform.SetParent(root.transform, false); symbol.AddComponent<MeshFilter>().sharedMesh = mesh;
                symbol.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
        }

        /// <summary>
        /// Turns every batch into a renderer, so all Add calls must come first; each further Build
        /// call creates or registers every batch again. Area kinds pass 150 as the maximum-pixel
        /// value, line kinds 0.
        /// </summary>
        public void Build()
        {
            foreach (var pair in batches)
            {
                var batch = pair.Value;
                var maximumPixel = batch.Kind == ChartBoundaryKind.NatureReserve || batch.Kind == ChartBoundaryKind.MagneticAnomaly ||
                               batch.Kind == ChartBoundaryKind.FiringArea || batch.Kind == ChartBoundaryKind.RestrictedArea || batch.Kind == ChartBoundaryKind.Anchorage ? 150 : 0;
                if (presentation != null)
                {
                    batch.Lines.Register(presentation, pair.Key, batch.Root.transform, batch.Material, 0f, maximumPixel);
                }
                else
                {
                    // Bounds.Expand grows the size by 2000, which is 1000 units on each side, so
                    // culling works with a box larger than the raw line vertices.
                    var mesh = batch.Lines.Mesh();
                    var bounds = mesh.bounds;
                    bounds.Expand(2000f);
                    mesh.bounds = bounds;
                    meshes.Add(mesh);
                    // The child takes the root's layer, so cameras that cull by layer treat it
                    // like its root.
                    var child = new GameObject(pair.Key) { layer = batch.Root.layer };
                    child.transform.SetParent(batch.Root.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = mesh;
                    child.AddComponent<MeshRenderer>().sharedMaterial = batch.Material;
                }
            }
        }

        /// <summary>
        /// Destroy is not allowed outside play mode, so edit-mode use falls back to
        /// DestroyImmediate.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var material in materials)
                if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
            foreach (var mesh in meshes)
                if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
        }
    }

    // Renders every boundary symbol with its caption onto one sheet and writes it as a PNG.
    public static class ChartBoundaryPreview
    {
        /// <summary>
        /// Builds a temporary scene on layer 31, renders it once through a disabled orthographic
        /// camera, writes the capture to path, then destroys what it created.
        /// </summary>
        public static void Write(string path)
        {
            var root = new GameObject("Boundary symbol comparison") { layer = 31 }; var cameraObject = new GameObject("Boundary preview camera");
            var capture = cameraObject.AddComponent<Camera>(); capture.enabled = false; capture.orthographic = true;
            // Orthographic size 450 makes the view 900 units tall, and aspect 1.6 makes it 1440
            // wide. From 2000 units up, looking straight down, the far plane of 5000 reaches the
            // ground.
            capture.orthographicSize = 450; capture.aspect = 1.6f; capture.farClipPlane = 5000;
            capture.transform.position = new Vector3(0, 2000, 0); capture.transform.rotation = Quaternion.Euler(90, 0, 0);
            // int.MinValue has only bit 31 set, so the camera sees layer 31 alone.
            capture.cullingMask = int.MinValue; capture.clearFlags = CameraClearFlags.SolidColor; capture.backgroundColor = Color.white;
            var texture = new RenderTexture(1600, 1000, 24) { antiAliasing = 4 }; capture.targetTexture = texture;
            // 900 view units over 1000 pixel rows gives the .9 metres per pixel set here.
            Shader.SetGlobalFloat("_FairwayMetresPerPixel", .9f);
            var annotations = root.AddComponent<FairwayPresentation>(); annotations.Initialize(capture, new Rect());
            // No spatial presentation is passed, so Build and AddAnchor create plain mesh objects
            // under the symbols.
            var boundaries = root.AddComponent<ChartBoundaryLayer>(); boundaries.Initialize(null, annotations);
            var names = new[] { "Valtakunnanraja maalla", "Merivyöhykeraja", "Luonnonsuojelualue", "Magneettinen häiriöalue", "Sisäisten aluevesien ulkoraja", "Ampuma-alue", "Aluevesiraja", "Suoja-alue", "Ankkurointialue", "Ankkurointipaikka (rajaamaton)" };
            var kinds = new[] { ChartBoundaryKind.LandBorder, ChartBoundaryKind.MaritimeBorder, ChartBoundaryKind.NatureReserve, ChartBoundaryKind.MagneticAnomaly, ChartBoundaryKind.Baseline, ChartBoundaryKind.FiringArea, ChartBoundaryKind.TerritorialLimit, ChartBoundaryKind.RestrictedArea, ChartBoundaryKind.Anchorage, ChartBoundaryKind.Anchorage };
            var captionFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            for (var i = 0; i < 10; i++)
            {
                // Two columns at x ±350 and five rows, with y used as the z coordinate. Integer
                // division gives rows at 330, 165, 0, -165 and -330.
                var x = i % 2 == 0 ? -350f : 350f; var y = 330f - i / 2 * 165f;
                var symbolObject = new GameObject(names[i]); symbolObject.layer = 31; symbolObject.transform.SetParent(root.transform, false);
                // The last entry is a bare anchor symbol in grey.
                if (i == 9) boundaries.AddAnchor(new Vector3(x, 2, y), symbolObject, true);
                else
                {
                    // Area entries are closed rings with an interior side of -1; line entries are
                    // open two-point segments with side 1.
                    var area = i == 2 || i == 3 || i == 5 || i == 7 || i == 8;
                    Vector3[] line;
                    // 96 segments over a full turn, with point 96 equal to point 0, so the ellipse
                    // of semi-axes 150 and 34 is closed.
                    if (i == 3) { line = new Vector3[97]; for (var j = 0; j < line.Length; j++) { var angle = j * Mathf.PI * 2 / 96; line[j] = new Vector3(x + 150 * Mathf.Cos(angle), 2, y + 34 * Mathf.Sin(angle)); } }
                    else if (area) line = new[] { new Vector3(x - 160, 2, y + 35), new Vector3(x + 160, 2, y + 35), new Vector3(x + 160, 2, y - 35), new Vector3(x - 160, 2, y - 35), new Vector3(x - 160, 2, y + 35) };
                    else line = new[] { new Vector3(x - 170, 2, y), new Vector3(x + 170, 2, y) };
                    // Each entry has its own object and identity, so each gets its own batch key
                    // and its own label.
                    boundaries.Add(kinds[i], line, symbolObject, i.ToString(), i == 3 ? @"{""VALLMA"":3}" : "{}", area ? -1 : 1, i == 7 ? "Suoja-alue" : null);
                    // The anchorage area also gets an anchor symbol, in the anchorage tint because
                    // recommended is false.
                    if (i == 8) boundaries.AddAnchor(new Vector3(x, 2, y), symbolObject, false);
                }
                var caption = new GameObject("Caption") { layer = 31 }; caption.transform.SetParent(root.transform, false);
                // Captions sit 75 units above each symbol on the sheet and share the camera's
                // rotation so they face it.
                caption.transform.position = new Vector3(x, 2, y + 75); caption.transform.rotation = capture.transform.rotation;
                var text = caption.AddComponent<TextMesh>(); text.font = captionFont; text.fontSize = 48; text.characterSize = 3.8f;
                text.anchor = TextAnchor.MiddleCenter; text.color = ChartAidSymbols.Ink; text.text = names[i];
                caption.GetComponent<MeshRenderer>().sharedMaterial = captionFont.material;
            }
            // Boundary batches and labels must be built before the single render.
            boundaries.Build(); annotations.Build(); annotations.RefreshLabels();
            // ReadPixels reads from RenderTexture.active, so the target is made active after
            // rendering and the previous one is restored afterwards.
            var previous = RenderTexture.active; capture.Render(); RenderTexture.active = texture;
            var image = new Texture2D(1600, 1000, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 1600, 1000), 0, 0); image.Apply();
            System.IO.File.WriteAllBytes(path, image.EncodeToPNG());
            capture.targetTexture = null; RenderTexture.active = previous; texture.Release();
            // As in OnDestroy, edit-mode calls need DestroyImmediate.
            foreach (var o in new UnityEngine.Object[] { root, cameraObject, texture, image })
                if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }
    }

}
