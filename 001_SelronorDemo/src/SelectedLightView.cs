/*
 * Shows the light sectors and rhythm of the selected aid to navigation. It draws a translucent fan
 * mesh for one light of the selected waterway feature around that feature's first point. About
 * four times a second it works out which sector the camera's screen centre lies in. It can also
 * draw a pulsing ring that previews the light's on/off rhythm, and it renders an IMGUI panel for
 * choosing a light and a radius. Initialize must run before Show, because it creates the fan and
 * ring objects that Rebuild and Update use. The index field picks the entry of data.lights that
 * every member treats as current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selronor.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    // Valitun turvalaitteen valosektorit ja valorytmin esikatselu.
    public sealed class SelectedLightView : MonoBehaviour
    {
        private WaterwayFeature data;
        private Camera view;
        private GeoPosition origin, location;
        private LandSurfaceGeometry surface;
        private Mesh mesh;
        private GameObject fan;
        private Material material, lampMaterial;
        private LineRenderer lamp;
        private bool preview, showSectors = true;
        private int index;
        private float radius = 2000f, nextObserver;
        private Vector3 anchor;
        private LightSector observerSector;
        /// <summary>
        /// Null when no feature is shown or it has no lights; otherwise the light chosen in the
        /// panel's selection grid.
        /// </summary>
        public MarineLight Current => data?.lights == null || data.lights.Length == 0 ? null : data.lights[index];
        public string AidNumber => data?.aidNumber ?? "";
        public bool SectorsVisible => Current != null && fan != null && fan.activeInHierarchy;
        public Vector3 Position => anchor;
        public string ObserverDescription { get; private set; } = "";

        public void SetPreview(bool enabled) { preview = enabled; }
        public void SetSectorsVisible(bool visible)
        {
            showSectors = visible;
            if (fan != null) fan.SetActive(visible && Current != null);
        }
        /// <summary>
        /// Each fan triangle uses three indices, so a fan built from one 45° sector of 23 steps
        /// reports 23.
        /// </summary>
        public int SectorTriangles => Current != null && mesh != null ? mesh.triangles.Length / 3 : 0;
        public Vector3[] FanVertices => mesh != null ? mesh.vertices : Array.Empty<Vector3>();

        /// <summary>
        /// The Resources shader is preferred and the overlay argument is used only when that load
        /// returns null. Queue 3240 for the ring is above 3105 for the fan, so the ring draws after
        /// the fan.
        /// </summary>
        public void Initialize(Camera camera, GeoPosition frameOrigin, LandSurfaceGeometry terrain, Shader overlay)
        {
            view = camera; origin = frameOrigin; surface = terrain;
            Shader sectorShader = Resources.Load<Shader>("Waterways/MarineAnnotations") ?? overlay;
            material = new Material(sectorShader) { renderQueue = 3105, color = Color.white };
            fan = new GameObject("Selected light sector annotation"); fan.transform.SetParent(transform, false);
            fan.AddComponent<MeshFilter>(); fan.AddComponent<MeshRenderer>().sharedMaterial = material;
            lampMaterial = new Material(sectorShader) { renderQueue = 3240 };
            lamp = new GameObject("Selected light rhythm preview").AddComponent<LineRenderer>(); lamp.transform.SetParent(transform, false);
            lamp.sharedMaterial = lampMaterial; lamp.positionCount = 0;
        }

        public void Show(WaterwayFeature feature)
        {
            Clear(); data = feature; index = 0;
            // A feature with lights but no points stays cleared and hidden.
            if (Current == null || feature.points.Length == 0) return;
            location = new GeoPosition(feature.points[0].lat, feature.points[0].lon);
            // Zero makes the next Update refresh ObserverDescription at once.
            Rebuild(); nextObserver = 0f;
        }

        public void Clear() { data = null; fan?.SetActive(false); if (lamp != null) lamp.positionCount = 0; ObserverDescription = ""; }
        /// <summary>
        /// Projects into the local frame shared with the camera and sets the point 1 m above the
        /// terrain, or at height 10 when there is no surface or no height sample.
        /// </summary>
        private Vector3 Map(GeoPosition p)
        {
            Point projected = AisTraffic.Project(origin, p);
            float y = 10f;
            if (surface != null && surface.TryHeight((float)projected.X, (float)projected.Z, out float height)) y = height + 1f;
            return new Vector3((float)projected.X, y, (float)projected.Z);
        }
        private void Rebuild()
        {
            // The previous mesh is destroyed because each rebuild allocates a new one. UInt32
            // indices allow more than 65535 vertices.
            if (mesh != null) Destroy(mesh);
            mesh = new Mesh { name = "Light sectors / outward true bearings", indexFormat = IndexFormat.UInt32 };
            var vertices = new List<Vector3>(); var colours = new List<Color>(); var triangles = new List<int>();
            anchor = Map(location);
            foreach (LightSector sector in Current.sectors ?? Array.Empty<LightSector>())
            {
                if (sector.Width <= 0f) continue;
                // Esitä vain valkoiset, punaiset, vihreät ja keltaiset sektorit.
                if (sector.colour != "v" && sector.colour != "p" && sector.colour != "vi" && sector.colour != "k") continue;
                // One segment per started 2° of width: a 45° sector gives ceil(22.5) = 23 steps,
                // so 24 rim vertices plus the centre. A 0.5° sector still gets 1 step.
                int first = vertices.Count; int steps = Math.Max(1, (int)Math.Ceiling(sector.Width / 2f));
                Color fill = sector.ChartTint; fill.a = .14f;
                vertices.Add(anchor); colours.Add(fill);
                for (int i = 0; i <= steps; i++)
                {
                    // The rim is found by travelling radius metres from the light along outward
                    // bearings from OutwardStart to OutwardStart + Width.
                    GeoPosition g = OpenCpnGeodesy.Travel(location, radius, sector.OutwardStart + sector.Width * i / steps);
                    vertices.Add(Map(g)); colours.Add(fill);
                    // Fan triangles join the sector's centre vertex to each pair of neighbouring
                    // rim vertices.
                    if (i > 0) { triangles.Add(first); triangles.Add(first + i); triangles.Add(first + i + 1); }
                }
            }
            mesh.SetVertices(vertices); mesh.SetColors(colours); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
            // The fan's visibility follows showSectors. The ring is cleared until the next Update
            // redraws it.
            fan.GetComponent<MeshFilter>().sharedMesh = mesh; fan.SetActive(showSectors); lamp.positionCount = 0;
        }
        /// <summary>
        /// The value is clamped to the slider's range, so 50 becomes 100. The fan is rebuilt only
        /// while a light is shown.
        /// </summary>
        public void SetRadius(float metres) { radius = Mathf.Clamp(metres, 100f, 10000f); if (Current != null) Rebuild(); }
        public LightSector SectorFrom(GeoPosition observer)
        {
            // The sector is matched against the bearing from the observer toward the light, not
            // the outward bearing used for the fan. The first sector whose Contains accepts it
            // wins.
            float bearing = (float)OpenCpnGeodesy.Inverse(observer, location).InitialBearingDegrees;
            return Current?.sectors == null ? null : System.Linq.Enumerable.FirstOrDefault(Current.sectors, sector => sector.Contains(bearing));
        }

        private void Update()
        {
            if (Current == null || view == null) return;
            // Unscaled time keeps the 0.25 s refresh going while game time is paused or scaled.
            if (Time.unscaledTime >= nextObserver)
            {
                nextObserver = Time.unscaledTime + .25f;
                // The ray through the viewport centre is intersected with the horizontal plane y =
                // 0. It misses when the camera looks at or above the horizon.
                Ray ray = view.ViewportPointToRay(new Vector3(.5f, .5f, 0f)); Plane sea = new Plane(Vector3.up, Vector3.zero);
                if (sea.Raycast(ray, out float distance))
                {
                    Vector3 point = ray.GetPoint(distance); double distanceFromOrigin = Math.Sqrt(point.x * point.x + point.z * point.z);
                    // Turns the world point back into a position by travelling from the origin
                    // along the angle measured from +Z toward +X. For example, (100, 0, 100) gives
                    // 141.4 m at 45°.
                    GeoPosition observer = OpenCpnGeodesy.Travel(origin, distanceFromOrigin, Math.Atan2(point.x, point.z) * 180d / Math.PI);
                    GeoLeg from = OpenCpnGeodesy.Inverse(observer, location); observerSector = SectorFrom(observer);
                    // Under 1 m the centre counts as being on the light, so no bearing is shown.
                    ObserverDescription = from.DistanceMetres < 1 ? "Kartan keskipiste on loiston kohdalla." : "Kartan keskipisteestä loistoon: " + from.InitialBearingDegrees.ToString("F1") + "° • " + (observerSector?.Name ?? "ei tunnettua valosektoria");
                }
                else ObserverDescription = "Kartan keskipiste ei osu vesitasoon.";
            }
            // The ring is drawn only when preview is on and the light is either always on or has a
            // known rhythm.
            if (!preview || (!Current.alwaysOn && !Current.rhythmKnown)) { lamp.positionCount = 0; return; }
            Vector3 p = anchor;
            // When ground height is known, the ring is lifted above the terrain by three times
            // heightGround.
            if (Current.hasGroundHeight && surface != null && surface.TryHeight(p.x, p.z, out float h)) p.y = h + Current.heightGround * 3f;
            // Sizes are scaled by metres per screen pixel at the ring's depth, so the ring keeps a
            // fixed on-screen size: radius 7 px when lit, 2 px when dark, line width 2 px.
            float metres = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(p).z);
            float pulse = metres * (Current.OnAt(Time.unscaledTime) ? 7f : 2f);
            // The ring takes the colour of the sector the view centre is in, or gray when there is
            // none. It is opaque when lit and at 0.25 alpha when dark.
            Color color = (observerSector?.Tint ?? Color.gray); color.a = Current.OnAt(Time.unscaledTime) ? 1f : .25f;
            lampMaterial.color = color;
            lamp.positionCount = 25;
            Vector3[] points = new Vector3[25];
            // 25 points at 15° steps make the last point equal the first, which closes the circle.
            // It lies in the camera's right/up plane, so it faces the viewer.
            for (int i = 0; i < points.Length; i++) points[i] = p + (view.transform.right * Mathf.Cos(i * Mathf.PI / 12f) + view.transform.up * Mathf.Sin(i * Mathf.PI / 12f)) * pulse;
            lamp.SetPositions(points); lamp.startWidth = lamp.endWidth = metres * 2f;
        }

        /// <summary>
        /// Uses GUILayout, so it must run inside OnGUI. The sector toggle only reports a change
        /// through sectorVisibility; showSectors is left unchanged here.
        /// </summary>
        public void DrawPanel(Action<bool> sectorVisibility)
        {
            if (Current == null) { GUILayout.Label("Kohteelle ei ole yhdistetty loistotietoja.", Array.Empty<GUILayoutOption>()); return; }
            if (data.lights.Length > 1)
            {
                int selected = GUILayout.SelectionGrid(index, data.lights.Select(light => light.kind + " • " + light.signature).ToArray(), 1);
                // Choosing another light rebuilds the fan from that light's sectors.
                if (selected != index) { index = selected; Rebuild(); }
            }
            GUILayout.Label("Turvalaite " + data.aidNumber + " • loisto " + Current.id + "\n" + Current.Description, Array.Empty<GUILayoutOption>());
            foreach (var front in data.leadingLines ?? Array.Empty<LeadingLine>())
                GUILayout.Label("Linjaloistot: etu " + front.front + " / taka " + front.back + " • tosisuunta " + front.bearing.ToString("F1") + "°", Array.Empty<GUILayoutOption>());
            bool visible = GUILayout.Toggle(showSectors, "Valitun loiston valosektorit", Array.Empty<GUILayoutOption>()); if (visible != showSectors) sectorVisibility(visible);
            GUILayout.Label("Sektoriviuhkan esityssäde " + radius.ToString("F0") + " m • ei näkyvyysraja", Array.Empty<GUILayoutOption>());
            float next = GUILayout.HorizontalSlider(radius, 100f, 10000f);
            // Changes of 1 m or less are ignored, so small slider movements do not rebuild the
            // mesh every GUI pass.
            if (Math.Abs(next - radius) > 1f) SetRadius(next);
            foreach (LightSector sector in Current.sectors ?? Array.Empty<LightSector>())
                GUILayout.Label(sector.Name + ": " + sector.start.ToString("F1") + "°–" + sector.end.ToString("F1") + "° mereltä loistoon", Array.Empty<GUILayoutOption>());
            preview = GUILayout.Toggle(preview, "Valorytmin esikatselu (simulaatio)", Array.Empty<GUILayoutOption>());
            if (!Current.rhythmKnown && !Current.alwaysOn) GUILayout.Label("Tarkkaa rytmiä ei voitu varmistaa; vilkkumista ei arvioida.", Array.Empty<GUILayoutOption>());
            GUILayout.Label(ObserverDescription + "\nSektori ei määritä kulkukelpoisuutta. Kantama ei ole havaittu näkyvyys.", Array.Empty<GUILayoutOption>());
        }
        /// <summary>
        /// Only the mesh and the two materials created by this component are destroyed here. The
        /// fan and ring objects are children of this transform.
        /// </summary>
        private void OnDestroy() { if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); if (lampMaterial != null) Destroy(lampMaterial); }
    }
}
