/*
 * Builds a chart-style light symbol as child objects of one MonoBehaviour and keeps it scaled to
 * the camera. Configure or Start calls Rebuild. Rebuild destroys the previous children, meshes and
 * materials, then creates new ones from the sectors in Parameters. UpdateLabels runs in every
 * LateUpdate: it rescales the fan, switches renderers by zoom and turns the text labels toward the
 * camera. Each mesh, material and child node that Rebuild makes is recorded in the instance lists,
 * so Release can destroy them on the next rebuild or on destroy. Inspector edits only set a flag,
 * and the next LateUpdate rebuilds; a static helper renders two such symbols into a PNG with an
 * offscreen camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    /// <summary>
    /// Unity chart-symbol object for one light. It draws the sector arcs, the dashed boundary spokes, the sector
    /// letters, the light position star and the light description as line meshes and text.
    /// </summary>
    public sealed class ChartLightObject : MonoBehaviour
    {
        public MarineLight Parameters;
        public string LightName;
        /// <summary>A non-zero value keeps the sector fan at this on-screen radius in pixels.</summary>
        public float ScreenRadiusPixels;
        /// <summary>Fills each white, non-full-circle sector with a translucent yellow background.</summary>
        public bool FillWhiteSector;
        public Vector3 BasePosition;
        public bool HasGround;
        public float GroundHeight;
        public float WaterLevel;
        public float RadiusMetres = 500f;
        public float HeightScale = 3f;
        public bool RotateSectorLetters = true;
        /// <summary>Local true north in the horizontal plane.</summary>
        public Vector3 TrueNorth = Vector3.forward;
        /// <summary>Local true east; it is not assumed to be +X.</summary>
        public Vector3 TrueEast = Vector3.right;

        /// <summary>
        /// Same horizontal position as the base, with the height taken from FocalHeight; the drawn
        /// diagram is placed at DiagramPosition instead.
        /// </summary>
        public Vector3 FocalPosition
            => new Vector3(BasePosition.x, FocalHeight(Parameters, HasGround, GroundHeight, WaterLevel, HeightScale), BasePosition.z);

        public Vector3 DiagramPosition
            => ChartAnnotationSurface.Place(BasePosition);

        /// <summary>
        /// Ignores the camera and returns no rotation, so the fan stays aligned with the world axes
        /// wherever Rebuild or UpdateLabels applies it.
        /// </summary>
        public static Quaternion DiagramRotation(Camera camera)
            => Quaternion.identity;

        /// <summary>
        /// Everything Rebuild creates is listed here so Release can destroy it; each label keeps
        /// its text node, its local anchor point and whether it is the title.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        private readonly List<GameObject> nodes = new List<GameObject>();
        private readonly List<Tuple<Transform, Vector3, bool>> labels = new List<Tuple<Transform, Vector3, bool>>();
        /// <summary>
        /// Camera used for screen size and visibility; set by Configure or, if still null, by
        /// Camera.main in Start.
        /// </summary>
        Camera view;
        /// <summary>
        /// Set by OnValidate and consumed by LateUpdate, so an inspector edit leads to one rebuild
        /// outside validation.
        /// </summary>
        bool parametersChanged;

        void OnEnable() => RenderParticipants<ChartLightObject>.Add(this);

        void OnDisable() => RenderParticipants<ChartLightObject>.Remove(this);

        /// <summary>Height of the light: ground plus scaled ground height, otherwise water plus scaled water height, otherwise the ground or water level.</summary>
        public static float FocalHeight(MarineLight light, bool hasGround, float ground, float water, float scale)
            => !(light != null && hasGround) || !light.hasGroundHeight ? !(light != null && light.hasWaterHeight) ? !hasGround ? water : ground : water + light.heightWater * scale : ground + light.heightGround * scale;

        /// <summary>Light-description letter for a sector colour.</summary>
        public static string Letter(string colour) => colour switch
        {
            "v" => "W",
            "p" => "R",
            "vi" => "G",
            "k" => "Y",
            _ => "?"
        };

        /// <summary>Outward bearing in degrees turned into a local direction from chart north and east.</summary>
        public static Vector3 Direction(float outwardBearing, Vector3 north, Vector3 east)
            => north * Mathf.Cos(outwardBearing * Mathf.Deg2Rad) + east * Mathf.Sin(outwardBearing * Mathf.Deg2Rad);

        /// <summary>Points along the sector arc at the given radius, with steps of at most 1.5 degrees.</summary>
        public static Vector3[] Arc(LightSector sector, float radius, Vector3 north, Vector3 east)
        {
            // One step per started 1.5 degrees, at least one: a 25-degree sector gives ceil(16.7)
            // = 17 steps and 18 points, with both ends included. Points go through Direction,
            // where 0 points along north and 90 along east, so the arc sweeps clockwise from
            // OutwardStart.
            var steps = Math.Max(1, (int)Math.Ceiling(sector.Width / 1.5f));
            return Enumerable.Range(0, steps + 1).Select(i => Direction(sector.OutwardStart + sector.Width * i / steps, north, east) * radius).ToArray();
        }

        /// <summary>
        /// Number of sector arcs drawn by the last Rebuild; it is reset to zero before each build.
        /// </summary>
        public int ArcCount { get; private set; }

        /// <summary>Set up this light's chart symbol with the given chart north and east, then rebuild it.</summary>
        public void Configure(Camera camera, string name, MarineLight parameters, Vector3 position, Vector3 north, Vector3 east,
            bool hasGround = false, float ground = 0f, float water = 0f, float scale = 3f, float radius = 500f)
        {
            view = camera;
            LightName = name;
            Parameters = parameters;
            BasePosition = position;
            // North is flattened onto the horizontal plane; a vertical or zero input falls back to
            // +Z.
            TrueNorth = new Vector3(north.x, 0f, north.z).normalized; if (TrueNorth.sqrMagnitude < 0.001f) TrueNorth = Vector3.forward;
            // East is rebuilt perpendicular to north, and the passed east only picks its sign, so
            // the axes stay orthogonal even when the inputs are not. With north +Z, up × north
            // gives +X.
            TrueEast = Vector3.Cross(Vector3.up, TrueNorth);
            if (Vector3.Dot(TrueEast, east) < 0f) TrueEast = -TrueEast;
            HasGround = hasGround; GroundHeight = ground; WaterLevel = water; HeightScale = scale; RadiusMetres = radius;
            Rebuild();
        }

        [ContextMenu("Rebuild sector graphics")]
        public void Rebuild()
        {
            // The flag is cleared first, so a rebuild started from LateUpdate runs once per
            // change.
            parametersChanged = false;
            // Old objects go before new ones are made, so repeated calls do not pile up children,
            // meshes or materials.
            Release();
            ArcCount = 0;
            transform.position = DiagramPosition;
            transform.rotation = DiagramRotation(view);
            transform.localScale = Vector3.one;
            // Without parameters the object stays empty but is still placed at its diagram
            // position.
            if (Parameters == null) return;
            // Sectors of zero or negative width are dropped, at most 64 are drawn, and a null
            // sector array counts as empty.
            var sectors = (Parameters.sectors ?? System.Array.Empty<LightSector>()).Where(s => s.Width > 0f).Take(64).ToArray();
            // Spokes from all sectors collect into this one line set and become a single mesh
            // after the loop; drawn holds the bearing keys already spoked.
            var lines = new S57Lines();
            var drawn = new HashSet<int>();
            foreach (var sector in sectors)
            {
                var line = Arc(sector, RadiusMetres, TrueNorth, TrueEast);
                // Translucent fan between the light position and the arc of a white sector.
                if (FillWhiteSector && sector.colour == "v" && !sector.fullCircle)
                {
                    // The outline is the light position at the origin followed by the arc points;
                    // triangles (0, k, k+1) join each pair of neighbouring arc points to the
                    // origin, so an arc of n points gives n − 1 triangles.
                    var outline = new[] { Vector3.zero }.Concat(line).ToArray();
                    var indices = new List<int>();
                    for (var k = 1; k < outline.Length - 1; k++) indices.AddRange(new[] { 0, k, k + 1 });
                    var fill = new Mesh { vertices = outline, triangles = indices.ToArray(), colors = Enumerable.Repeat(Color.white, outline.Length).ToArray() };
                    fill.RecalculateBounds(); meshes.Add(fill);
                    var fillNode = Node("White light yellow sector fill");
                    fillNode.AddComponent<MeshFilter>().sharedMesh = fill;
                    // White vertex colours leave the tint to the material colour; queue 3180 is
                    // below the line queues of 3200 and up, so the fill draws under the arcs.
                    var fillMaterial = new Material(Shader.Find("UXV30fleet/Marine annotations")) { color = new Color(1f, 0.83f, 0.05f, 0.30f), renderQueue = 3180 };
                    materials.Add(fillMaterial); fillNode.AddComponent<MeshRenderer>().sharedMaterial = fillMaterial;
                }
                // Three overlaid strokes of falling width: a 7-wide white halo, a 5-wide ink
                // outline and the 3.5-wide sector tint. Each later mesh gets a higher render queue
                // in AddMesh, which sets this stacking.
                AddLines(line, Color.white, 7f);
                AddLines(line, ChartAidSymbols.Ink, 5f);
                AddLines(line, sector.ChartTint, 3.5f);
                ArcCount++;
                if (!sector.fullCircle)
                    // Dashed boundary spokes; a bearing shared by two sectors is drawn once.
                    foreach (var edge in new[] { sector.OutwardStart, sector.OutwardStart + sector.Width })
                    {
                        // The key is the bearing wrapped to [0, 360) in thousandths of a degree,
                        // so 380 and 20 both give 20000 and a boundary met twice is spoked once.
                        if (!drawn.Add(Mathf.RoundToInt(Mathf.Repeat(edge, 360f) * 1000f))) continue;
                        var spokeDirection = Direction(edge, TrueNorth, TrueEast);
                        // Dashes start at 0.10 of the radius, repeat every 0.065 and are 0.018
                        // long, running past the arc to at most 1.13 radii; that is about 16
                        // dashes per spoke.
                        for (var fraction = 0.10f; fraction < 1.13f; fraction += 0.065f) lines.Add(new[] { spokeDirection * (fraction * RadiusMetres), spokeDirection * (Mathf.Min(fraction + 0.018f, 1.13f) * RadiusMetres) }, false, false);
                    }
                // Sectors narrower than 5 degrees get no letter unless they are full circle; the
                // letter sits on the middle bearing at 1.24 radii, outside the spokes' 1.13 reach.
                if (sector.Width >= 5f || sector.fullCircle) AddLabel(Letter(sector.colour), Direction(sector.OutwardStart + sector.Width * 0.5f, TrueNorth, TrueEast) * RadiusMetres * 1.24f, false);
            }
            // All spokes go into one thin ink mesh added after the arcs, so its queue is above
            // theirs.
            AddMesh(lines.Mesh(), ChartAidSymbols.Ink, 1.3f);
            // Star symbol at the light position, taken from the chart aid symbol set.
            var star = new List<Vector3>();
            var offsets = new List<Vector2>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            // Each polygon reported by the symbol set becomes a triangle fan around its own centre
            // vertex. Every position is zero, and the shape is carried only in uv: the centre at
            // the polygon's mean point, the rim points scaled by 1.6.
            ChartAidSymbols.Draw(new WaterwayFeature { type = "Sektoriloisto" }, "marks", (p, c) =>
            {
                var centre = star.Count;
                star.Add(Vector3.zero);
                offsets.Add(p.Aggregate(Vector2.zero, (a, b) => a + b) / p.Length);
                colors.Add(c);
                foreach (var point in p) { star.Add(Vector3.zero); offsets.Add(point * 1.6f); colors.Add(c); }
                // (k + 1) % p.Length closes the fan by joining the last rim point back to the
                // first.
                for (var k = 0; k < p.Length; k++) triangles.AddRange(new[] { centre, centre + 1 + k, centre + 1 + (k + 1) % p.Length });
            });
            var starMesh = new Mesh { vertices = star.ToArray(), uv = offsets.ToArray(), colors = colors.ToArray(), triangles = triangles.ToArray() };
            // With every vertex at the origin, bounds worked out from the vertices would be empty,
            // so they are set by hand to a cube three radii wide.
            starMesh.bounds = new Bounds(Vector3.zero, Vector3.one * RadiusMetres * 3f);
            meshes.Add(starMesh);
            var starNode = Node("Light position star");
            starNode.AddComponent<MeshFilter>().sharedMesh = starMesh;
            var starMaterial = new Material(Shader.Find("MireVia/Waterway symbols")) { renderQueue = 3250 }; materials.Add(starMaterial);
            starNode.AddComponent<MeshRenderer>().sharedMaterial = starMaterial;
            // Light name and light description as a title label at the light position.
            AddLabel(LightName + "\n" + ChartAidSymbols.LightCode(new WaterwayFeature { lights = new[] { Parameters } }), Vector3.zero, true);
            // Places the new labels and sets renderer visibility at once instead of waiting for
            // the next LateUpdate.
            UpdateLabels();
        }

        private GameObject Node(string name)
        {
            // Children take this object's layer and keep local coordinates, and each one is listed
            // for Release.
            var node = new GameObject(name) { layer = gameObject.layer };
            node.transform.SetParent(transform, false); nodes.Add(node); return node;
        }
        void AddLines(Vector3[] line, Color colour, float width) { var lines = new S57Lines(); lines.Add(line, false, false); AddMesh(lines.Mesh(), colour, width); }
        /// <summary>
        /// The render queue is 3200 plus the number of meshes recorded so far, so each later line
        /// mesh draws over earlier ones; _Width on the material carries the stroke width.
        /// </summary>
        void AddMesh(Mesh mesh, Color colour, float width) { meshes.Add(mesh); var node = Node("Sector chart lines"); node.AddComponent<MeshFilter>().sharedMesh = mesh; var material = S57Lines.Material(colour); material.SetFloat("_Width", width); material.renderQueue = 3200 + meshes.Count; materials.Add(material); node.AddComponent<MeshRenderer>().sharedMaterial = material; }
        void AddLabel(string value, Vector3 local, bool title)
        {
            var node = Node("Light label " + value);
            var text = node.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.font = font; text.fontSize = 48; text.text = value; text.color = ChartAidSymbols.Ink;
            // The title hangs from its top-left corner beside the offset UpdateLabels gives it;
            // sector letters are centred on their anchor.
            text.anchor = title ? TextAnchor.UpperLeft : TextAnchor.MiddleCenter;
            // Glyphs are requested in the built-in font's atlas before that texture is copied into
            // the label material, so the characters are in it.
            font.RequestCharactersInTexture(value, 48);
            var fontMaterial = new Material(Shader.Find("UXV30fleet/Chart light text")) { mainTexture = font.material.mainTexture, renderQueue = 3260 };
            materials.Add(fontMaterial);
            // TextMesh comes with its own MeshRenderer, whose material is replaced here.
            node.GetComponent<MeshRenderer>().sharedMaterial = fontMaterial;
            labels.Add(Tuple.Create(node.transform, local, title));
        }
        /// <summary>
        /// Uses the camera from Configure or Start; does nothing until one is set.
        /// </summary>
        public void UpdateLabels() => UpdateLabels(view);
        /// <summary>Place the diagram and keep the sector fan at its on-screen radius, scaling and orienting the labels to the camera.</summary>
        public void UpdateLabels(Camera view)
        {
            if (view == null) return;
            transform.position = DiagramPosition; transform.rotation = DiagramRotation(view);
            // pixel is metres per screen pixel at the diagram's depth; scale is the annotation
            // scale times the zoom band's sector factor.
            var pixel = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(transform.position).z); var scale = ChartHoverIndex.AnnotationScale(pixel) * ZoomCalibration.Band(pixel).sectorScale;
            // Sector graphics show only when the zoom class allows it, judged on the coarser of
            // the diagram and camera pixel sizes; this switches every child renderer, labels
            // included.
            var shown = ZoomCalibration.Visible(ZoomClass.Sectors, Mathf.Max(pixel, ZoomCalibration.CameraPixel(view))); foreach (var node in nodes) { var renderer = node.GetComponent<MeshRenderer>(); if (renderer != null) renderer.enabled = shown; }
            // With ScreenRadiusPixels set, the world radius becomes pixel × ScreenRadiusPixels ×
            // scale. Example: 2 metres per pixel, 60 pixels, scale 1 and RadiusMetres 500 give a
            // local scale of 0.24, so the 500-unit arc spans 120 metres, or 60 pixels. Otherwise
            // the fan keeps its metric size.
            transform.localScale = Vector3.one * (ScreenRadiusPixels > 0f ? pixel * ScreenRadiusPixels * scale / RadiusMetres : 1f);
            // Labels also hide past 42 metres per pixel or when the distance factor is 0.25 or
            // less. The title is moved 13 pixels right and 18 up along camera axes, and dividing
            // by the parent scale cancels the fan scaling so text size comes from characterSize
            // alone.
            foreach (var label in labels) { label.Item1.GetComponent<MeshRenderer>().enabled = shown && pixel <= 42f && MapDistancePresentation.At(view, transform.position) > .25f; label.Item1.position = transform.TransformPoint(label.Item2) + (label.Item3 ? (view.transform.right * 13f + view.transform.up * 18f) * pixel * scale : Vector3.zero); label.Item1.localScale = Vector3.one / transform.localScale.x; label.Item1.rotation = view.transform.rotation;
                label.Item1.GetComponent<TextMesh>().characterSize = pixel * scale * (label.Item3 ? 3.2f : 3.8f);
                // Each sector letter turns by the screen angle from the centre to the letter,
                // measured from screen up, so letters read radially; a letter straight above the
                // centre gets no extra turn.
                if (!label.Item3 && RotateSectorLetters) { var bearing = view.WorldToScreenPoint(transform.TransformPoint(label.Item2)) - view.WorldToScreenPoint(transform.position); label.Item1.rotation = view.transform.rotation * Quaternion.Euler(0f, 0f, -Mathf.Atan2(bearing.x, bearing.y) * Mathf.Rad2Deg); }
                // Reassigns the font's current atlas texture every frame, so the label material
                // keeps following it.
                label.Item1.GetComponent<MeshRenderer>().sharedMaterial.mainTexture = label.Item1.GetComponent<TextMesh>().font.material.mainTexture; }
        }
        /// <summary>
        /// Clamps the radius to 1–10000 and the height scale to at least 0.01, then leaves the
        /// rebuild to LateUpdate.
        /// </summary>
        void OnValidate() { RadiusMetres = Mathf.Clamp(RadiusMetres, 1f, 10000f); HeightScale = Mathf.Max(.01f, HeightScale); parametersChanged = true; }
        /// <summary>
        /// Builds once only if Configure has not already made nodes.
        /// </summary>
        void Start() { if (view == null) view = Camera.main; if (nodes.Count == 0) Rebuild(); }
        void LateUpdate() { if (parametersChanged) Rebuild(); UpdateLabels(); }
        /// <summary>
        /// Destroy is deferred and meant for play mode; in the editor outside play mode objects go
        /// through DestroyImmediate.
        /// </summary>
        static void Dispose(UnityEngine.Object value) { if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }
        void Release()
        {
            // Nodes are deactivated first, so a deferred Destroy does not leave them rendering for
            // the rest of the frame.
            foreach (var node in nodes) if (node != null) { node.SetActive(false); Dispose(node); }
            // Labels point at the destroyed nodes, so they are cleared with them.
            nodes.Clear(); labels.Clear();
            foreach (var value in meshes) if (value != null) Dispose(value);
            meshes.Clear();
            foreach (var value in materials) if (value != null) Dispose(value);
            materials.Clear();
        }
        void OnDestroy() => Release();
    }

    /// <summary>Small render-test helper that writes a preview image of two light symbols.</summary>
    public static class ChartLightPreview
    {
        /// <summary>
        /// Sample light for the left preview column: three sectors meeting at 20 and 350, the white
        /// one wrapping through 0.
        /// </summary>
        public static MarineLight Example() => new MarineLight
        {
            signature = "Fl (3) 15 s",
            hasWaterHeight = true, heightWater = 21f, hasNominalRange = true, nominalRange = 15f, occasional = true,
            sectors = new[]
            {
                new LightSector { start = 20f, end = 45f, colour = "p", bearingConvention = "observer-to-light" },
                new LightSector { start = 350f, end = 20f, colour = "v", bearingConvention = "observer-to-light" },
                new LightSector { start = 325f, end = 350f, colour = "vi", bearingConvention = "observer-to-light" }
            }
        };
        public static void Write(string path)
        {
            // Layer 31 on the holder and symbol parents matches the culling mask below, and Node
            // copies it to every child.
            var holder = new GameObject("Parametric light verification") { layer = 31 };
            var camera = holder.AddComponent<Camera>();
            // Orthographic size 340 makes the view 680 units tall and, at 16:9, about 1209 wide.
            camera.enabled = false; camera.orthographic = true; camera.orthographicSize = 34 * 10; camera.aspect = 16f / 9f; camera.farClipPlane = 5000;
            camera.transform.position = new Vector3(0, 2000f, 0); camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // int.MinValue sets only bit 31, so the camera renders layer 31 alone.
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(1f, .98f, .88f); camera.cullingMask = int.MinValue;
            // First throws if the bundle has no marks layer or no feature numbered 232 with
            // lights.
            var mark = UnityEngine.JsonUtility.FromJson<WaterwayBundle>(Resources.Load<TextAsset>("Waterways/GulfWaterways").text).layers.First(l => l.key == "marks").features.First(f => f.aidNumber == "232" && f.lights.Length > 0);
            // The left column at x = −300 shows the built-in example and the right one at x = 210
            // the loaded mark's first light, both with a 150-unit radius, north +Z and east +X.
            // Configure rebuilds and places labels with this camera, so no frame update is needed
            // before rendering.
            for (var columnIndex = 0; columnIndex < 2; columnIndex++) { var parent = new GameObject("Loisto") { layer = 31 }; parent.transform.SetParent(holder.transform, false); parent.AddComponent<ChartLightObject>().Configure(camera, columnIndex == 0 ? "NIMI (esimerkkiparametrit)" : mark.name, columnIndex == 0 ? Example() : mark.lights[0], new Vector3((columnIndex == 0 ? -30 : 21) * 10, 0f, 17 * 10), Vector3.forward, Vector3.right, false, 0f, 0f, 3f, 150f); }
            // Renders once into a 4× antialiased target; making it active lets ReadPixels copy
            // from it.
            var texture = new RenderTexture(1600, 900, 24) { antiAliasing = 4 }; var previous = RenderTexture.active; camera.targetTexture = texture; camera.Render(); RenderTexture.active = texture;
            var image = new Texture2D(1600, 900, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 1600, 900), 0, 0); image.Apply(); File.WriteAllBytes(path, image.EncodeToPNG());
            // Restores the previously active target and destroys the texture, the image and the
            // holder, which also removes both symbols as its children.
            camera.targetTexture = null; RenderTexture.active = previous; texture.Release(); if (Application.isPlaying) { UnityEngine.Object.Destroy(texture); UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(holder); } else { UnityEngine.Object.DestroyImmediate(texture); UnityEngine.Object.DestroyImmediate(image); UnityEngine.Object.DestroyImmediate(holder); }
        }
    }
}
