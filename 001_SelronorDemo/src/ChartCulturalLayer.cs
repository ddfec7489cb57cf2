/*
 * Gathers chart cultural features, either point symbols or line routes, into meshes and screen
 * labels for a camera-driven chart view. Callers run Initialize first, feed features through
 * AddPoint and AddPath, and then call Build once. Build turns the symbol batch and the submarine
 * sources into meshes. It either copies each mesh into a spatial presentation or keeps it as a
 * child renderer. Stations lying close together are spread into vertical screen slots, stored in
 * vertex normals and label offsets. Cable and pipeline sources stay raw until Build drapes them
 * over the seabed, and SetSeabed later redrapes them into the meshes already built.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Fixed-size meshes for station and landmark symbols, with readable labels and chart line routes.</summary>
    public sealed class ChartCulturalLayer : MonoBehaviour
    {
        /// <summary>
        /// Used only by DisplayPosition to turn pixel offsets into world distances at the point's
        /// depth.
        /// </summary>
        private Camera view;
        private FairwayPresentation labels;
        /// <summary>
        /// May be null; Register then falls back to creating child mesh renderers.
        /// </summary>
        private SpatialMapPresentation spatial;
        /// <summary>
        /// Land height source for Position; null leaves every symbol at the fixed default height.
        /// </summary>
        private LandSurfaceGeometry surface;
        private LandSurfaceGeometry seabed;

        /// <summary>
        /// Swaps the bottom surface and redrapes every submarine line against it. Meshes are
        /// rewritten in place, so renderers already holding them keep working. Only kinds present
        /// in submarineMeshes are touched, and Build fills that only when there is no spatial
        /// presentation.
        /// </summary>
        public void SetSeabed(SeabedDisplay.Surface display, float scale)
        {
            ChartAnnotationSurface.SetBottom(display, scale);
            seabed = ChartAnnotationSurface.Bottom;
            // The drape cache is keyed by source array, so without clearing it the drapes from the
            // old seabed would be reused.
            submarinePaths.Clear();
            foreach (var mesh in submarineMeshes)
            {
                var compiled = SubmarineLines(mesh.Key).Mesh();
                submarinePositions[mesh.Key] = compiled.vertices;
                var target = mesh.Value;
                // Clearing first and assigning vertices before triangles keeps Unity from checking
                // the new indices against the old vertex count.
                target.Clear();
                target.vertices = compiled.vertices; target.normals = compiled.normals; target.uv = compiled.uv; target.triangles = compiled.triangles; target.bounds = compiled.bounds;
                // The compiled mesh is only a carrier; its data now lives in the existing target
                // mesh.
                Release(compiled);
            }
        }

        /// <summary>
        /// Merges every stored source of one kind, each draped into one or more pieces, into a
        /// single line set.
        /// </summary>
        private S57Lines SubmarineLines(ChartCulturalKind kind)
        {
            var built = new S57Lines();
            foreach (var source in submarineSources.Where(p => p.Item1 == kind))
                foreach (var path in SeabedPaths(source.Item2)) built.Add(path, false, true);
            return built;
        }

        public List<Vector3[]> SeabedPaths(Vector3[] points)
        {
            List<Vector3[]> path;
            // Dictionary keys are array references, so each AddPath array is draped once per
            // seabed. With no seabed the path is kept as one unchanged piece. Otherwise DrapeLine
            // may split it into several pieces lifted by Clearance.
            if (!submarinePaths.TryGetValue(points, out path)) submarinePaths[points] = path = seabed == null ? new List<Vector3[]> { points } : seabed.DrapeLine(points, LandSurfaceGeometry.Clearance);
            return path;
        }

        /// <summary>
        /// Totals the positions recorded by the last Build or SetSeabed across all submarine kinds.
        /// </summary>
        public int SubmarineVertexCount { get { return submarinePositions.Values.Sum(p => p.Length); } }
        /// <summary>
        /// Returns the largest vertical gap between any recorded vertex and seabed height plus
        /// Clearance. A vertex at y 1.25 over ground 1.0 adds |0.25 - Clearance|. The result is
        /// infinity when there is no seabed or when a vertex cannot be sampled within the 0.003
        /// edge tolerance.
        /// </summary>
        public float SubmarineMaximumError()
        {
            var error = 0f;
            if (seabed == null) return float.PositiveInfinity;
            foreach (var positions in submarinePositions.Values) foreach (var p in positions)
                if (!seabed.TryHeightOnEdge(p.x, p.z, out float expected, 0.003f)) { Debug.Log("SUBMARINE_SAMPLE_MISSING " + p.ToString("F6")); return float.PositiveInfinity; }
                else error = Mathf.Max(error, Mathf.Abs(p.y - expected - LandSurfaceGeometry.Clearance));
            return error;
        }

        /// <summary>
        /// Kinds never added report zero rather than failing.
        /// </summary>
        public int KindCount(ChartCulturalKind kind) { return counts.TryGetValue(kind, out int count) ? count : 0; }

        /// <summary>
        /// Must run before AddPoint or AddPath, because it creates the label component they write
        /// into. The capacity is set before that component is initialized.
        /// </summary>
        public void Initialize(Camera camera, Rect panel, SpatialMapPresentation presentation, LandSurfaceGeometry terrain)
        {
            view = camera;
            spatial = presentation;
            surface = terrain;
            labels = gameObject.AddComponent<FairwayPresentation>();
            labels.LabelCapacity = 64;
            labels.Initialize(camera, panel, presentation);
        }

        /// <summary>
        /// Land kinds sit 0.6 above the terrain where a height exists. Everything else, including
        /// land off the terrain, uses y 2.0 before ChartAnnotationSurface.Place adjusts it.
        /// </summary>
        public Vector3 Position(ChartCulturalKind kind, float x, float z)
        {
            var y = 2.0f;
            if (ChartCultural.IsLand(kind) && surface != null && surface.TryHeight(x, z, out float ground)) y = ground + 0.6f;
            return ChartAnnotationSurface.Place(new Vector3(x, y, z));
        }

        /// <summary>
        /// Ignores None and line kinds. Each symbol is four vertices at one shared world point,
        /// with corner offsets of ±60 by ±72 carried in UV instead of position. Normal x holds the
        /// kind and normal y its screen slot, which starts at 0.
        /// </summary>
        public void AddPoint(ChartCulturalKind kind, float x, float z)
        {
            if (kind == ChartCulturalKind.None || ChartCultural.IsLine(kind)) return;
            var p = Position(kind, x, z);
            var start = symbols.Vertices.Count;
            foreach (var c in new[] { new Vector2(-60, -72), new Vector2(60, -72), new Vector2(60, 72), new Vector2(-60, 72) })
            { symbols.Vertices.Add(p); symbols.Metadata.Add(new Vector3((int)kind, 0, 0)); symbols.Uv.Add(c); }
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            symbols.Indices.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            counts[kind] = KindCount(kind) + 1;
            // Only water towers, coastguard and border stations get text. Border labels sit on the
            // point, coastguard labels at (20, 0) and water tower labels at (23, 10).
            var text = kind == ChartCulturalKind.WaterTower ? "Wtr" : kind == ChartCulturalKind.Coastguard ? "CG" : kind == ChartCulturalKind.Border ? "PASSPORT" : "";
            if (text.Length > 0)
                labels.AddChartAnnotation(gameObject, p, Vector3.zero, text, ChartCultural.Tint(kind), float.MaxValue, false, false,
                    kind == ChartCulturalKind.Border ? Vector2.zero : new Vector2(kind == ChartCulturalKind.Coastguard ? 20 : 23, kind == ChartCulturalKind.WaterTower ? 10 : 0),
                    false, null, false, ZoomClass.Landmarks);
            // Kinds with numeric value 3 or below join station clustering. First remembers this
            // quad's first vertex so its slot can be rewritten later.
            if ((int)kind <= 3)
            {
                stations.Add(new Station { Point = p, Kind = kind, First = start });
                ArrangeStations(p);
            }
        }

        // CG remains CG and PASSPORT remains PASSPORT; co-located truths get separate opposite-screen slots.
        private void ArrangeStations(Vector3 point)
        {
            // Gathers every station within 2 units horizontally of the new point (squared distance
            // 4), including itself, ordered by kind. Clustering is judged only around the newest
            // point.
            var cluster = stations.Where(s => new Vector2(s.Point.x - point.x, s.Point.z - point.z).sqrMagnitude <= 4.0f).OrderBy(s => s.Kind).ToArray();
            if (cluster.Length < 2) return;
            for (var i = 0; i < cluster.Length; i++)
            {
                var station = cluster[i];
                // Slots are 36 apart and centred on zero. Two stations get +18 and -18, and three
                // get +36, 0 and -36. The earliest kind gets the highest slot.
                station.Offset = ((cluster.Length - 1) * .5f - i) * 36;
                // All four vertices of the quad carry the new offset in normal y.
                for (var v = station.First; v < station.First + 4; v++) symbols.Metadata[v] = new Vector3((int)station.Kind, station.Offset, 0);
                var text = station.Kind == ChartCulturalKind.Border ? "PASSPORT" : station.Kind == ChartCulturalKind.Coastguard ? "CG" : "";
                // The label is found again by text, and the key uses the first sorted station's
                // vertex index so the whole cluster shares one key.
                if (text.Length > 0) labels.MoveChartAnnotation(gameObject, station.Point, text, new Vector2(station.Kind == ChartCulturalKind.Coastguard ? 20 : 0, station.Offset), "station/" + cluster[0].First);
            }
        }

        /// <summary>
        /// Matches the first station of this kind within 0.001 of x and z. Only the vertical slot
        /// is returned, and it is zero when no station matches.
        /// </summary>
        public Vector2 ScreenOffset(ChartCulturalKind kind, float x, float z)
        {
            var station = stations.FirstOrDefault(p => p.Kind == kind && Mathf.Abs(p.Point.x - x) < .001f && Mathf.Abs(p.Point.z - z) < .001f);
            return new Vector2(0, station == null ? 0 : station.Offset);
        }

        public Vector3 DisplayPosition(ChartCulturalKind kind, float x, float z)
        {
            var point = Position(kind, x, z);
            var offset = ScreenOffset(kind, x, z);
            // Metres per pixel at the point's screen depth turns the pixel slot into world units.
            // An 18-pixel slot at 0.5 metres per pixel lifts the point 9 metres along the camera's
            // up axis.
            var metres = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(point).z);
            return point + (view.transform.right * offset.x + view.transform.up * offset.y) * metres;
        }

        /// <summary>
        /// Ignores non-line kinds and paths under two points, but counts the rest before any
        /// deferral. Cables and pipelines are kept raw for draping in Build. Other routes become
        /// meshes at once, all registered under the same name.
        /// </summary>
        public void AddPath(ChartCulturalKind kind, Vector3[] points)
        {
            if (!ChartCultural.IsLine(kind) || points.Length < 2) return;
            counts[kind] = KindCount(kind) + 1;
            if (kind == ChartCulturalKind.Cable || kind == ChartCulturalKind.Pipeline) { submarineSources.Add(System.Tuple.Create(kind, points)); return; }
            var built = new S57Lines();
            built.Add(points, false, true);
            var material = LineMaterial(kind);
            var length = 0f; for (var i = 1; i < points.Length; i++) length += Vector3.Distance(points[i - 1], points[i]);
            // The mark sits at half the path length. Points (0,0,0), (3,0,4) and (3,0,10) give 5 +
            // 6 = 11, so the value is 5.5.
            material.SetFloat("_MarkDistance", length * .5f);
            Register("Ferry route", built.Mesh(), material);
            var mid = FairwayPresentation.Halfway(points);
            // Only ice and unknown ferries get a label, 16 pixels above the path's halfway point.
            if (kind == ChartCulturalKind.IceFerry || kind == ChartCulturalKind.UnknownFerry)
                labels.AddChartAnnotation(gameObject, mid.Item1, Vector3.zero, kind == ChartCulturalKind.IceFerry ? "Jäälautta" : "Lautta ?", ChartCultural.Tint(kind), float.MaxValue, false, false, new Vector2(0, 16), false, null, false, ZoomClass.Always);
        }

        /// <summary>
        /// Creates a new material on every call and tracks it so OnDestroy can free it. The style
        /// value is 1 for pipeline, 0 for cable and 2 for every other kind.
        /// </summary>
        private Material LineMaterial(ChartCulturalKind kind)
        {
            var material = new Material(Shader.Find("UXV30fleet/Offshore chart lines"));
            material.SetColor("_Color", ChartCultural.Tint(kind)); material.SetFloat("_Style", kind == ChartCulturalKind.Pipeline ? 1 : kind == ChartCulturalKind.Cable ? 0 : 2);
            materials.Add(material);
            return material;
        }

        private void Register(string name, Mesh mesh, Material material)
        {
            // Mesh data is handed to the spatial presentation and the mesh itself is released
            // right away, so callers must not keep using it.
            if (spatial != null) { spatial.Add(name, transform, mesh.vertices, mesh.triangles, null, material, 0, MeshTopology.Triangles, mesh.uv, 1000f, mesh.normals, 0, 0); Release(mesh); return; }
            // Without a presentation the mesh is kept for OnDestroy and shown by a child object on
            // this object's layer.
            meshes.Add(mesh); var item = new GameObject(name) { layer = gameObject.layer }; item.transform.SetParent(transform, false);
            item.AddComponent<MeshFilter>().sharedMesh = mesh; item.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Meant to run once, after all AddPoint and AddPath calls.
        /// </summary>
        public void Build()
        {
            if (symbols.Vertices.Count > 0)
            {
                // 32-bit indices allow more than 65535 symbol vertices.
                var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = symbols.Vertices.ToArray(), normals = symbols.Metadata.ToArray(), uv = symbols.Uv.ToArray(), triangles = symbols.Indices.ToArray() };
                // The four vertices of each quad share one point, so computed bounds would enclose
                // only anchor points and not the drawn glyph extent.
                mesh.RecalculateBounds(); var bounds = mesh.bounds; bounds.Expand(1000); mesh.bounds = bounds;
                var material = new Material(Shader.Find("UXV30fleet/Stations landmarks")); materials.Add(material); Register("Station and landmark chart glyphs", mesh, material);
            }
            foreach (var e in lines) Register(ChartCultural.Description(e.Key), e.Value.Mesh(), LineMaterial(e.Key));
            labels.Build();
            // Recording positions lets SubmarineMaximumError and SubmarineVertexCount work. The
            // mesh is kept for SetSeabed only when Register will not release it.
            foreach (var kind in submarineSources.Select(p => p.Item1).Distinct())
            {
                var mesh = SubmarineLines(kind).Mesh();
                submarinePositions[kind] = mesh.vertices;
                if (spatial == null) submarineMeshes[kind] = mesh;
                Register(ChartCultural.Description(kind), mesh, LineMaterial(kind));
            }
        }

        public void Refresh() { labels.RefreshLabels(); }

        /// <summary>
        /// Destroy is deferred and only valid in play mode, so edit-mode calls use
        /// DestroyImmediate.
        /// </summary>
        private static void Release(Object obj) { if (Application.isPlaying) Destroy(obj); else DestroyImmediate(obj); }
        /// <summary>
        /// Frees meshes owned by child renderers and every material this layer created.
        /// </summary>
        private void OnDestroy() { foreach (var mesh in meshes) Release(mesh); foreach (var material in materials) Release(material); }

        /// <summary>
        /// Parallel per-vertex lists. Metadata becomes the mesh normals, with the kind in x and the
        /// screen slot in y.
        /// </summary>
        private sealed class Batch { public readonly List<Vector3> Vertices = new List<Vector3>(), Metadata = new List<Vector3>(); public readonly List<Vector2> Uv = new List<Vector2>(); public readonly List<int> Indices = new List<int>(); }
        /// <summary>
        /// Offset is the vertical screen slot in pixels. First indexes the first of the station's
        /// four symbol vertices.
        /// </summary>
        private sealed class Station { public Vector3 Point; public ChartCulturalKind Kind; public int First; public float Offset; }
        private readonly Batch symbols = new Batch();
        private readonly Dictionary<ChartCulturalKind, S57Lines> lines = new Dictionary<ChartCulturalKind, S57Lines>();
        private readonly List<Mesh> meshes = new List<Mesh>(); private readonly List<Material> materials = new List<Material>();
        private readonly Dictionary<ChartCulturalKind, int> counts = new Dictionary<ChartCulturalKind, int>();
        private readonly List<Station> stations = new List<Station>();
        private readonly List<System.Tuple<ChartCulturalKind, Vector3[]>> submarineSources = new List<System.Tuple<ChartCulturalKind, Vector3[]>>();
        private readonly Dictionary<ChartCulturalKind, Mesh> submarineMeshes = new Dictionary<ChartCulturalKind, Mesh>();
        private readonly Dictionary<ChartCulturalKind, Vector3[]> submarinePositions = new Dictionary<ChartCulturalKind, Vector3[]>();
        /// <summary>
        /// Keyed by array reference, not by contents.
        /// </summary>
        private readonly Dictionary<Vector3[], List<Vector3[]>> submarinePaths = new Dictionary<Vector3[], List<Vector3[]>>();
    }

    /// <summary>Runtime checks of the station, landmark and installation classification.</summary>
    public static class ChartCulturalChecks
    {
        /// <summary>
        /// Attributes default to an empty JSON object, so a bare kind code classifies with no
        /// attributes.
        /// </summary>
        internal static ChartCulturalKind Classify(string kind, string attrs = "{}") { return ChartCultural.FromEnc(kind, attrs); }
        /// <summary>
        /// Throws on the first failing check, naming it. Otherwise it returns how many checks
        /// passed.
        /// </summary>
        public static int Run()
        {
            int n = 0; void Check(bool ok, string name) { if (!ok) throw new System.Exception("Stations/landmarks/installations: " + name); n++; }
            Check(Classify("PILBOP") == ChartCulturalKind.Pilot, "pilot boarding place");
            Check(Classify("BUISGL", "{\"FUNCTN\":[\"11\"]}") != ChartCulturalKind.Pilot, "pilot office is not offshore boarding place");
            Check(Classify("CGUSTA") == ChartCulturalKind.Coastguard, "coastguard station");
            Check(Classify("CHKPNT", "{\"CATCHP\":2}") == ChartCulturalKind.Border, "border checkpoint explicit category");
            Check(Classify("CHKPNT", "{\"INFORM\":\"Border Control for pleasure boats\"}") == ChartCulturalKind.Border, "explicit source border information");
            Check(Classify("CHKPNT") == ChartCulturalKind.None, "unspecified checkpoint is not passport control");
            Check(Classify("CHKPNT", "{\"CATCHP\":1}") == ChartCulturalKind.Customs && Classify("CUSTST") == ChartCulturalKind.Customs, "customs categories");
            Check(Classify("BUISGL", "{\"FUNCTN\":[\"3\"]}") == ChartCulturalKind.Customs, "customs office in building");
            Check(Classify("LNDMRK", "{\"CATLMK\":[\"19\"]}") == ChartCulturalKind.Wind, "windmotor");
            Check(Classify("LNDMRK", "{\"CATLMK\":[\"18\"]}") != ChartCulturalKind.Wind, "windmill is not wind turbine");
            Check(Classify("LNDMRK", "{\"CATLMK\":[\"7\"],\"FUNCTN\":[\"31\"]}") == ChartCulturalKind.RadioMast, "radio mast confirmed");
            Check(Classify("LNDMRK", "{\"CATLMK\":[\"7\"],\"FUNCTN\":[\"30\"]}") == ChartCulturalKind.RadioMast, "TV mast same broadcasting graphic");
            Check(Classify("LNDMRK", "{\"CATLMK\":[\"7\"],\"FUNCTN\":[\"29\"]}") == ChartCulturalKind.Mast, "general communications not falsely specialised as radio");
            Check(Classify("LNDMRK", "{\"CATLMK\":[\"17\"]}") == ChartCulturalKind.Tower, "tower");
            Check(Classify("SILTNK", "{\"CATSIL\":4}") == ChartCulturalKind.WaterTower, "water tower actual silo/tank category");
            Check(Classify("SILTNK", "{\"CATSIL\":2}") == ChartCulturalKind.None, "ordinary tank not water tower");
            Check(Classify("CBLSUB") == ChartCulturalKind.Cable && Classify("PIPSOL") == ChartCulturalKind.Pipeline, "submarine lines");
            Check(Classify("FERYRT", "{\"CATFRY\":1}") == ChartCulturalKind.Ferry && Classify("FERYRT", "{\"CATFRY\":2}") == ChartCulturalKind.CableFerry, "free ferry versus cable ferry");
            Check(Classify("FERYRT", "{\"CATFRY\":3}") == ChartCulturalKind.IceFerry, "ice ferry not cable ferry");
            Check(Classify("FERYRT") == ChartCulturalKind.UnknownFerry, "missing ferry category explicit");
            // Recorded chart data is loaded from Resources, and the checks below expect exact
            // counts of each kind in it.
            var text = Resources.Load<TextAsset>("MarineENC/Kotka"); var recorded = JsonUtility.FromJson<EncData>(text.text); Resources.UnloadAsset(text);
            var kinds = recorded.features.Select(f => Classify(f.kind, f.attributes)).ToArray();
            Check(kinds.Count(k => k == ChartCulturalKind.Wind) == 17 && kinds.Count(k => k == ChartCulturalKind.WaterTower) == 9, "actual Kotka wind / water towers");
            Check(kinds.Count(k => k == ChartCulturalKind.Coastguard) == 3 && kinds.Count(k => k == ChartCulturalKind.Customs) == 3 && kinds.Count(k => k == ChartCulturalKind.Border) == 1, "actual station categories");
            Check(kinds.Count(k => k == ChartCulturalKind.Cable) == 170 && kinds.Count(k => k == ChartCulturalKind.Pipeline) == 112, "actual cables and pipelines");
            Check(kinds.Count(k => k == ChartCulturalKind.IceFerry) == 1 && kinds.Count(k => k == ChartCulturalKind.CableFerry) == 0, "real ferry remains ice category");
            Check(kinds.Count(k => k == ChartCulturalKind.Mast) == 62 && kinds.Count(k => k == ChartCulturalKind.RadioMast) == 0, "source communications specialisation preserved");
            // A temporary layer with no spatial presentation and no terrain, so symbols stay at
            // the default height.
            var host = new GameObject("Station cluster check"); var camera = host.AddComponent<Camera>(); var layer = host.AddComponent<ChartCulturalLayer>();
            layer.Initialize(camera, new Rect(), null, null);
            // The two points are about 0.81 apart, which falls inside the 2-unit cluster radius.
            // Border sorts before Coastguard here, since the checks expect Border to get the
            // positive slot.
            layer.AddPoint(ChartCulturalKind.Coastguard, 0, 0); layer.AddPoint(ChartCulturalKind.Border, .646f, .493f);
            Check(layer.ScreenOffset(ChartCulturalKind.Border, .646f, .493f).y > 0 && layer.ScreenOffset(ChartCulturalKind.Coastguard, 0, 0).y < 0, "co-located services retain distinct positions on screen");
            // Clustering only changes screen slots: the source x stays exact and both services
            // keep a count of one.
            Check(layer.Position(ChartCulturalKind.Border, .646f, .493f).x == .646f && layer.KindCount(ChartCulturalKind.Border) == 1 && layer.KindCount(ChartCulturalKind.Coastguard) == 1, "cluster does not move source coordinates or discard services");
            // The temporary object is destroyed immediately, since Run may execute outside play
            // mode.
            Object.DestroyImmediate(host);
            return n;
        }
    }
}
