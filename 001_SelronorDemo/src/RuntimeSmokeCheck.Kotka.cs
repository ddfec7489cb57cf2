/*
 * Runs a scripted smoke check of the Kotka map scene and saves offscreen images of it. The
 * CheckKotka coroutine frames the whole local extent and waits for streaming to settle. It records
 * the far-view frame timings and triangle count, moves to a close view near the coast and waits
 * again, then runs a long chain of named checks against the loaded land, marine, waterway, AIS and
 * GPU-cache state. It ends by writing an optional JSON report and either starting a light capture
 * or quitting with an exit code. CaptureAisNavigation and the two image helpers render to files,
 * and the runtimeErrors counter is shared with the checks and reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Selronor.Core;
using Selronor.Verification;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed partial class RuntimeSmokeCheck : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine so Unity can render and stream between stages. The order matters:
        /// the far-view statistics must be captured before the camera moves close, because a later
        /// check compares the near triangle count against them.
        /// </summary>
        private IEnumerator CheckKotka(AisGulfDemo overview)
        {
            string[] args = Environment.GetCommandLineArgs();
            // The flag only has to be present anywhere in the arguments; when set, the coroutine
            // waits for live AIS data and a later check requires it.
            bool network = Array.IndexOf(args, "--uxv-ais-network") >= 0;
            // Centres on the midpoint of the local bounds, with a distance of 1.3 times the larger
            // extent. For example, a 36000 by 48000 extent gives 48000 * 1.3 = 62400.
            overview.FocusMap(new Vector3(
                (overview.LocalInfo.minX + overview.LocalInfo.maxX) / 2f,
                0f,
                (overview.LocalInfo.minZ + overview.LocalInfo.maxZ) / 2f), Mathf.Max(
                    overview.LocalInfo.maxX - overview.LocalInfo.minX,
                    overview.LocalInfo.maxZ - overview.LocalInfo.minZ) * 1.3f, 55f);
            // Three frames let the new focus take effect before pending uploads are polled.
            for (int i = 0; i < 3; i++) yield return null;
            // Waits until at least 12 seconds after level load and until no visible chunks are
            // pending, but gives up after 35 real seconds and carries on regardless.
            float settle = Time.realtimeSinceStartup + 35f;
            while ((Time.timeSinceLevelLoad < 12f || overview.Land.Presentation.PendingVisible > 0) &&
                   Time.realtimeSinceStartup < settle) yield return null;
            // A further 180 frames so the frame percentiles describe settled rendering rather than
            // the loading burst.
            for (int i = 0; i < 180; i++) yield return null;
            SpatialMapPresentation presentation = overview.Land.Presentation;
            // Snapshot of the far view, used later in the triangle comparison and the report.
            float farP50 = presentation.FrameP50, farP95 = presentation.FrameP95;
            int farTriangles = presentation.VisibleTriangles;
            int screenshot = Array.IndexOf(args, "--uxv-screenshot");
            // The path is the argument after the flag; the length guard stops an index past the
            // end when the flag is the last argument.
            if (screenshot >= 0 && screenshot + 1 < args.Length)
                SaveMapImage(Camera.allCameras[0], args[screenshot + 1]);
            // Picks the land-cover 80 vertex closest to the origin by squared distance, within a
            // 4500-unit square. If none matches, FirstOrDefault gives null and the first vertex is
            // used instead.
            LandVertex close = overview.Land.Data.vertices
                .Where(v => v.landCover == 80 && Mathf.Abs(v.x) < 4500f &&
                            Mathf.Abs(v.z) < 4500f)
                .OrderBy(v => v.x * v.x + v.z * v.z).FirstOrDefault() ??
                overview.Land.Data.vertices[0];
            overview.FocusMap(new Vector3(close.x, 0f, close.z), 1200f, 45f);
            for (int i = 0; i < 3; i++) yield return null;
            // Near view gets a shorter 15-second cap on waiting for uploads; whatever is still
            // pending is caught by the upload check later.
            settle = Time.realtimeSinceStartup + 15f;
            while (presentation.PendingVisible > 0 && Time.realtimeSinceStartup < settle)
                yield return null;
            // Clears the profile so FrameP50 and FrameP95 read in the report cover only the
            // near-view frames that follow.
            presentation.ResetProfile();
            for (int i = 0; i < 180; i++) yield return null;
            if (network)
            {
                // Waits up to 25 seconds for live AIS but never fails here; the outcome is judged
                // by the "AIS network fetch succeeded" check.
                float deadline = Time.realtimeSinceStartup + 25f;
                while (!overview.Ais.LiveReceived && Time.realtimeSinceStartup < deadline)
                    yield return null;
            }
            // Any exception thrown inside this block, including from Require or from a missing
            // object lookup, is logged and the player quits with code 1.
            try
            {
                int checks = 0;
                // Counts one for each Expect that returns after Require. The final total also adds
                // the counts returned by RoadEngineeringChecks.Run and WaterwayChecks.Run.
                bool Expect(bool condition, string name) { Require(condition, name); checks++; return true; }
                Expect(runtimeErrors == 0, "no runtime errors");
                Expect(Camera.allCamerasCount == 1 && OpenCpnGeodesy.IsAvailable, "camera and OpenCPN projection available");
                // Exact counts such as this one tie the check to one specific data set; any change
                // in the source catalogue makes it fail.
                Expect(overview.Observation != null && overview.Observation.SourceCount == 1578,
                    "deduplicated observation light catalogue");
                Expect(Shader.Find("UXV30fleet/Boat observation").isSupported &&
                       Shader.Find("UXV30fleet/Observed light").isSupported,
                    "physical observation shaders supported");
                Expect(overview.Land.Loaded && overview.Land.Data.vertices.Length > 100000, "MML terrain present");
                Expect(overview.LocalInfo.sourceSpacing == 2 && overview.LocalInfo.displaySpacing == 25,
                    "source and display spacing disclosed");
                Expect(overview.Land.Data.elevationSource.Contains("N2000"), "height datum retained");
                // Terrain must keep elevations below zero in its data, while the lowest rendered
                // terrain layer sits at least 0.014 high.
                Expect(overview.Land.Data.vertices.Any(v => v.elevation < 0f) &&
                       presentation.MinimumLayerHeight("Land terrain mesh") >= 0.014f,
                    "negative source heights retained while display stays above reference water");
                Expect(Resources.Load<Texture2D>("LandCharts/KotkaCover").width >= 3800,
                    "continuous high resolution land-cover texture present");
                Expect(overview.Land.Data.paths.Length > 6000 &&
                       overview.Land.Data.paths.Any(p => p.elevated) &&
                       overview.Land.Data.paths.Any(p => p.tunnel),
                    "Digiroad link levels retained");
                Expect(presentation.LayerTriangles("Road Digiroad network", 0) > 10000,
                    "roads and bridge decks retained in spatial catalogue");
                checks += RoadEngineeringChecks.Run();
                // Both counts are exact, so a single added or removed underpass or hidden road
                // fails the check.
                Expect(overview.Land.OpenUnderpassCount == 345 && overview.Land.HiddenRoadCount == 4,
                    "Digiroad open underpasses are visible and true underground links remain hidden");
                Expect(presentation.LayerTriangles("Road embankments", 0) > 10000,
                    "engineered ground roads have supporting embankments");
                // Marine checks run only when a marine layer exists and has loaded; otherwise they
                // are skipped without failing.
                if (overview.Marine != null && overview.Marine.Loaded)
                {
                    // transform.Find gives null for a missing child, and the following .gameObject
                    // access then throws, ending the run through the catch.
                    Expect(overview.Marine.BottomVisible &&
                           overview.Marine.transform.Find("ENC interpolated seabed").gameObject.activeInHierarchy,
                        "Kotka seabed visible at normal startup");
                    Expect(overview.Marine.transform.Find("ENC DEPCNT").gameObject.activeInHierarchy,
                        "Kotka depth contours enabled at normal startup");
                    EncData enc = overview.Marine.Data;
                    ChartCulturalLayer actualObjects =
                        overview.Marine.GetComponentInChildren<ChartCulturalLayer>();
                    Expect(actualObjects != null &&
                           actualObjects.KindCount(ChartCulturalKind.Wind) > 0 &&
                           actualObjects.KindCount(ChartCulturalKind.WaterTower) > 0 &&
                           actualObjects.KindCount(ChartCulturalKind.Customs) > 0,
                        "actual station and landmark source features rendered");
                    Expect(actualObjects.KindCount(ChartCulturalKind.Cable) > 0 &&
                           actualObjects.KindCount(ChartCulturalKind.Pipeline) > 0 &&
                           actualObjects.KindCount(ChartCulturalKind.IceFerry) > 0,
                        "actual offshore routes use distinct styles");
                    Expect(Shader.Find("UXV30fleet/Stations landmarks").isSupported &&
                           Shader.Find("UXV30fleet/Offshore chart lines").isSupported,
                        "station and offshore shaders supported");
                    ChartHazardLayer hazards =
                        overview.Marine.GetComponentInChildren<ChartHazardLayer>();
                    Expect(hazards != null &&
                           hazards.KindCount(ChartHazardKind.KnownWreck) == 1 &&
                           hazards.KindCount(ChartHazardKind.RockAwash) > 1000,
                        "actual Kotka wreck and awash rocks reach rendered symbol layer");
                    Expect(Shader.Find("UXV30fleet/Chart hazards").isSupported,
                        "hazard shader supported in Kotka player");
                    // Exactly three cells must be accepted, and the named cell must be present but
                    // rejected.
                    Expect(enc.cells.Count(c => c.accepted) == 3 &&
                           enc.cells.Any(c => c.cell == "FI5A002A" && !c.accepted),
                        "failed ENC update chain remains isolated");
                    Expect(enc.cells.Where(c => c.accepted).All(c => c.datum == 3),
                        "ENC source depth datum retained separately from N2000 land");
                    Expect(enc.features.Count(f => f.kind == "SOUNDG") > 1000 &&
                           enc.features.Any(f => f.kind == "DEPCNT" && f.hasDepth),
                        "ENC source soundings and depth contours imported");
                    Expect(enc.seabedVertices.Length > 10000 &&
                           enc.seabedTriangles.Length > 30000 &&
                           enc.seabedVertices.All(p => !float.IsNaN(p.depth) && !float.IsInfinity(p.depth)),
                        "finite ENC seabed geometry retained");
                    // The upper bound of 1.501 lets an adjustment of exactly 1.5 pass despite
                    // float rounding.
                    Expect(overview.Marine.DisplayDepthAdjustment > 0f &&
                           overview.Marine.DisplayDepthAdjustment <= 1.501f,
                        "shared ENC display smoothing stays within depth adjustment limit");
                    Expect(overview.Marine.DisplayFootprintPreserved,
                        "ENC smoothing retains coastlines and horizontal source footprint");
                    Expect(overview.Marine.AntialiasSupported && QualitySettings.antiAliasing == 4,
                        "ENC analytic line antialias and four-sample surface AA enabled");
                }
                Expect(GameObject.Find("Road Digiroad network").GetComponentsInChildren<MeshFilter>().Length > 0,
                    "detailed roads uploaded near coast");
                // Visibility is switched fully on only to count vegetation patches, then set back
                // with the last argument false for the checks that follow.
                overview.Land.SetVisibility(true, true, true);
                Expect(overview.Land.VegetationPatchCount > 100, "optional local vegetation abstraction present");
                overview.Land.SetVisibility(true, true, false);
                // The zero reference plane must exist and be inactive, while the outside-coverage
                // water object is active.
                Transform reference = overview.transform.Find("Graphical N2000 zero plane - not bathymetry");
                Expect(reference != null && !reference.gameObject.activeSelf &&
                       overview.transform.Find("Graphical water outside ENC bottom coverage").gameObject.activeSelf,
                    "reference water covers only outside visible ENC seabed");
                Expect(overview.Waterways.FeatureCount == 19321, "entire Gulf waterway catalogue available in correct frame");
                Expect(overview.LocalInfo.demTileCount == 41 && overview.LocalInfo.maxX - overview.LocalInfo.minX > 35000f && overview.LocalInfo.maxZ - overview.LocalInfo.minZ > 47000f, "all uploaded DEM tiles cover regional extent");
                // The triangles array holds vertex indices, so dividing by three gives the
                // triangle count. For example, 300000 indices means 100000 triangles, and layer
                // levels 0, 1 and 2 must each hold all of them.
                Expect(presentation.LayerTriangles("Land terrain mesh", 0) == overview.Land.Data.triangles.Length / 3, "spatial terrain splitting preserves every triangle");
                Expect(presentation.LayerTriangles("Land terrain mesh", 1) == overview.Land.Data.triangles.Length / 3 && presentation.LayerTriangles("Land terrain mesh", 2) == overview.Land.Data.triangles.Length / 3, "all distance batch levels preserve complete terrain");
                Expect(overview.Waterways.ActiveLayerCount == 15, "all available waterway layers enabled");
                Expect(overview.Land.Data.buildingCount > 50000 && overview.Topography.BuildingCount > 50000, "MTK building catalogue placed");
                Expect(presentation.LayerTriangles("MTK buildings", 0) > 100000, "MTK building geometry spatially batched");
                Expect(overview.Topography.ContourCount > 20000, "MTK land contours present");
                KeyValuePair<LandObject, Vector3[]>[] buildings = overview.Land.BuildingPositions.Take(20).ToArray();
                // Checks every vertex of the first 20 buildings. Points where TryHeight finds no
                // surface pass; the others must lie no more than 0.02 below the ground.
                Expect(buildings.All(pair => pair.Value.All(p => !overview.Land.Surface.TryHeight(p.x, p.z, out float ground) || p.y >= ground - .02f)), "real building walls and roofs stay above terrain");
                bool observedBuilding = false;
                foreach (KeyValuePair<LandObject, Vector3[]> pair in overview.Land.BuildingPositions)
                {
                    int[] indices = pair.Key.triangles;
                    // Uses the centroid of each building's first triangle as the probe point.
                    Vector3 world = (pair.Value[indices[0]] + pair.Value[indices[1]] + pair.Value[indices[2]]) / 3f;
                    Vector3 screen = Camera.allCameras[0].WorldToScreenPoint(world);
                    // Skips points behind the camera (z of 0 or less) and points inside the screen
                    // margins: 420 px on the left, 30 on the right and bottom, and 100 at the top,
                    // since screen y counts up from the bottom.
                    if (screen.z <= 0f || screen.x < 420f || screen.x > Screen.width - 30 ||
                        screen.y < 30f || screen.y > Screen.height - 100) continue;
                    // Stops at the first building whose hover text contains the marker; if no
                    // on-screen building produces it, the check fails.
                    if (overview.Topography.InspectAt(screen) && overview.Topography.HoverText.Contains("näyttöarvio")) { observedBuilding = true; break; }
                }
                Expect(observedBuilding, "source building hover identifies estimated height");
                Expect(presentation.CatalogChunks > 100 && presentation.ResidentMeshes <= 2048, "bounded GPU mesh cache");
                // 512L * 1024 * 1024 is 536,870,912 bytes, compared as a long.
                Expect(presentation.ResidentBytes <= 512L * 1024 * 1024, "bounded GPU geometry byte budget");
                // Logged before the pending check so the upload state is visible even when that
                // check fails.
                Debug.Log("KOTKA_UPLOAD_STATUS pending=" + presentation.PendingVisible +
                          " meshes=" + presentation.ResidentMeshes +
                          " residentBytes=" + presentation.ResidentBytes +
                          " visibleBytes=" + presentation.VisibleGeometryBytes);
                Expect(presentation.PendingVisible == 0, "all visible chunks uploaded");
                // Compares against the triangle count captured in the far view before the camera
                // moved.
                Expect(presentation.VisibleTriangles < farTriangles, "near view culls distant geometry");
                Expect(!network || overview.Ais.LiveReceived, "AIS network fetch succeeded");
                // Every MeshRenderer under the overview must have a supported shader.
                Expect(overview.GetComponentsInChildren<MeshRenderer>().All(r => r.sharedMaterial.shader.isSupported), "local surface shaders supported");
                GameObject roads = GameObject.Find("Road Digiroad network");
                // Passing false as the second argument hides the road object found just before,
                // and the all-true call brings it back, so the road layer ends visible.
                overview.Land.SetVisibility(true, false, true);
                Expect(!roads.activeInHierarchy, "road layer hides");
                overview.Land.SetVisibility(true, true, true);
                Expect(roads.activeInHierarchy, "road layer restores");
                if (screenshot >= 0 && screenshot + 1 < args.Length)
                    SaveMapImage(Camera.allCameras[0], Path.Combine(
                        Path.GetDirectoryName(args[screenshot + 1]),
                        Path.GetFileNameWithoutExtension(args[screenshot + 1]) + "-near.png"));
                checks += WaterwayChecks.Run();
                Expect(overview.Waterways.SelectAid("232"), "real Kiviletto light can be selected by national number");
                // Reads the water chart JSON directly and takes the first flowing-water surface
                // whose height range exceeds 1. First throws if there is no such surface.
                LandChartData water = JsonUtility.FromJson<LandChartData>(
                    Resources.Load<TextAsset>("LandCharts/KotkaWater").text);
                WaterSurface flowing = water.waterSurfaces.First(
                    s => s.kind == "virtavesialue" && s.maxHeight - s.minHeight > 1f);
                // The surface's firstIndex and indexCount select its slice of the triangle index
                // array; each index is mapped to its vertex elevation.
                float[] renderedHeight = water.triangles.Skip(flowing.firstIndex)
                    .Take(flowing.indexCount).Select(index => water.vertices[index].elevation).ToArray();
                Expect(renderedHeight.Max() - renderedHeight.Min() > 1f, "rendered river vertices follow a varying water surface");
                // Lake and sea surfaces must have identical minimum and maximum heights.
                Expect(water.waterSurfaces.Where(s => s.kind == "jarvi" || s.kind == "meri")
                    .All(s => s.minHeight == s.maxHeight), "river correction preserves flat lake and sea levels");
                SelectedLightView view = overview.Waterways.LightView;
                // The selected light must have the exact signature and exactly two sector
                // triangles.
                Expect(view.Current.signature == "LFl 6 s" && view.SectorTriangles == 2,
                    "selected light creates bounded reciprocal sector annotation");
                Expect(view.GetComponentsInChildren<MeshRenderer>().All(r => r.sharedMaterial.shader.isSupported),
                    "selected sector annotation shader is supported");
                // Each layer toggle is undone straight after its check, so later checks see all
                // layers enabled again.
                overview.Waterways.SetLayerVisible("sectors", false);
                Expect(!view.SectorsVisible, "sector layer hides selected fan");
                overview.Waterways.SetLayerVisible("sectors", true);
                Expect(view.SectorsVisible, "sector layer restores selected fan");
                overview.Waterways.SetLayerVisible("marks", false);
                Expect(GameObject.Find("Light symbols when aid layer is hidden").activeInHierarchy,
                    "light symbols remain available when aid symbols are hidden");
                overview.Waterways.SetLayerVisible("marks", true);
                overview.Waterways.SelectAid("232");
                // Takes the first point of aid 232 in the marks layer as the source position for
                // the sector probes.
                WaterwayPoint source = overview.Waterways.Data.layers.First(l => l.key == "marks")
                    .features.First(f => f.aidNumber == "232").points[0];
                GeoPosition sourcePosition = new GeoPosition(source.lat, source.lon);
                // Probes two points at distance 1000 on bearings 235 and 55, which are 180 apart.
                // The first must fall in a sector coloured "v" and the second in no sector at all,
                // so a reversed sector fails.
                Expect(view.SectorFrom(OpenCpnGeodesy.Travel(sourcePosition, 1000, 235))?.colour == "v" &&
                       view.SectorFrom(OpenCpnGeodesy.Travel(sourcePosition, 1000, 55)) == null,
                    "observer side of sector is correct rather than inverted");
                // Leaves the preview on and the map focused on the light for the capture that may
                // follow.
                view.SetPreview(true);
                overview.FocusMap(view.Position, 3500f, 55f);
                // The report is built by string concatenation. Timings use "F2" with the invariant
                // culture so the decimal point does not depend on the machine locale; "passed" is
                // the summed check count.
                int report = Array.IndexOf(args, "--uxv-report");
                if (report >= 0 && report + 1 < args.Length)
                    File.WriteAllText(args[report + 1], "{\"passed\":" + checks +
                        ",\"runtimeErrors\":" + runtimeErrors + ",\"roads\":" + overview.LocalInfo.roadCount +
                        ",\"vegetationPatches\":" + overview.Land.VegetationPatchCount +
                        ",\"aisVisible\":" + overview.Ais.VisibleCount +
                        ",\"liveFetch\":" + (overview.Ais.LiveReceived ? "true" : "false") +
                        ",\"catalogChunks\":" + presentation.CatalogChunks +
                        ",\"residentMeshes\":" + presentation.ResidentMeshes +
                        ",\"visibleTriangles\":" + presentation.VisibleTriangles +
                        ",\"residentGeometryBytes\":" + presentation.ResidentBytes +
                        ",\"overviewTriangles\":" + farTriangles +
                        ",\"overviewP50Ms\":" + farP50.ToString("F2", CultureInfo.InvariantCulture) +
                        ",\"overviewP95Ms\":" + farP95.ToString("F2", CultureInfo.InvariantCulture) +
                        ",\"frameP50Ms\":" + presentation.FrameP50.ToString("F2", CultureInfo.InvariantCulture) +
                        ",\"frameP95Ms\":" + presentation.FrameP95.ToString("F2", CultureInfo.InvariantCulture) +
                        ",\"focused\":" + (Application.isFocused ? "true" : "false") +
                        ",\"buildings\":" + overview.Topography.BuildingCount +
                        ",\"landContours\":" + overview.Topography.ContourCount +
                        ",\"unity\":\"" + Application.unityVersion + "\"}");
                // Success marker logged with the total check count, reached only when no exception
                // was thrown.
                Debug.Log("UXV30FLEET_KOTKA_PLAYER_CHECKS_OK " + checks);
                // With a screenshot path, the run continues in the CaptureSelectedLight coroutine
                // and this branch does not quit; otherwise it exits with code 0.
                if (screenshot >= 0 && screenshot + 1 < args.Length)
                    StartCoroutine(CaptureSelectedLight(overview, Path.Combine(
                        Path.GetDirectoryName(args[screenshot + 1]),
                        Path.GetFileNameWithoutExtension(args[screenshot + 1]) + "-light.png")));
                else Application.Quit(0);
            }
            catch (Exception ex) { Debug.LogException(ex); Application.Quit(1); }
        }

        /// <summary>
        /// Chooses the first target that is displayed, moving faster than 1 knot, has a real course
        /// and is not stale, then selects it. It projects the target's position relative to the
        /// fixed position 60, 26.3 into map X and Z and focuses there at 9000. With no such target
        /// it throws, which stops the coroutine before any file is written.
        /// </summary>
        private IEnumerator CaptureAisNavigation(AisGulfDemo overview, string path)
        {
            AisTarget target = overview.Ais.Traffic.Targets.FirstOrDefault(
                t => overview.Ais.IsDisplayed(t.Mmsi) && t.SpeedKnots > 1 &&
                     !double.IsNaN(t.Course) && !t.Stale(AisTrafficLayer.NowMs));
            if (target == null) throw new Exception("No fresh moving AIS target for navigation overlay verification");
            overview.Ais.Select(target.Mmsi);
            Point local = AisTraffic.Project(new GeoPosition(60, 26.3),
                new GeoPosition(target.Latitude, target.Longitude));
            overview.FocusMap(new Vector3((float)local.X, 0, (float)local.Z), 9000f, 55f);
            // Four frames let the selection and focus render, and WaitForEndOfFrame is needed
            // before ScreenCapture.CaptureScreenshotAsTexture can read a complete frame.
            for (int i = 0; i < 4; i++) yield return null;
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(path, shot.EncodeToPNG());
            UnityEngine.Object.Destroy(shot);
            // Writes both the selected MMSI and the source target's MMSI so the selection can be
            // compared afterwards.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "navigation-ais-selection.json"),
                "{\"selected\":" + overview.Ais.SelectedMmsi + ",\"sourceMmsi\":" + target.Mmsi +
                ",\"runtimeErrors\":" + runtimeErrors + "}");
            // The exit code depends only on runtimeErrors.
            Application.Quit(runtimeErrors == 0 ? 0 : 1);
        }

        /// <summary>
        /// Renders every enabled camera, in array order, into one shared texture, so later cameras
        /// draw over earlier ones according to their clear settings. Each camera's own target is
        /// put back after its render. ReadPixels reads from RenderTexture.active, so the target is
        /// made active before the read, and the previous active texture is restored afterwards.
        /// </summary>
        private static void SaveWorkspaceImage(Camera[] cameras, string path)
        {
            // 24-bit depth with 4x multisampling at a fixed 1440 by 1000; the image read below
            // uses the same size.
            RenderTexture target = new RenderTexture(1440, 1000, 24) { antiAliasing = 4 };
            RenderTexture previous = RenderTexture.active;
            foreach (Camera camera in cameras)
                if (camera.enabled)
                {
                    RenderTexture originalTarget = camera.targetTexture;
                    camera.targetTexture = target;
                    camera.Render();
                    camera.targetTexture = originalTarget;
                }
            RenderTexture.active = target;
            Texture2D image = new Texture2D(1440, 1000, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 1440, 1000), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            RenderTexture.active = previous;
            target.Release();
            UnityEngine.Object.Destroy(image);
            UnityEngine.Object.Destroy(target);
        }

        /// <summary>
        /// Renders a single camera offscreen and saves it as a PNG. Afterwards the camera's target
        /// is set to null, so it draws to the screen again whatever target it had before.
        /// </summary>
        private static void SaveMapImage(Camera camera, string path)
        {
            RenderTexture target = new RenderTexture(1440, 1000, 24) { antiAliasing = 4 };
            RenderTexture previous = RenderTexture.active;
            // RGB24 keeps no alpha, so the PNG is opaque.
            Texture2D image = new Texture2D(1440, 1000, TextureFormat.RGB24, false);
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, 1440, 1000), 0, 0);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
            camera.targetTexture = null;
            RenderTexture.active = previous;
            UnityEngine.Object.Destroy(image);
            // The render texture is released before being destroyed, freeing its GPU memory for
            // each capture.
            target.Release();
            UnityEngine.Object.Destroy(target);
        }
    }
}
