/*
 * Runs one long coroutine that checks the running Kotka navigation demo from start to finish. It
 * covers the menu, terrain detail and vegetation, light-sector drawing under zoom calibration,
 * voyage routing on background tasks, GNSS simulation and UDP NMEA input, per-viewport detail in
 * the four-pane view, forecast weather and street lighting, then far and national zoom and
 * on-demand contours. Each stage changes shared scene state, waits a number of frames or seconds,
 * and passes a condition to Require. Later stages reuse the water endpoints from the first
 * successful route, and each temporary change to ZoomCalibration is undone. Screenshots are saved
 * when a screenshot path is given on the command line. A JSON report is written when a report path
 * is given, and the application then quits with exit code 0 or 1 depending on runtimeErrors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Selronor.Core;
using Selronor.Verification;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Selronor.Demo
{
    public sealed partial class RuntimeSmokeCheck : MonoBehaviour
    {
        /// <summary>
        /// True when any active light shows its sector chart lines: an active "Sector chart lines"
        /// child with an enabled renderer and vertices. Labels do not count.
        /// </summary>
        private bool SectorGraphicsDrawn()
        {
            // A renderer with no MeshFilter or no shared mesh makes the null-conditional chain
            // null, and a null compared with > 0 is false, so such renderers never count as drawn
            // sector lines.
            return FindObjectsByType<ChartLightObject>(FindObjectsSortMode.None).Any(light => light.GetComponentsInChildren<MeshRenderer>()
                .Any(r => r.gameObject.name == "Sector chart lines" && r.enabled && r.GetComponent<MeshFilter>()?.sharedMesh?.vertexCount > 0));
        }
        /// <summary>
        /// Runs as a Unity coroutine, so each yield hands control back to the engine. Loading,
        /// preparation, routing and redraws can then progress between checks while the main thread
        /// stays live.
        /// </summary>
        private IEnumerator RunChecks(AisGulfDemo overview)
        {
            // The value returned here is used only in the JSON reports at the two exit points,
            // where it is written unquoted into the "passed" field.
            var checks = UnifiedNavigationChecks.Run();
            // Both the time to a ready interface and the time to a drawn interface must be under
            // ten seconds. Together with the next check, this means controls appear before bulk
            // geometry preparation is done, and 100 percent is shown only once none is pending.
            Require(overview.InterfaceReady && overview.InterfaceSeconds < 10.0 && overview.InterfaceDrawnSeconds < 10.0,
                "navigation controls and loading display open before bulk preparation");
            Require(overview.LoadingPercent == 100f && overview.Land.Presentation.PendingPreparation == 0,
                "100 percent is reached only after required geometry preparation finishes");
            var navigationMenu = overview.NavigationMenu;
            // The menu must open on the Map page in navigation layout with exactly six workspace
            // titles. Settings are a separate page reached through SelectSettings, not a seventh
            // workspace.
            Require(navigationMenu.NavigationLayout && navigationMenu.Page == NavigationMenuPage.Map && MapSettingsMenu.NavigationTitles.Length == 6,
                "default navigation menu has six daily workspaces with a separate settings page");
            // Settings category index 4 must switch the page to Settings and record category 4,
            // without changing the workspace page chosen earlier.
            navigationMenu.SelectSettings(4);
            Require(navigationMenu.Page == NavigationMenuPage.Settings && navigationMenu.SettingsCategory == 4,
                "GPS connection settings open independently from vessel navigation controls");
            var commandLine = Environment.GetCommandLineArgs();
            // Array.IndexOf returns -1 when a flag is absent, and every screenshot and report step
            // below is guarded by a test for >= 0. The argument after each flag is read as a path.
            // Extra screenshots go into the directory of the screenshot path, under fixed file
            // names.
            int reportArg = Array.IndexOf(commandLine, "--uxv-report"), screenshotArg = Array.IndexOf(commandLine, "--uxv-screenshot");
            // The half-second real-time wait lets the newly selected page draw before capture.
            // WaitForEndOfFrame then lets the capture complete before the menu changes again.
            if (screenshotArg >= 0) { yield return new WaitForSecondsRealtime(0.5f); ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-ui-gps-settings.png")); yield return new WaitForEndOfFrame(); }
            navigationMenu.SelectSettings(-1);
            if (screenshotArg >= 0) { yield return new WaitForSecondsRealtime(0.5f); ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-ui-settings.png")); yield return new WaitForEndOfFrame(); }
            // Toggling collapses the menu to its 44-pixel header so the map below it receives
            // input. The second Toggle reopens it before the Map page is selected.
            navigationMenu.Toggle();
            Require(navigationMenu.Bounds.height == 44f, "collapsed navigation menu releases map input below its header");
            navigationMenu.Toggle();
            navigationMenu.SelectPage(NavigationMenuPage.Map);
            // ResolveBounds applied to a fixed panel rectangle must match the menu's live Bounds.
            // This shows that the map-input exclusion area is taken from the resized active panel
            // and not from a stored size.
            Require(MapSettingsMenu.ResolveBounds(new Rect(12f, 12f, 390f, 400f)) == navigationMenu.Bounds, "input exclusion follows the resized active navigation panel");
            if (screenshotArg >= 0) { yield return new WaitForSecondsRealtime(0.5f); ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-ui-home.png")); yield return new WaitForEndOfFrame(); }
            // Every remaining workspace page, and then every settings category, is shown in turn
            // for 0.15 seconds. Each one therefore gets a few drawn frames before the run returns
            // to the Map page.
            foreach (var page in new[] { NavigationMenuPage.Routes, NavigationMenuPage.Vessel, NavigationMenuPage.Traffic, NavigationMenuPage.Weather, NavigationMenuPage.Search })
            {
                navigationMenu.SelectPage(page);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            for (int setting = 0; setting < MapSettingsMenu.SettingsTitles.Length; setting++)
            {
                navigationMenu.SelectSettings(setting);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            navigationMenu.SelectPage(NavigationMenuPage.Map);
            // Vegetation must start disabled, unprepared and with zero patches. Turning it on
            // through the third SetVisibility flag must then create more than 100 patches on
            // demand.
            Require(!overview.Land.VegetationPrepared && !overview.Land.VegetationVisible && overview.Land.VegetationPatchCount == 0,
                "vegetation is disabled and geometry is not prepared during startup");
            overview.Land.SetVisibility(true, true, true);
            Require(overview.Land.VegetationPrepared && overview.Land.VegetationVisible && overview.Land.VegetationPatchCount > 100,
                "optional vegetation is created only when enabled");
            // Keep it off for the remainder of the verification check.
            overview.Land.SetVisibility(true, true, false);
            Require(!overview.Land.VegetationVisible, "vegetation can be disabled again without hiding roads or terrain");
            // Detail level 2 of the terrain layer must have under half the triangles of level 0.
            // For example, a 400,000-triangle source needs a far version below 200,000.
            Require(overview.Land.Presentation.LayerTriangles("Land terrain", 2) < overview.Land.Presentation.LayerTriangles("Land terrain", 0) / 2,
                "actual far terrain has less than half the source triangles");
            // Logs startup timing and terrain triangle counts in a single tagged line so outside
            // tooling can read them. The same values also go into the final JSON report.
            Debug.Log("SELRONOR_STARTUP_PROFILE interface=" + overview.InterfaceSeconds + " drawn=" + overview.InterfaceDrawnSeconds +
                " p95ms=" + overview.StartupFrameP95 + " longestMs=" + overview.LongestStartupFrame +
                " terrain=" + overview.Land.Presentation.LayerTriangles("Land terrain", 0) +
                " far=" + overview.Land.Presentation.LayerTriangles("Land terrain", 2));
            // Waits one frame at a time until no visible or preparation work is pending, or until
            // 30 seconds of real time have passed. The checks that follow run in either case. This
            // deadline variable is reused later for the lighting waits.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (Time.realtimeSinceStartup < deadline && (overview.Land.Presentation.PendingVisible > 0 || overview.Land.Presentation.PendingPreparation > 0)) yield return null;
            // Kotka3D must be the active scene with Kotka terrain in use, and no world-level
            // controller or automatic scene link may exist.
            Require(SceneManager.GetActiveScene().name == "Kotka3D" && overview.UseKotkaTerrain, "Kotka is the default scene");
            Require(FindAnyObjectByType<WorldAtlasDemo>() == null && FindAnyObjectByType<RegionalWorldLink>() == null, "no separate world controller or automatic scene switch");
            // The first camera is the one used for calibration readings. After quad mode is turned
            // on it is also the base passed to MapViewportRig.Cameras.
            var camera = Camera.allCameras[0];
            var library = FindAnyObjectByType<ChartLibrary>();
            var nav = FindAnyObjectByType<NavigationOverview>(); var receiver = FindAnyObjectByType<NavigationReceiver>();
            Require(library != null, "one navigation data library exists");
            // The world and charts scenes must be neither present as objects nor loadable from the
            // build.
            Require(FindAnyObjectByType<WorldBackdrop>() == null && !Application.CanStreamedLevelBeLoaded("WorldAtlas") && !Application.CanStreamedLevelBeLoaded("NoaaCharts"), "world and Alaska demonstration views are absent from distribution");
            // Fixed lower bounds on baked triangle counts show that full building footprint, road
            // line and railway source data was imported, not a sample.
            Require(overview.Land.Presentation.LayerTriangles("MTK footprints", 0) > 50_000, "actual building footprints were baked onto terrain");
            Require(overview.Land.Presentation.LayerTriangles("Digiroad surface lines", 0) > 10_000, "road overview retains antialiased surface lines alongside building footprints");
            // The topography source must hold at least 1000 railway features and exactly one
            // tunnel feature, each stored under its own kind string.
            Require(overview.Topography.Data.features.Count(f => f.kind == "rautatie") >= 1000
                && overview.Topography.Data.features.Count(f => f.kind == "rautatietunneli") == 1, "bounded source railways imported including separate tunnel reference");
            Require(overview.Land.Presentation.LayerTriangles("MTK rautatie", 0) > 1000, "railway centreline geometry registered independently from roads");
            // Hiding the railway layer must deactivate its child object named "MTK rautatie". The
            // layer is switched back on straight away so later views still include it.
            overview.Topography.SetLayerVisible("rautatie", false); Require(!overview.Topography.transform.Find("MTK rautatie").gameObject.activeSelf, "railway display can be toggled independently");
            overview.Topography.SetLayerVisible("rautatie", true);
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(commandLine[screenshotArg + 1]); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            // The first point of the waterway feature named "Kilu" becomes the reference light
            // position. The sector checks below frame the map around it.
            var testBeacon = overview.Waterways.Data.layers.SelectMany(l => l.features).First(f => f.name == "Kilu").points[0];
            // Projects the light's latitude and longitude into local metres around the scene
            // origin. X and Z then serve as world coordinates, and the view centre is offset by
            // 100 m in X and 80 m in Z from the light.
            var initialSector = AisTraffic.Project(new GeoPosition(overview.LocalInfo.originLat, overview.LocalInfo.originLon), new GeoPosition(testBeacon.lat, testBeacon.lon));
            overview.FocusMap(new Vector3((float)initialSector.X - 100f, 0f, (float)initialSector.Z - 80f), 1000f, 90f); yield return new WaitForSecondsRealtime(3f);
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-harbour-palette.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }

            // Compare actual sector graphics rather than labels: clear the calibrated
            // band's sector bit, then only its light-symbol bit, and require the
            // graphics to follow the sector bit alone.
            float studyObjectMetres = 16f * camera.pixelHeight / (2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f));
            overview.FocusMap(new Vector3((float)initialSector.X - 100f, 0f, (float)initialSector.Z - 80f), studyObjectMetres, 55f); yield return new WaitForSecondsRealtime(1f);
            // Logs the calibrated scale, that band's visibility mask, total and active light
            // counts, whether sectors are drawn, and the waterway sector status. A failed
            // area-zoom check can then be traced through this log line.
            Debug.Log("SECTOR_AREA_DIAGNOSTIC pixel=" + ZoomCalibration.CameraPixel(camera) + " band=" + ZoomCalibration.Band(ZoomCalibration.CameraPixel(camera)).visible +
                " objects=" + overview.Waterways.GetComponentsInChildren<ChartLightObject>(true).Length + " active=" + overview.Waterways.GetComponentsInChildren<ChartLightObject>().Length +
                " drawn=" + SectorGraphicsDrawn() +
                " status=" + overview.Waterways.SectorStatus);
            Require(ZoomCalibration.CameraPixel(camera) >= 10f && ZoomCalibration.CameraPixel(camera) < 40f && SectorGraphicsDrawn(), "actual sector graphics remain visible at area zoom");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-area-sectors.png")); yield return new WaitForEndOfFrame(); }
            // Clears value 512 in the visibility mask of the band for the current scale, keeping
            // the original mask so it can be restored. Revision is incremented after each change,
            // and half a second is allowed for redrawing.
            var band = ZoomCalibration.Band(ZoomCalibration.CameraPixel(camera)); var originalMask = band.visible; band.visible &= ~512;
            // Diagnostic suppression uses only the ordinary structured calibration.
            ZoomCalibration.Revision++; yield return new WaitForSecondsRealtime(0.5f);
            Require(!SectorGraphicsDrawn(), "sector calibration can hide actual graphics");
            // Sector geometry must remain drawn even when light symbols are off.
            band.visible = (originalMask | 512) & ~256;
            ZoomCalibration.Revision++; yield return new WaitForSecondsRealtime(0.5f);
            Require(SectorGraphicsDrawn(), "sector graphics are independent of light symbol toggle");
            // Puts the band's mask back and bumps Revision once more, so later views use the
            // unmodified calibration.
            band.visible = originalMask; ZoomCalibration.Revision++;

            // A 12-degree view gives an oblique angle for the identity and orientation checks that
            // follow.
            overview.FocusMap(new Vector3((float)initialSector.X - 100f, 0f, (float)initialSector.Z - 80f), 1000f, 12f); yield return new WaitForSecondsRealtime(3f);
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-oblique-sectors.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            // Names are sorted so the comparison ignores the order in which components are
            // returned. If no lights are active, identityStable starts false and the check fails.
            var names = overview.Waterways.GetComponentsInChildren<ChartLightObject>().Select(l => l.LightName).OrderBy(n => n).ToArray();
            bool identityStable = names.Length != 0;
            for (int step = 0; step < 4; step++)
            {
                // Nudges the centre by ±1 m and raises the tilt by 0.1 degrees per step. Step 0 is
                // +1 m at 12.0°, step 1 is −1 m at 12.1°, step 2 is +1 m at 12.2°, and step 3 is
                // −1 m at 12.3°.
                overview.FocusMap(new Vector3((float)initialSector.X - 100f + (step % 2 == 0 ? 1 : -1), 0f, (float)initialSector.Z - 80f), 1000f, 12f + step * 0.1f);
                yield return new WaitForSecondsRealtime(0.4f);
                var after = overview.Waterways.GetComponentsInChildren<ChartLightObject>();
                // After each move, the same sorted set of names must be active, and every light's
                // up axis and rotation must stay within 0.01 degrees of world up and identity.
                // Diagrams therefore stay flat and north-aligned instead of turning toward the
                // camera.
                identityStable &= names.SequenceEqual(after.Select(l => l.LightName).OrderBy(n => n));
                identityStable &= after.All(l => Vector3.Angle(l.transform.up, Vector3.up) < 0.01f && Quaternion.Angle(l.transform.rotation, Quaternion.identity) < 0.01f);
            }
            Require(identityStable, "light diagrams retain identity and horizontal geographic orientation during camera movements");

            var voyages = FindAnyObjectByType<VoyageController>();
            Require(voyages != null && voyages.StoreReady, "voyage planner and SQLite storage initialize before map interaction");
            var planner = FindAnyObjectByType<VoyageWorkspace>();
            var environment = FindAnyObjectByType<NavigationEnvironment>();
            var places = FindAnyObjectByType<NavigationPlaces>();
            // Requires more than 2000 entries in the place-name data. A missing component or null
            // data fails this check through the null-conditional chain.
            Require(planner != null && FindAnyObjectByType<OwnVesselPilot>() != null && environment != null && places?.Data?.places.Length > 2000,
                "route studio, own-vessel pilot, weather and real MML place names initialize");
            // The routing data must be version 1, with exactly three cells and over 300,000 depth
            // triangles. This routing data loads apart from the rendered seabed.
            Require(overview.Marine.Data.routing?.version == 1 && overview.Marine.Data.routing.cells.Length == 3 &&
                overview.Marine.Data.routing.depthTriangles.Length > 300_000,
                "original S-57 routing polygons load from compact cache independently of rendered seabed");
            var routeWatch = System.Diagnostics.Stopwatch.StartNew();
            var nativeOrigin = new GeoPosition(overview.LocalInfo.originLat, overview.LocalInfo.originLon);
            // The land surface and the planner's hazard list are read on the main thread before
            // Task.Run. The background routing call then gets only values already taken from Unity
            // objects.
            var routingLand = overview.Land.Surface;
            var routingHazards = planner.RoutingHazards();
            var sea = Vector3.zero;
            // Plans a direct route 9000 m east and 9000 m north of the origin for a confirmed
            // vessel. The 0.5 passed after the vessel is one of the planning inputs shared by
            // every routing call in this method.
            var plannedRoute = Task.Run(() => VoyageRouting.Plan(overview.Marine.Data, overview.Waterways?.Data, nativeOrigin, sea, sea + new Vector3(9000f, 0f, 9000f),
                new PlanningVessel { confirmed = true }, 0.5f, RoutePreference.Direct, routingHazards, null, null, routingLand));
            int responsiveFrames = 0;
            // Counts the frames rendered while the route is computed off the main thread, with a
            // two-minute limit. The count is logged to show the interface kept updating during
            // routing.
            while (!plannedRoute.IsCompleted && routeWatch.Elapsed.TotalSeconds < 120)
            {
                responsiveFrames++;
                yield return null;
            }
            Require(plannedRoute.IsCompleted && !plannedRoute.IsFaulted && plannedRoute.Result.Points.Count >= 2 && !plannedRoute.Result.NeedsReview,
                "automatic routing succeeds against actual ENC geometry and official obstacles");
            Debug.Log("SELRONOR_ROUTING_PROFILE ms=" + routeWatch.ElapsedMilliseconds + " responsiveFrames=" + responsiveFrames);
            // From here on, sea and seaDestination are the first and last points of this
            // successful route, so later planning starts and ends at points the router reached.
            sea = plannedRoute.Result.Points.First();
            Vector3 seaDestination = plannedRoute.Result.Points.Last();
            planner.Vessel = new PlanningVessel { confirmed = true }; planner.Preference = RoutePreference.Direct;
            voyages.SetPlan(new VoyagePlan { name = "Nuotituksen testireitti", vessel = new PlanningVessel { confirmed = true }, preference = RoutePreference.Direct });
            voyages.AddWaypoint(sea); voyages.AddWaypoint(seaDestination); voyages.SavePlan();
            // Activating a plan that has only two waypoints and no check must not start guidance.
            // The overlay must show two draft markers with no leg lines, and no route object may
            // exist.
            voyages.Activate(); var marineOverlay = voyages.GetComponent<RouteNavigationOverlay>();
            Require(!voyages.Active && !voyages.RouteChecked && GameObject.Find("Planned navigation route") == null &&
                marineOverlay.PointCount == 2 && marineOverlay.Draft && !marineOverlay.ShowLegs,
                "draft selection retains two markers without drawing an unchecked connecting line or enabling guidance");
            // The plan is marked as automatic, version 1 and not needing changes, then loaded
            // again. SetPlan must still clear RouteChecked, so stored flags alone never mark a
            // route as valid.
            voyages.Plan.automatic = true; voyages.Plan.validationVersion = 1;
            voyages.Plan.needsReview = false; voyages.SetPlan(voyages.Plan);
            Require(!voyages.RouteChecked, "loading a previously checked route requires a fresh validation");
            // Starts automatic planning for the loaded plan and waits up to 45 seconds. The result
            // must be a checked route with a "Planned navigation route" object in the scene.
            voyages.PlanAutomatic(false);
            float marineDeadline = Time.realtimeSinceStartup + 45f;
            while (voyages.Planning && Time.realtimeSinceStartup < marineDeadline) yield return null;
            Require(!voyages.Planning && voyages.RouteChecked && GameObject.Find("Planned navigation route") != null,
                "controller replaces draft with checked actual ENC and MML route");
            voyages.SavePlan();
            // With an unconfirmed vessel, the first map point must only ask for a destination, and
            // the second must give a vessel-confirmation message instead of starting planning. The
            // status strings are matched as plain substrings.
            planner.Vessel = new PlanningVessel { confirmed = false };
            voyages.SetPlan(new VoyagePlan { name = "Kahden napsautuksen reitti" });
            planner.AddRoutePoint(sea);
            Require(!voyages.Planning && voyages.Plan.points.Count == 1 && voyages.RoutingStatus.Contains("määränpää"),
                "first map endpoint asks for destination without launching route calculation");
            planner.AddRoutePoint(seaDestination);
            Require(!voyages.Planning && !voyages.RouteChecked && voyages.RoutingStatus.Contains("Vahvista aluksen"),
                "second endpoint explains missing vessel confirmation instead of leaving a silent dashed draft");

            // After the vessel is confirmed, the second AddRoutePoint alone must start planning
            // with the planner's current vessel and preference. It then needs to finish within 45
            // seconds as a non-draft checked route.
            planner.Vessel = new PlanningVessel { confirmed = true };
            voyages.SetPlan(new VoyagePlan { name = "Kahden napsautuksen reitti" });
            planner.AddRoutePoint(sea);
            planner.AddRoutePoint(seaDestination);
            Require(voyages.Planning && voyages.Plan.vessel.confirmed && voyages.Plan.preference == planner.Preference,
                "second map endpoint automatically schedules water routing using current vessel and preference without an extra calculate click");
            marineDeadline = Time.realtimeSinceStartup + 45f;
            while (voyages.Planning && Time.realtimeSinceStartup < marineDeadline) yield return null;
            Require(!voyages.Planning && voyages.RouteChecked && !voyages.GetComponent<RouteNavigationOverlay>().Draft,
                "two map endpoints become a calculated actual water route rather than remaining a dashed input line");
            // The planner panel is shown only for the screenshot of the finished route and hidden
            // again afterwards.
            overview.FocusMap((sea + seaDestination) * 0.5f, 800f, 90f); planner.Visible = true; yield return new WaitForSecondsRealtime(1f);
            yield return new WaitForEndOfFrame();
            if (screenshotArg >= 0) ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-two-click-water-route.png"));
            yield return new WaitForSecondsRealtime(0.3f);
            planner.Visible = false;

            // The reported Kotkansaari case must never produce a land-crossing proposal.
            var kotkaStart = planner.World(60.4671695165749, 26.92311240185244);
            var kotkaEnd = planner.World(60.44631306383926, 26.918117506437003);
            var kotkaReport = Task.Run(() => VoyageRouting.Plan(overview.Marine.Data, overview.Waterways?.Data, nativeOrigin, kotkaStart, kotkaEnd,
                new PlanningVessel { confirmed = true }, 0.5f, RoutePreference.Direct, routingHazards, null, null, routingLand));
            float kotkaReportStart = Time.realtimeSinceStartup;
            while (!kotkaReport.IsCompleted && Time.realtimeSinceStartup - kotkaReportStart < 240f) yield return null;
            // The search report is logged only when the task finished without a fault. Reading
            // Result on a faulted task would throw an exception here.
            if (kotkaReport.IsCompleted && !kotkaReport.IsFaulted) Debug.Log("SELRONOR_KOTKANSAARI_REPORT attempts=" + kotkaReport.Result.SearchAttempts +
                " points=" + kotkaReport.Result.Points.Count + " report=" + kotkaReport.Result.Message + " issues=" + string.Join(";", kotkaReport.Result.Issues.Select(i => i.problems + ":" + i.firstSegment + "-" + i.lastSegment)));
            Require(kotkaReport.IsCompleted && !kotkaReport.IsFaulted, "reported Kotkansaari routing completes");
            // Passes when no route was returned, or when no returned issue has the Land value set.
            // The next check requires that an empty result is reported as a failed search with its
            // fixed message.
            Require(kotkaReport.Result.Points.Count == 0 || kotkaReport.Result.Issues.All(i => (i.problems & RouteProblem.Land) == 0),
                "reported Kotkansaari case never returns a land-crossing proposal");
            if (kotkaReport.Result.Points.Count == 0) Require(kotkaReport.Result.SearchFailed && kotkaReport.Result.Message.Contains("Reittiä ei piirretty"),
                "missing water corridor reports no route instead of a straight land crossing");
            // The direct segment crosses source island 00A0000107E29E34, but the
            // surrounding actual ENC corridor provides a valid water route.
            var detourStart = planner.World(60.43384605, 26.935921036363638);
            var detourEnd = planner.World(60.43384605, 26.946127863636363);
            var sourceRoute = Task.Run(() => VoyageRouting.Plan(overview.Marine.Data, overview.Waterways?.Data, nativeOrigin, detourStart, detourEnd,
                new PlanningVessel { confirmed = true }, 0.5f, RoutePreference.Direct, routingHazards, null, null, routingLand));
            float sourceDeadline = Time.realtimeSinceStartup + 120f;
            while (!sourceRoute.IsCompleted && Time.realtimeSinceStartup < sourceDeadline) yield return null;
            if (sourceRoute.IsCompleted && !sourceRoute.IsFaulted) Debug.Log("SELRONOR_S57_DETOUR_REPORT " + sourceRoute.Result.Message +
                " problems=" + string.Join(";", sourceRoute.Result.Issues.Select(i => i.problems)));
            Require(sourceRoute.IsCompleted && !sourceRoute.IsFaulted && sourceRoute.Result.Points.Count > 2 &&
                !sourceRoute.Result.Issues.Any(i => (i.problems & (RouteProblem.Coverage | RouteProblem.Land | RouteProblem.Depth)) != 0),
                "actual Kotka S-57 water route detours around source island 00A0000107E29E34 rather than crossing land");
            Debug.Log("SELRONOR_S57_DETOUR attempts=" + sourceRoute.Result.SearchAttempts + " points=" + sourceRoute.Result.Points.Count + " cell=" + sourceRoute.Result.SearchCellMetres +
                " issues=" + string.Join(";", sourceRoute.Result.Issues.Select(i => i.problems)));
            var detourPlan = new VoyagePlan { name = "Kotkan kiertoreitti S-57", automatic = true, vessel = new PlanningVessel { confirmed = true }, issues = sourceRoute.Result.Issues, planningReport = sourceRoute.Result.Message };
            foreach (var point in sourceRoute.Result.Points)
            {
                // Turns a local point into latitude and longitude. The distance is the point's
                // length in the XZ plane, and the bearing is atan2(x, z) in degrees clockwise from
                // +Z. For example, (100, 0, 100) gives about 141.4 m at 45 degrees.
                var wgs = OpenCpnGeodesy.TravelWorld(nativeOrigin, Math.Sqrt((double)point.x * point.x + (double)point.z * point.z), Math.Atan2(point.x, point.z) * 180.0 / Math.PI);
                detourPlan.points.Add(new VoyagePoint { lat = wgs.Latitude, lon = wgs.Longitude });
            }
            // The land-checked flag, validation version and problem flag are set after SetPlan,
            // then RefreshPlan(false) redraws with them. This shows the detour like a checked
            // automatic proposal.
            voyages.SetPlan(detourPlan); voyages.Plan.landChecked = true; voyages.Plan.validationVersion = 1; voyages.Plan.needsReview = sourceRoute.Result.NeedsReview; voyages.RefreshPlan(false);
            overview.FocusMap((detourStart + detourEnd) * 0.5f, 2800f, 90f); voyages.SetPanelVisible(false); planner.Visible = false;
            yield return new WaitForSecondsRealtime(2f);
            yield return new WaitForEndOfFrame();
            if (screenshotArg >= 0) ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-s57-kotka-detour.png"));
            yield return new WaitForSecondsRealtime(0.3f);

            // Plans a fresh unnamed route between the two water endpoints, with up to 60 seconds.
            // The guidance and simulation steps below then have a checked route to activate.
            voyages.SetPlan(new VoyagePlan { vessel = new PlanningVessel { confirmed = true }, preference = RoutePreference.Direct });
            voyages.AddWaypoint(sea); voyages.AddWaypoint(seaDestination);
            voyages.PlanAutomatic(false);
            marineDeadline = Time.realtimeSinceStartup + 60f;
            while (voyages.Planning && Time.realtimeSinceStartup < marineDeadline) yield return null;

            // Own-vessel navigation starts from GNSS simulation rather than a
            // selected AIS target.
            receiver.SetSimulation(true, sea); receiver.Fix.Speed = 5.0;
            var beforeGnssStep = new GeoPosition(receiver.Fix.Latitude, receiver.Fix.Longitude);
            receiver.SimulateStep(10f, 0f, 0f);
            var afterGnssStep = new GeoPosition(receiver.Fix.Latitude, receiver.Fix.Longitude);
            Require(Math.Abs(OpenCpnGeodesy.Inverse(beforeGnssStep, afterGnssStep).DistanceMetres - 25.7222) < 0.1,
                "GPS simulation moves own boat at nautical speed without an external GPS input");
            // Starts track recording and guidance, then waits 1.2 seconds so at least one
            // simulated fix is recorded.
            voyages.StartTrack(); voyages.Activate(); yield return new WaitForSecondsRealtime(1.2f);
            Require(voyages.TrackPointCount > 0 && receiver.Simulating && voyages.Active, "simulated fixes record into a flagged trace and drive route guidance");
            voyages.SetPanelVisible(false);
            // With the panel hidden, the controller's bounds shrink to the toggle rectangle, which
            // must not overlap the readout. With the panel shown, the readout bounds must be
            // empty.
            Require(!voyages.PanelVisible && VoyageController.Bounds == VoyageController.ToggleBounds && !NavigationReadout.Bounds.Overlaps(VoyageController.ToggleBounds),
                "instruments side panel hides to a small toggle above selected AIS instruments");
            voyages.SetPanelVisible(true);
            Require(voyages.PanelVisible && NavigationReadout.Bounds == Rect.zero, "own-vessel side panel opens without overlapping selected AIS instruments");
            // Changes width, colour and point shape, then redraws without validation. Guidance
            // must stay active, so style-only edits do not invalidate the route.
            voyages.Plan.appearance.width = 6f; voyages.Plan.appearance.colour = new Color(0.1f, 0.75f, 0.9f); voyages.Plan.appearance.pointShape = 2;
            voyages.RefreshPlan(false);
            Require(voyages.Active, "style adjustment does not invalidate checked navigation geometry");
            overview.FocusMap(sea, 1800f, 55f); yield return new WaitForSecondsRealtime(2f);
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-voyage-guidance.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            planner.Visible = true;
            if (screenshotArg >= 0) { yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-route-studio.png")); yield return new WaitForSecondsRealtime(0.3f); }
            planner.Visible = false; NavigationNight.Active = true;
            yield return new WaitForSecondsRealtime(1f);
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-red-night.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            NavigationNight.Active = false;
            // Adds a visible note about 94 m from the start and saves it, then a hidden rock 400 m
            // east with a 45 m radius.
            var item = planner.AddItem(sea + new Vector3(50f, 0f, 80f), "note", ""); item.name = "Sataman huomio"; item.text = "Käänny tästä • oma muistiinpano"; planner.SaveItem(item);
            planner.Refresh();
            var hazard = planner.AddItem(sea + new Vector3(400f, 0f, 0f), "rock", ""); hazard.visible = false; hazard.radius = 45f; planner.SaveItem(hazard);
            // RoutingHazards carries the radius in the y component, so the hidden rock is found by
            // a y of 45. Adding it must also stop guidance and return the route to a draft.
            Require(planner.RoutingHazards().Any(h => Mathf.Abs(h.y - 45f) < 0.01f), "hidden own rocks remain routing obstacles");
            planner.Visible = false;
            Require(!voyages.Active && !voyages.RouteChecked && voyages.GetComponent<RouteNavigationOverlay>().Draft,
                "new hidden hazard invalidates navigation and downgrades stroke to draft");

            var landData = overview.Land.Data;
            // Triangle indices come in groups of three. Each group yields the horizontal centroid,
            // with the vertex z as world z.
            Vector3 diagnosticDestination = Enumerable.Range(0, landData.triangles.Length / 3).Select(i => {
                Vector3 a = new Vector3(landData.vertices[landData.triangles[i * 3]].x, 0f, landData.vertices[landData.triangles[i * 3]].z);
                Vector3 b = new Vector3(landData.vertices[landData.triangles[i * 3 + 1]].x, 0f, landData.vertices[landData.triangles[i * 3 + 1]].z);
                Vector3 c = new Vector3(landData.vertices[landData.triangles[i * 3 + 2]].x, 0f, landData.vertices[landData.triangles[i * 3 + 2]].z);
                return new Vector3((a.x + b.x + c.x) / 3f, 0f, (a.z + b.z + c.z) / 3f);
            }).Where(p => Vector3.Distance(p, sea) > 5000f && (p - sea).x < 0f).OrderBy(p => Vector3.Distance(p, sea)).First();
            voyages.SetPlan(new VoyagePlan { name = "Korjattava reittiehdotus", vessel = new PlanningVessel { confirmed = true }, preference = RoutePreference.Direct });
            voyages.AddWaypoint(sea); voyages.AddWaypoint(diagnosticDestination);
            voyages.PlanAutomatic(false);
            marineDeadline = Time.realtimeSinceStartup + 60f; while (voyages.Planning && Time.realtimeSinceStartup < marineDeadline) yield return null;
            Debug.Log("SELRONOR_DIAGNOSTIC_PROPOSAL planning=" + voyages.Planning + " points=" + voyages.Plan.points.Count + " distance=" + Vector3.Distance(sea, diagnosticDestination) +
                " issues=" + string.Join(";", voyages.Plan.issues.Select(i => i.problems.ToString())) + " report=" + voyages.Plan.planningReport);
            Require(!voyages.Planning && !voyages.Plan.landChecked && GameObject.Find("Planned navigation route") == null &&
                GameObject.Find("Route problem segments") == null,
                "land endpoint leaves selected points but draws no route or problem-crossing stroke");
            // A Land issue is added by hand to the current plan. SetIssueAccepted must refuse it,
            // and ReadyRoute must stay false, so land crossings can never be approved.
            var landIssue = new RouteIssue { firstSegment = 0, lastSegment = 0, problems = RouteProblem.Land, message = "Maa-alue" };
            voyages.Plan.issues.Add(landIssue); voyages.Plan.validationVersion = 1;
            Require(!voyages.SetIssueAccepted(0, true) && !VoyageController.ReadyRoute(voyages.Plan), "land crossing cannot be approved even through a legacy issue");
            var diagnosticIssues = new List<RouteIssue>
            {
                new RouteIssue { firstSegment = 0, lastSegment = 0, problems = RouteProblem.Hazard, message = "TESTI: oma vaarakohde" },
                new RouteIssue { firstSegment = 0, lastSegment = 0, problems = RouteProblem.Depth, message = "TESTI: syvyysvaroitus" }
            };
            // A test plan with one Hazard and one Depth issue on segment 0 is built from the two
            // water endpoints. It is marked land-checked and version 1, so it shows problem
            // segments but must not start guidance.
            var diagnosticsPlan = new VoyagePlan { name = "Ongelmahuomioiden käyttötesti", automatic = true, vessel = new PlanningVessel { confirmed = true }, issues = diagnosticIssues };
            // Each endpoint goes through the same local-to-geographic conversion as the detour
            // points. The call is repeated once for latitude and once for longitude.
            diagnosticsPlan.points.Add(new VoyagePoint { lat = OpenCpnGeodesy.TravelWorld(nativeOrigin, Math.Sqrt((double)sea.x * sea.x + (double)sea.z * sea.z), Math.Atan2(sea.x, sea.z) * 180 / Math.PI).Latitude, lon = OpenCpnGeodesy.TravelWorld(nativeOrigin, Math.Sqrt((double)sea.x * sea.x + (double)sea.z * sea.z), Math.Atan2(sea.x, sea.z) * 180 / Math.PI).Longitude });
            var destination = OpenCpnGeodesy.TravelWorld(nativeOrigin, Math.Sqrt((double)seaDestination.x * seaDestination.x + (double)seaDestination.z * seaDestination.z), Math.Atan2(seaDestination.x, seaDestination.z) * 180 / Math.PI); diagnosticsPlan.points.Add(new VoyagePoint { lat = destination.Latitude, lon = destination.Longitude });
            voyages.SetPlan(diagnosticsPlan); voyages.Plan.landChecked = true; voyages.Plan.validationVersion = 1; voyages.RefreshPlan(false);
            voyages.Activate();
            Require(!voyages.Active && !voyages.RouteChecked && GameObject.Find("Route problem segments") != null,
                "problem proposal remains visible but cannot start guidance");
            // Saves and reloads the plan by id. The stored issue and point counts must match the
            // live plan.
            voyages.SavePlan(); var persisted = voyages.Store.Get(voyages.Plan.id);
            Require(persisted.issues.Count == voyages.Plan.issues.Count && persisted.points.Count == voyages.Plan.points.Count, "generated proposal and diagnostic segments persist together in SQLite");
            voyages.SetPanelVisible(false); planner.Visible = false; overview.FocusMap((sea + seaDestination) * 0.5f, 800f, 90f); yield return new WaitForSecondsRealtime(2f);

            var overlay = voyages.GetComponent<RouteNavigationOverlay>();
            var issueCamera = MapViewportRig.Cameras(camera)[0];
            // Finds the Hazard issue's segment, places its geographic midpoint on the annotation
            // surface, and lifts it by the route's height above water. Only then is it projected
            // to the screen.
            int hazardSegment = voyages.Plan.issues.First(i => (i.problems & RouteProblem.Hazard) != 0).firstSegment;
            var segmentStart = voyages.Plan.points[hazardSegment]; var segmentEnd = voyages.Plan.points[hazardSegment + 1];
            var annotation = planner.World((segmentStart.lat + segmentEnd.lat) / 2, (segmentStart.lon + segmentEnd.lon) / 2);
            annotation = ChartAnnotationSurface.Place(annotation);
            annotation.y += voyages.Plan.appearance.aboveWater;
            var screen = issueCamera.WorldToScreenPoint(annotation);
            // WorldToScreenPoint measures y from the bottom of the screen. Subtracting from
            // Screen.height gives the top-origin pointer coordinate passed to IssueAt and
            // TestPointer.
            var pointer = new Vector2(screen.x, Screen.height - screen.y);
            var hovered = overlay.IssueAt(issueCamera, pointer);
            Require(hovered != null && overlay.IssueText(hovered).Contains("TESTI"), "hover picking resolves the red non-land test annotation");
            // TestPointer keeps the hover drawn for one frame so the screenshot can capture it. It
            // is then set back to null.
            overlay.TestPointer = pointer;
            yield return new WaitForEndOfFrame();
            if (screenshotArg >= 0) ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-route-problem-hover.png"));
            yield return new WaitForSecondsRealtime(0.4f);
            overlay.TestPointer = null;
            int issueCount = voyages.Plan.issues.Count;
            // Accepting issue 0 must succeed and lower the active count by exactly one. With the
            // two test issues, one remains, and guidance must stay unavailable.
            Require(issueCount > 1 && voyages.SetIssueAccepted(0, true) && voyages.ActiveIssueCount == issueCount - 1, "one problem can be acknowledged without clearing other route problems");
            voyages.Activate();
            Require(!voyages.Active && !voyages.RouteReady, "partial acknowledgement keeps guidance unavailable");
            // Accepts the remaining issues, then reads the plan back from storage. This shows each
            // acceptance was saved at once with a non-empty UTC timestamp.
            for (int issue = 1; issue < issueCount; issue++) voyages.SetIssueAccepted(issue, true);
            var acknowledged = voyages.Store.Get(voyages.Plan.id);
            Require(acknowledged.issues.All(i => i.accepted && !string.IsNullOrEmpty(i.acceptedUtc)), "acknowledgements autosave with timestamps");
            // Once all issues are accepted, the route is ready but not checked, and the red
            // strokes and hover results disappear. Activating must then succeed and be marked as
            // manual acceptance.
            Require(voyages.RouteReady && !voyages.RouteChecked && GameObject.Find("Route problem segments") == null && overlay.IssueAt(issueCamera, pointer) == null,
                "all accepted problems lose red strokes and hover warnings while staying explicitly user approved");
            voyages.Activate();
            Require(voyages.Active && overlay.ManualAcceptance, "user approved route can start guidance and is labelled as manually approved");
            planner.OpenRouteIssues(0);
            yield return new WaitForEndOfFrame();
            if (screenshotArg >= 0) ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-route-issues-accepted.png"));
            yield return new WaitForSecondsRealtime(0.3f);
            // Withdrawing one acceptance must stop guidance, clear readiness, and bring back one
            // active issue and its problem segments.
            voyages.SetIssueAccepted(0, false);
            Require(!voyages.Active && !voyages.RouteReady && voyages.ActiveIssueCount == 1 && GameObject.Find("Route problem segments") != null,
                "undo acknowledgement restores warning and stops active guidance");
            // Loading the stored copy keeps every acceptance as history. Readiness stays false,
            // and new acceptances are refused until the route is calculated again.
            voyages.SetPlan(acknowledged);
            Require(voyages.AcceptedIssueCount == issueCount && !voyages.RouteReady && !voyages.SetIssueAccepted(0, true),
                "reopened acknowledgements persist as history but need fresh route calculation");
            // Moving waypoint 1 40 m east of the start must drop all issues, since their segment
            // indices no longer refer to the edited route.
            voyages.MoveWaypoint(1, sea + Vector3.right * 40f);
            Require(voyages.Plan.issues.Count == 0 && !voyages.RouteChecked, "editing generated waypoints clears obsolete diagnostic segment references");
            // With this extra flag, the run stops here. It captures the planner, stops tracking
            // and simulation, writes a report tagged "routing-sidebar", and quits before the later
            // stages.
            if (Array.IndexOf(commandLine, "--selronor-route-sidebar-smoke") >= 0)
            {
                planner.Visible = true;
                yield return new WaitForEndOfFrame();
                if (screenshotArg >= 0) ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-routing-failed.png"));
                yield return new WaitForSecondsRealtime(0.3f);
                Require(runtimeErrors == 0, "targeted route and sidebar run has no runtime errors");
                voyages.StopTrack();
                receiver.SetSimulation(false, Vector3.zero);
                if (reportArg >= 0) File.WriteAllText(commandLine[reportArg + 1], "{\"passed\":" + checks + ",\"runtimeErrors\":" + runtimeErrors + ",\"suite\":\"routing-sidebar\"}");
                Application.Quit(runtimeErrors == 0 ? 0 : 1); yield break;
            }
            // Clears the plan and stops tracking. After 1.1 seconds, own-vessel warnings must
            // still exist without an active route.
            voyages.StopTrack(); voyages.SetPlan(new VoyagePlan()); voyages.SetPanelVisible(false);
            // Warnings remain useful while own GNSS navigation itself is idle.
            yield return new WaitForSecondsRealtime(1.1f);
            Require(voyages.Warnings.Count > 0, "own-vessel warnings remain available without an active planned route");
            receiver.SetSimulation(false, Vector3.zero); receiver.OpenUdp(46101); yield return new WaitForSecondsRealtime(0.3f);
            // The NMEA checksum is the XOR of every character between "$" and "*", written as two
            // upper-case hex digits. The sentence is then framed with "$", "*checksum" and CR LF.
            const string rmcSentence = "GNRMC,120000,A,6027.960,N,02656.760,E,5.2,90,141026,,,A";
            byte rmcChecksum = 0; foreach (char ch in rmcSentence) rmcChecksum ^= (byte)ch;
            using (var sender = new System.Net.Sockets.UdpClient())
            {
                var datagram = System.Text.Encoding.ASCII.GetBytes("$" + rmcSentence + "*" + rmcChecksum.ToString("X2") + "\r\n");
                // Sends one datagram over loopback to the port the receiver opened. After a
                // 0.3-second wait, the decoded position must lie within 2 m of the local origin.
                sender.Send(datagram, datagram.Length, "127.0.0.1", 46101);
            }
            yield return new WaitForSecondsRealtime(0.3f);
            Require(receiver.TryPosition(out var live) && live.magnitude < 2f, "real UDP transport updates own boat at Kotka origin");
            // Pane 0 follows the own vessel and switches to course-up. After one rendered frame,
            // its yaw must be within 0.1 degrees of the sentence's 90-degree course over ground.
            var quadPanes = MapViewportRig.Current; quadPanes.FollowOwn(0, true);
            Require(quadPanes.EnableCourseUp(0), "own GPS COG drives course up");
            yield return null; // Render one explicit navigation-orientation frame.
            Require(Mathf.Abs(Mathf.DeltaAngle(quadPanes.Angles(0).y, 90f)) < 0.1f, "own course rendered with correct orientation");
            // Closes the receiver, goes back to north-up, and frames a fixed harbour point at 600
            // m. The waits then give near-detail geometry up to 20 seconds plus two more to become
            // visible.
            receiver.Close(); quadPanes.NorthUp(0); overview.FocusMap(new Vector3(-1648f, 0f, 1163f), 600f, 55f); yield return null;
            float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < 20f && (overview.Land.Presentation.PendingVisible > 0 || overview.Land.Presentation.PendingPreparation > 0)) yield return null;
            yield return new WaitForSecondsRealtime(2f);
            // Highest detail retains main-harbour 3D masses.
            Require(overview.Land.Presentation.VisibleLayerTriangles("MTK buildings") > 0 &&
                overview.Land.Presentation.VisibleLayerTriangles("MTK footprints") == 0,
                "near view selects angular 3D buildings exclusively");
            Require(overview.Land.Presentation.VisibleLayerTriangles("Road Digiroad") > 0, "engineered road decks present in near view");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-near.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            overview.FocusMap(new Vector3(-1648f, 0f, 1163f), 1500f, 55f); yield return null;
            // Turns on the four-pane view at 1500 m, allows three seconds plus up to 20 seconds of
            // pending work, and then expects four viewport cameras.
            quadPanes.SetQuad(true); yield return new WaitForSecondsRealtime(3f);
            start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < 20f && (overview.Land.Presentation.PendingVisible > 0 || overview.Land.Presentation.PendingPreparation > 0)) yield return null;
            var viewports = MapViewportRig.Cameras(camera); Require(viewports.Length == 4, "four viewports share navigation data");
            quadPanes.FollowOwn(0, false);
            receiver.SetSimulation(true, sea);
            // Turning on simulation must make TryPosition return the starting point right away,
            // within 1 cm. Pane 3 then gets two end-of-frame waits to move to within 25 m of it.
            Require(receiver.TryPosition(out var simulated) && Vector3.Distance(simulated, sea) < 0.01f, "simulation publishes initial position atomically");
            quadPanes.FollowOwn(3, true);
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            Require(quadPanes.FollowingOwn(3) && Vector3.Distance(quadPanes.Centre(3), sea) < 25f, "quad pane independently follows simulated own vessel");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-own-boat-quad.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            // Stops simulation and joins pane 3 back to the shared view. Viewport 1 must then draw
            // only 3D buildings and viewport 2 only footprints, each chosen per camera.
            receiver.SetSimulation(false, Vector3.zero); quadPanes.Join(3);
            Require(overview.Land.Presentation.VisibleLayerTrianglesFor(viewports[1], "MTK buildings") > 0 &&
                overview.Land.Presentation.VisibleLayerTrianglesFor(viewports[1], "MTK footprints") == 0,
                "near quad camera independently selects 3D buildings");
            Require(overview.Land.Presentation.VisibleLayerTrianglesFor(viewports[2], "MTK buildings") == 0 &&
                overview.Land.Presentation.VisibleLayerTrianglesFor(viewports[2], "MTK footprints") > 0,
                "far quad camera independently selects footprints");
            // Prove actual threshold suppression without depending on rebuilding a
            // distant terrain source: make a fixed profile revision for the quad,
            // wait one redraw, and inspect that the draw list is empty.
            var previousProfile = ZoomCalibration.Profile; float nearPixel = ZoomCalibration.CameraPixel(viewports[1]), farPixel = ZoomCalibration.CameraPixel(viewports[2]);
            ZoomCalibration.Profile = new ZoomProfile { bands = new[] {
                new ZoomBand{name="Test near",upperMetresPerPixel=(nearPixel+farPixel)*0.5f,visible=32767},
                new ZoomBand{name="Test far",upperMetresPerPixel=1000000f,visible=16383}}};
            ZoomCalibration.Revision++; yield return new WaitForSecondsRealtime(1f);
            Require(overview.Land.Presentation.VisibleClassTrianglesFor(viewports[1], ZoomClass.Buildings) > 0 &&
                overview.Land.Presentation.VisibleClassTrianglesFor(viewports[2], ZoomClass.Buildings) == 0,
                "zoom calibration suppresses geometry per viewport before drawing");
            // Restores the saved profile and bumps Revision so later views use the normal
            // calibration again.
            ZoomCalibration.Profile = previousProfile;
            ZoomCalibration.Revision++; yield return new WaitForSecondsRealtime(0.5f);
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-quad.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            quadPanes.SetQuad(false); overview.FocusMap(sea, 1800f, 55f); yield return null;

            // Fetch the real forecast at the map centre and then exercise night
            // lighting and the boat-level weather states.
            environment.FetchAtCentre();
            float forecastDeadline = Time.realtimeSinceStartup + 60f; while (environment.Loading && Time.realtimeSinceStartup < forecastDeadline) yield return null;
            Require(!environment.Loading && environment.Forecast != null && environment.Forecast.frames.Any(f => f.weather) && environment.Forecast.frames.Any(f => f.current),
                "Windows player downloads real FMI wind and MET Norway current forecasts over HTTPS");
            Require(environment.Forecast != null && environment.Forecast.frames.Any(f => f.visibilityKnown) && environment.Forecast.frames.Any(f => f.rainKnown) && environment.Forecast.frames.Any(f => f.humidityKnown),
                "FMI visibility rainfall and humidity parsed in player");
            var lighting = overview.GetComponent<StreetLighting>();
            // Lighting may be missing, and the null-conditional tests treat that as not prepared.
            // The exact 4003 source segments and 40 parking areas tie this check to the bundled
            // Kotka data.
            float lightingDeadline = Time.realtimeSinceStartup + 30f; while (!(lighting?.Prepared == true) && Time.realtimeSinceStartup < lightingDeadline) yield return null;
            Require(lighting?.Prepared == true && lighting.EstimatedCount > 5000 && lighting.Roads.segments.Count(r => !r.assumed) == 4003,
                "real lit sections generate estimated poles after first map");
            Require(lighting.Roads.parking.Length == 40 && lighting.Roads.segments.Count(r => r.assumed) > 2000,
                "Kotka urban streets and parking lighting estimates loaded");
            // Switches urban estimates on, off and on again, waiting up to 30 seconds each time
            // for Prepared. The last count must equal the first, so switching back on rebuilds
            // rather than adds objects.
            bool originalUrbanEstimates = lighting.UrbanEstimates;
            lighting.SetUrbanEstimates(true); deadline = Time.realtimeSinceStartup + 30f;
            while (!lighting.Prepared && Time.realtimeSinceStartup < deadline) yield return null;
            int withEstimates = lighting.EstimatedCount;
            Require(lighting.AddedEstimatedCount > 1000, "assumed urban and parking poles generated");
            lighting.SetUrbanEstimates(false); deadline = Time.realtimeSinceStartup + 30f;
            while (!lighting.Prepared && Time.realtimeSinceStartup < deadline) yield return null;
            Require(lighting.AddedEstimatedCount == 0 && lighting.EstimatedCount < withEstimates, "urban estimate toggle removes additional lights while preserving source lighting");
            lighting.SetUrbanEstimates(true); deadline = Time.realtimeSinceStartup + 30f;
            while (!lighting.Prepared && Time.realtimeSinceStartup < deadline) yield return null;
            // deadlineDelta is the time left before the deadline as a negative number. A value
            // near zero or above means the reload used its whole wait.
            Debug.Log("SELRONOR_URBAN_RELOAD expected=" + withEstimates + " actual=" + lighting.EstimatedCount + " prepared=" + lighting.Prepared + " deadlineDelta=" + (Time.realtimeSinceStartup - deadline) + " status=" + lighting.Status);
            Require(lighting.EstimatedCount == withEstimates, "re-enabling urban lighting does not duplicate objects");
            Debug.Log("SELRONOR_URBAN_LIGHTING poles=" + lighting.EstimatedCount + " added=" + lighting.AddedEstimatedCount);
            // With night view and clear-weather preset 1, the night-map global must be exactly 1
            // and the halo global 0.
            environment.NightView = true; environment.WeatherPreset = 1; yield return new WaitForSecondsRealtime(2f);
            Require(Shader.GetGlobalFloat("_NavNightMap") == 1f && Shader.GetGlobalFloat("_NavHalo") == 0f, "night map illumination clear weather globals");
            if (screenshotArg >= 0)
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-lit-roads-night.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f);
                overview.FocusMap(new Vector3(400f, 0f, 6300f), 3600f, 70f); yield return new WaitForSecondsRealtime(2f);
                ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-kotka-urban-night.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f);
                overview.FocusMap(new Vector3(-1500f, 0f, 900f), 650f, 55f); yield return new WaitForSecondsRealtime(3f);
                ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-bezier-roads-night.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f);
                environment.NightView = false; yield return new WaitForSecondsRealtime(2f);
                ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-bezier-roads-day.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f);
                overview.FocusMap(sea, 1800f, 55f);
            }
            // Restores day view, preset 0 and the original urban-estimate setting. It also turns
            // on every weather overlay for the boat-eye checks that follow.
            environment.NightView = false; environment.WeatherPreset = 0; lighting.SetUrbanEstimates(originalUrbanEstimates);
            environment.ShowCurrent = environment.ShowWind = environment.ShowClouds = environment.ShowSun = true;
            // Hover weather from a boat-eye viewpoint rather than from above the
            // overview map.
            overview.Observation.Enter(sea, 335f); overview.Observation.Night = false; overview.Observation.Tilt = 12f; yield return new WaitForSecondsRealtime(2f);
            // Prove the forecast cloud sky and solar lighting belong to the same
            // boat-eye view.
            var clouds = overview.Observation.View.GetComponent<NavigationClouds>();
            Require(clouds?.enabled == true && Shader.GetGlobalFloat("_NavUseForecastSun") == 1f,
                "forecast cloud sky and solar lighting operate in boat-eye view");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-forecast-clouds.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            overview.Observation.Night = true; environment.WeatherPreset = 3; yield return new WaitForSecondsRealtime(2f); // fog
            Require(Shader.GetGlobalFloat("_NavHalo") > 0.9f && Shader.GetGlobalFloat("_NavVisibility") == 600f,
                "fog preset broadens flashes and attenuates distant geometry");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-boat-fog.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            // One frame after rain preset 4, the cloud component's Rain value must be 4.
            environment.WeatherPreset = 4; yield return null; // rain + wind
            Require(overview.Observation.View.GetComponent<NavigationClouds>().Rain == 4f, "rain preset drives sky effect");
            // Leaves boat-eye view and turns the overlays back off before the zoom-out stages.
            environment.WeatherPreset = 0; overview.Observation.Exit();
            environment.ShowCurrent = environment.ShowWind = environment.ShowClouds = environment.ShowSun = false;
            yield return null;

            // Near enough the island, building footprints are replaced by
            // the read-only 3D model; fully zoomed out it returns to flat topology.
            overview.FocusMap(Vector3.zero, 12_000f, 90f); yield return new WaitForSecondsRealtime(3f);
            start = Time.realtimeSinceStartup; while (Time.realtimeSinceStartup - start < 20f && (overview.Land.Presentation.PendingVisible > 0 || overview.Land.Presentation.PendingPreparation > 0)) yield return null;
            Require(overview.Land.Presentation.VisibleLayerTriangles("MTK buildings") == 0 &&
                overview.Land.Presentation.VisibleLayerTriangles("MTK footprints") > 0, "distant view selects terrain-following building footprints");
            Require(overview.Land.Presentation.VisibleLayerTriangles("Road Digiroad") == 0, "detailed roads and bridges are culled at distance");
            Require(overview.Land.Presentation.VisibleLayerTriangles("Land terrain") > 0, "3D terrain remains in distant view");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-far.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            // The national-scale view gets 35 seconds for tiles. The scene and single camera must
            // not change, over 30 water tiles must load, and small marine marks must be culled.
            overview.FocusMap(new Vector3(-180000f, 0f, 350000f), 2_000_000f, 90f); yield return new WaitForSecondsRealtime(35f);
            Require(SceneManager.GetActiveScene().name == "Kotka3D" && Camera.allCamerasCount == 1, "national zoom preserves the same scene and camera");
            Require(nav != null && nav.LoadedTiles > 30, "MML national water boundaries stream into the same navigation view");
            Require(overview.Land.Presentation.VisibleLayerTriangles("Major marks") == 0, "distant national overview culls small marine markers");
            if (screenshotArg >= 0) { ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(commandLine[screenshotArg + 1]), "navigation-national.png")); yield return new WaitForEndOfFrame(); yield return new WaitForSecondsRealtime(0.3f); }
            overview.FocusMap(new Vector3(0f, 0f, -2500f), 10_000f, 55f); yield return new WaitForSecondsRealtime(2f);
            // At startup, contours have no prepared chunks. When their layer is turned on, up to
            // 120 seconds is allowed for all groups and preparation to finish, with more than
            // 20,000 contour lines from the source.
            Require(overview.Land.Presentation.LayerChunks("MTK korkeuskayra") == 0, "hidden elevation contours do not delay startup");
            overview.Topography.SetLayerVisible("korkeuskayra", true);
            deadline = Time.realtimeSinceStartup + 120f; while (Time.realtimeSinceStartup < deadline && (overview.Topography.PendingGroups > 0 || overview.Land.Presentation.PendingPreparation > 0)) yield return null;
            Debug.Log("SELRONOR_CONTOUR_DIAGNOSTIC pending=" + overview.Topography.PendingGroups + " sourceCount=" + overview.Topography.ContourCount + " chunks=" + overview.Land.Presentation.LayerChunks("MTK korkeuskayra") + " preparation=" + overview.Land.Presentation.PendingPreparation);
            Require(overview.Topography.PendingGroups == 0 && overview.Land.Presentation.LayerChunks("MTK korkeuskayra") > 0 && overview.Topography.ContourCount > 20000,
                "elevation contours prepare successfully on demand");
            overview.Topography.SetLayerVisible("korkeuskayra", false);
            Require(runtimeErrors == 0, "no runtime errors");
            // Numbers are formatted with the invariant culture, so decimal values always use a dot
            // and keep the JSON valid on any system locale.
            if (reportArg >= 0)
                // The runtime profile line is emitted earlier.
                File.WriteAllText(commandLine[reportArg + 1], "{\"passed\":" + checks + ",\"runtimeErrors\":" + runtimeErrors +
                    ",\"scene\":\"Kotka3D\",\"interfaceSeconds\":" + overview.InterfaceSeconds.ToString(CultureInfo.InvariantCulture) +
                    ",\"startupFrameP95Ms\":" + overview.StartupFrameP95.ToString(CultureInfo.InvariantCulture) +
                    ",\"longestStartupFrameMs\":" + overview.LongestStartupFrame.ToString(CultureInfo.InvariantCulture) +
                    ",\"terrainTriangles\":" + overview.Land.Presentation.LayerTriangles("Land terrain", 0) +
                    ",\"farTerrainTriangles\":" + overview.Land.Presentation.LayerTriangles("Land terrain", 2) + "}");
            // Exit code 0 only when runtimeErrors is zero, so a calling process can tell a clean
            // run from a run with errors.
            Application.Quit(runtimeErrors == 0 ? 0 : 1);
        }
    }
}
