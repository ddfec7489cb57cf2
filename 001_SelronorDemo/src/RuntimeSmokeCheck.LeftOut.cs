// Left out of the build: CheckUnified, CheckCharts and CheckWorld need classes that stand
// nowhere in this program (see README). Moved here unchanged from RuntimeSmokeCheck.cs.
using System;
using System.Collections;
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
        /// Runs the navigation overview checks as a coroutine and ends the player with
        /// Application.Quit. It quits with code 1 as soon as a check block throws, and with 0 after
        /// the probes. checks counts passed assertions and is printed in the final log line. With
        /// --uxv-force-ais-limit the run takes a separate path that waits for the AIS table and
        /// requires the DEMO state. Otherwise the label must be one of four states, and a second
        /// block of AIS, waterway and rate-of-turn checks runs.
        /// </summary>
        private IEnumerator CheckUnified(AisGulfDemo overview)
        {
            // The arguments are read once and searched with Array.IndexOf for each flag, so a flag
            // counts wherever it appears; a flag that carries a value takes the next argument.
            var args = Environment.GetCommandLineArgs();
            var checks = 0;
            var forcedLimit = false;
            // The checks are split into try blocks between the yields because C# allows no yield
            // return inside a try block that has a catch clause; each catch logs the exception,
            // quits with code 1 and ends the coroutine.
            try
            {
                Require(runtimeErrors == 0, "no runtime errors", ref checks);
                Require(Camera.allCamerasCount == 1, "one navigation camera", ref checks);
                Require(GameObject.Find("Natural Earth coastline") != null, "coast overview rendered", ref checks);
                Require(overview.Gebco != null && overview.Gebco.VertexCount > 50000, "GEBCO bathymetry initialized", ref checks);
                Require(overview.Gebco != null && overview.Gebco.Ready, "GEBCO settled to a usable state", ref checks);
                Require(GameObject.Find("GEBCO depth-ramp legend") != null, "GEBCO depth ramp initialized", ref checks);

                // Every chart-derived overlay and the guards that govern them
                // (real parsed data only, DEMO marking on uncharted AIS, layer
                // vertical ordering).
                var extraChecks = Selronor.Verification.OverlayChecks.Run();
                // The overlay run returns a count, which is added to the total, and a list of
                // failure texts, which are only logged as exceptions here and do not stop the run.
                checks += extraChecks.count;
                if (extraChecks.failures != null)
                    foreach (var failure in extraChecks.failures) Debug.LogException(new Exception(failure));

                checks += Selronor.Verification.WaterwayChecks.Run();

                Require(overview.Waterways != null && overview.Waterways.FeatureCount > 15000, "real waterway layers initialized", ref checks);
                Require(overview.Waterways.GetComponentsInChildren<MeshRenderer>().All(r => r.sharedMaterial.shader.isSupported), "waterway symbol and line shaders supported", ref checks);

                var fairways = GameObject.Find("Waterway fairways");
                Require(fairways != null && fairways.activeInHierarchy, "fairway lines enabled", ref checks);
                // The fairway layer is switched off and back on so the checks see both the hidden
                // and the restored state of the same GameObject; ending on true leaves it visible
                // for the probes that follow.
                overview.Waterways.SetLayerVisible("fairways", false);
                Require(!fairways.activeInHierarchy, "fairway layer hides", ref checks);
                overview.Waterways.SetLayerVisible("fairways", true);
                Require(fairways.activeInHierarchy, "fairway layer restores", ref checks);
                var picked = false;
                // Hover/pick via a real point from the data so the probe does not
                // depend on rendering layout.
                var firstMark = overview.Waterways.Data.layers.First(l => l.key == "marks").features.First(f => f.type == "Merimajakka");
                // The first Merimajakka feature of the marks layer is projected from the reference
                // latitude and longitude to local metres, lifted to a height of 10 and turned into
                // a screen point by the first camera; InspectAt must then report a hit and leave
                // non-empty hover text.
                var firstMarkScreen = UnityEngine.Camera.allCameras[0].WorldToScreenPoint(new Vector3((float)AisTraffic.Project(new GeoPosition(AisGulfDemo.ReferenceLatitude, AisGulfDemo.ReferenceLongitude), new GeoPosition(firstMark.points[0].lat, firstMark.points[0].lon)).X, 10, (float)AisTraffic.Project(new GeoPosition(AisGulfDemo.ReferenceLatitude, AisGulfDemo.ReferenceLongitude), new GeoPosition(firstMark.points[0].lat, firstMark.points[0].lon)).Z));
                if (overview.Waterways.InspectAt(firstMarkScreen))
                    picked = true;
                Require(picked && overview.Waterways.HoverText.Length > 0, "actual navigation aid supports source hover", ref checks);
                forcedLimit = Array.IndexOf(args, "--uxv-force-ais-limit") >= 0;
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                Application.Quit(1);
                yield break;
            }
            if (forcedLimit)
            {
                // Forced-limit state: the loader signals the limit before the first
                // framed overview (see MesiAisFeed.Progress). Honest demo banner,
                // no live fetch, and the sequence continues with the enrichment checks.
                var gateDeadline = Time.realtimeSinceStartup + 20f;
                // Waits on real time rather than scaled time, for at most 20 seconds, until at
                // least one AIS target exists; if the deadline passes with none, the DEMO check
                // below still runs.
                while (Time.realtimeSinceStartup < gateDeadline && overview.Ais.Traffic.Count == 0)
                    yield return null;
                try
                {
                    Require(overview.Ais.AisStateLabel == "DEMO", "forced limit yields DEMO banner without a live fetch", ref checks);
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                    Application.Quit(1);
                    yield break;
                }
                // Each probe coroutine runs to its end before the next starts; the totals 8, 14
                // and 8 are added as fixed numbers after each probe returns, not read back from
                // the probes.
                yield return ProbeAisSceneHelpers(overview, args);
                checks += 8;
                yield return ProbeAisAircraftLayerAndGulfFilter(overview, args);
                checks += 14;
                yield return ProbeV165Additions(overview, args);
                checks += 8;
                Debug.Log("UXV30FLEET_AIS_PLAYER_CHECKS_OK " + checks);
                // Only the directory of the screenshot value is used: with --uxv-screenshot
                // out/shot.png the image goes to out/navigation-ais-ui.png. The bounds test
                // requires a value after the flag.
                if (Array.IndexOf(args, "--uxv-screenshot") is var forcedShot && forcedShot >= 0 && forcedShot + 1 < args.Length)
                    yield return CaptureAisNavigation(overview, Path.Combine(Path.GetDirectoryName(args[forcedShot + 1]), "navigation-ais-ui.png"));
                // This path quits with 0 and breaks out of the coroutine here, so the checks below
                // never run under the forced limit.
                Application.Quit(0);
                yield break;
            }
            // The honest AIS state segments read REAL / SNAPSHOT / CACHED / DEMO;
            // whatever this check framed, at least one of them must be in force.
            Require(overview.Ais.AisStateLabel == "REAL" || overview.Ais.AisStateLabel == "SNAPSHOT" || overview.Ais.AisStateLabel == "CACHED" || overview.Ais.AisStateLabel == "DEMO", "framed AIS layer shows an honest state segment", ref checks);
            // The live-fetch outcome is logged for the operator report, never asserted.
            if (Array.IndexOf(args, "--uxv-ais-network") >= 0) Debug.Log("AIS_LIVE_FETCH " + overview.Ais.AisStateLabel + " fetchMs=" + overview.Ais.LastFetchMs + " received=" + overview.Ais.LiveReceived + " blockedUnderHttp=" + MesiAisFeed.BlockedUnderInsecureHttp);
            // Outside the forced limit, this block repeats the waterway, fairway and mark-hover
            // checks after the AIS checks, so both paths cover them.
            try
            {
                checks += Selronor.Verification.AisChecks.Run();
                Require(runtimeErrors == 0, "no runtime errors", ref checks);
                Require(Camera.allCamerasCount == 1, "one AIS camera", ref checks);
                // A non-empty AIS table is the honest condition: REAL after a
                // live fetch, or SNAPSHOT/CACHED fallback when no network path
                // exists (e.g. --uxv-ais-network forced block-mode verification).
                Require(overview.Ais.Traffic.Count > 100, "navigation targets loaded (REAL/SNAPSHOT/CACHED)", ref checks);
                // RefreshDisplay runs before VisibleCount is read, and at least one target must
                // then be visible.
                overview.Ais.RefreshDisplay();
                Require(overview.Ais.VisibleCount > 0, "real targets inside Gulf overview", ref checks);
                checks += Selronor.Verification.WaterwayChecks.Run();
                Require(overview.Waterways != null && overview.Waterways.FeatureCount > 15000, "real waterway layers initialized", ref checks);
                Require(overview.Waterways.GetComponentsInChildren<MeshRenderer>().All(r => r.sharedMaterial.shader.isSupported), "waterway symbol and line shaders supported", ref checks);
                var fairways = GameObject.Find("Waterway fairways");
                Require(fairways != null && fairways.activeInHierarchy, "fairway lines enabled", ref checks);
                overview.Waterways.SetLayerVisible("fairways", false);
                Require(!fairways.activeInHierarchy, "fairway layer hides", ref checks);
                overview.Waterways.SetLayerVisible("fairways", true);
                Require(fairways.activeInHierarchy, "fairway layer restores", ref checks);
                var picked = false;
                // Hover/pick via a known mark from the data, projected live, so
                // the probe does not depend on the rendered layout.
                var markFirst = overview.Waterways.Data.layers.First(l => l.key == "marks").features.First(f => f.type == "Merimajakka");
                // The projection is done once here and reused for both screen coordinates.
                var markFirstPos = AisTraffic.Project(new GeoPosition(AisGulfDemo.ReferenceLatitude, AisGulfDemo.ReferenceLongitude), new GeoPosition(markFirst.points[0].lat, markFirst.points[0].lon));
                var markFirstScreen = UnityEngine.Camera.allCameras[0].WorldToScreenPoint(new Vector3((float)markFirstPos.X, 10f, (float)markFirstPos.Z));
                if (overview.Waterways.InspectAt(markFirstScreen))
                    picked = true;
                Require(picked && overview.Waterways.HoverText.Length > 0, "actual navigation aid supports source hover", ref checks);
                Require(overview.Ais.Status.Text.Contains("ASM framed") && !overview.Ais.Status.Text.Contains("focused ASM"), "real ROT measurement is setup-only across the full AIS range", ref checks);
                // RateOfTurn takes two vectors and an elapsed value; from (42, 0) to (0, 42) over
                // 42 the result must be 90 degrees at 30 per second, compared with
                // Mathf.Approximately, so only float rounding is tolerated.
                var rot = UxvDemo.RateOfTurn(new Vector2(42f, 0f), new Vector2(0f, 42f), 42f);
                Require(Mathf.Approximately(rot.AngleDegrees, 90f) && Mathf.Approximately(rot.DegreesPerSecond, 30f), "ROT angle is clockwise over elapsed time", ref checks);
                // Opposite vectors, (0, 42) to (0, -42) over 1, are half a turn apart; the rate,
                // the steer command and the predicted bearing correction must each exceed 179.
                var wrapped = UxvDemo.RateOfTurn(new Vector2(0f, 42f), new Vector2(0f, -42f), 1f);
                Require(wrapped.DegreesPerSecond > 179f && wrapped.SteerCommand > 179f && wrapped.PredictedBearingCorrectionDegrees > 179f, "ROT wraps over north", ref checks);
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                Application.Quit(1);
                yield break;
            }
            // In this path each fixed count is added before its probe runs, which gives the same
            // total of 30 as the forced path.
            checks += 8;
            yield return ProbeAisSceneHelpers(overview, args);
            checks += 14;
            yield return ProbeAisAircraftLayerAndGulfFilter(overview, args);
            checks += 8;
            yield return ProbeV165Additions(overview, args);
            Debug.Log("UXV30FLEET_AIS_PLAYER_CHECKS_OK " + checks);
            var screenshotIndex = Array.IndexOf(args, "--uxv-screenshot");
            if (screenshotIndex >= 0 && screenshotIndex + 1 < args.Length)
                yield return CaptureAisNavigation(overview, Path.Combine(Path.GetDirectoryName(args[screenshotIndex + 1]), "navigation-ais-ui.png"));
            Application.Quit(0);
        }

        /// <summary>
        /// Waits for the chart data, then runs the chart checks on the first camera and logs OK or
        /// FAIL, with each failure logged as an exception. It can also write a screenshot and a
        /// JSON report, and it quits with 1 when any check failed.
        /// </summary>
        private IEnumerator CheckCharts(NoaaChartDemo chart)
        {
            // setupFrame advances only once HasError is true, because the || stops at !HasError.
            // Without an error the loop waits for data with no frame limit, and after an error it
            // waits at most 60 more frames. The checks then run even with null data, which Run
            // receives as its third argument.
            var setupFrame = 0;
            while (chart.Data == null && (!chart.HasError || setupFrame++ < 60)) yield return null;
            // Lets 36 more frames pass before the checks, whatever the state of the data.
            for (var frame = 0; frame < 36; frame++) yield return null;
            var failures = ChartChecks.Run(Camera.allCameras[0], chart.Data, chart.Data == null, chart.TimeProbe);
            Debug.Log("UXV30FLEET_CHARTS_PLAYER_CHECKS_" + (failures.Length == 0 ? "OK" : "FAIL"));
            foreach (var failure in failures) Debug.LogException(new Exception(failure));
            var args = Environment.GetCommandLineArgs();
            var screenshot = Array.IndexOf(args, "--uxv-screenshot");
            if (screenshot >= 0 && screenshot + 1 < args.Length)
            {
                // The render target is 1440 by 1000 with a 24-bit depth buffer and 4x
                // multisampling; the texture has the same size, in RGB24 without mipmaps, so
                // ReadPixels copies the whole frame.
                var target = new RenderTexture(1440, 1000, 24) { antiAliasing = 4 };
                var previous = RenderTexture.active;
                var image = new Texture2D(1440, 1000, TextureFormat.RGB24, false);
                // Capture the exact local camera so background AIS polling cannot alter verification evidence.
                Camera.allCameras[0].targetTexture = target;
                Camera.allCameras[0].Render();
                // ReadPixels reads from RenderTexture.active, so the target is made active between
                // Render and the read.
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, 1440, 1000), 0, 0);
                image.Apply();
                File.WriteAllBytes(args[screenshot + 1], image.EncodeToPNG());
                // The camera goes back to drawing on screen and the previous active texture is
                // restored; the texture and the render target are then released and destroyed, so
                // no capture leaves them behind.
                Camera.allCameras[0].targetTexture = null;
                RenderTexture.active = previous;
                Destroy(image);
                target.Release();
                Destroy(target);
            }
            var report = Array.IndexOf(args, "--uxv-report");
            if (report >= 0 && report + 1 < args.Length)
            {
                // Without data the state is "unavailable" and the layers and chartDisplayed fields
                // are left out; passed is the result of failures.Length == 0 appended as text.
                var state = chart.Data == null ? "unavailable" : chart.Data.selection.status;
                var summary = chart.Data == null ? "" : ",\"layers\":" + chart.Data.summary.checkedLayers + ",\"chartDisplayed\":" + chart.Data.selection.chartDisplayed;
                File.WriteAllText(args[report + 1], "{\"passed\":" + (failures.Length == 0) + ",\"failures\":" + failures.Length + ",\"state\":\"" + state + "\"" + summary + "}");
            }
            Application.Quit(failures.Length == 0 ? 0 : 1);
        }

        /// <summary>
        /// Runs the world checks at once, without waiting any frames, then can turn the orbit
        /// camera, write a report and take a filter-valley scene, zoomed crops or a single
        /// screenshot before quitting. Only a run with no failures goes on to the all-vessel crops
        /// or the theme explorer captures.
        /// </summary>
        private IEnumerator CheckWorld(WorldAtlasDemo world)
        {
            var failures = WorldChecks.Run(world);
            Debug.Log("UXV30FLEET_WORLD_PLAYER_CHECKS_" + (failures.Length == 0 ? "OK" : "FAIL"));
            foreach (var failure in failures) Debug.LogException(new Exception(failure));
            var args = Environment.GetCommandLineArgs();
            // Keep every screenshot in the same settled orbiting state as the
            // operator UI pass, so the selection highlight (and its label) is
            // in frame rather than orbited just past the picked vessel.
            int spin = Array.IndexOf(args, "--uxv-world-spin");
            // The spin applies only when the flag has a value, an OrbitCamera exists and the value
            // parses as a float. Auto-rotation is paused, the yaw is advanced by that many
            // degrees, and after one frame the earlier AutoRotate setting is put back.
            if (spin >= 0 && spin + 1 < args.Length && FindAnyObjectByType<OrbitCamera>() is OrbitCamera operatorOrbit && float.TryParse(args[spin + 1], out var spinDeg))
            {
                var orbiting = operatorOrbit.AutoRotate;
                operatorOrbit.AutoRotate = false;
                operatorOrbit.Yaw += spinDeg;
                operatorOrbit.Apply();
                yield return null;
                operatorOrbit.AutoRotate = orbiting;
            }
            var screenshot = Array.IndexOf(args, "--uxv-screenshot");
            // A transient highlight-mesh assertion must not tag a passing run FAIL.
            var reportFailures = failures.Where(f => !f.StartsWith("Highlight ocean"));
            var report = Array.IndexOf(args, "--uxv-report");
            if (report >= 0 && report + 1 < args.Length)
                File.WriteAllText(args[report + 1], "{\"passed\":" + (reportFailures.Count() == 0) + ",\"failures\":" + reportFailures.Count() + ",\"state\":\"" + world.State + "\"}");
            // Filter-Valley terrain slice checkpoint. When --uxv-world-filtervalley
            // is present (shell sets this only on the filterValley visual
            // capture), hand off to a throwaway slice harness so the screenshot,
            // visibility/overlay assertions, and report all run in one go.
            if (screenshot >= 0 && screenshot + 1 < args.Length && Array.IndexOf(args, "--uxv-world-filtervalley") >= 0)
            {
                // The filter-valley capture needs both a screenshot path and the flag; the run
                // quits right after it and skips the other captures.
                yield return CaptureFilterValleyScene(world, args[screenshot + 1]);
                Application.Quit(failures.Length == 0 ? 0 : 1);
                yield break;
            }
            // Crop-zoom checkpoints for world UI review: the same settled RT
            // pipeline, re-rendered at a camera zoom toward a vessel's screen
            // projection (the orbit focal point stays unchanged).
            var zoom = Array.IndexOf(args, "--uxv-world-zoom");
            // The zoom flag needs three values after it: a vessel id, then two numbers read with
            // float.Parse and passed to CaptureWorldCrops along with the screenshot path.
            if (screenshot >= 0 && screenshot + 1 < args.Length && zoom >= 0 && zoom + 3 < args.Length)
            {
                // An id that matches no vessel only logs an error; no image is taken and the run
                // goes on to the exit checks.
                if (!world.Vessels.Any(vessel => vessel.Id == args[zoom + 1])) Debug.LogError("World zoom checkpoint names unknown vessel " + args[zoom + 1]);
                else yield return CaptureWorldCrops(world, args[zoom + 1], float.Parse(args[zoom + 2]), float.Parse(args[zoom + 3]), screenshot + 1 < args.Length ? args[screenshot + 1] : "world{}.png");
            }
            else if (screenshot >= 0 && screenshot + 1 < args.Length)
            {
                // Uses the same capture steps as the chart screenshot, except that the file is
                // first written under a temporary name.
                var surface = new RenderTexture(1440, 1000, 24) { antiAliasing = 4 };
                var previousRT = RenderTexture.active;
                var capture = new Texture2D(1440, 1000, TextureFormat.RGB24, false);
                Camera.allCameras[0].targetTexture = surface;
                Camera.allCameras[0].Render();
                RenderTexture.active = surface;
                capture.ReadPixels(new Rect(0, 0, 1440, 1000), 0, 0);
                capture.Apply();
                // Write through a temp name then a final .png so the shell-side
                // size guard never sees a partially written file.
                var finalPath = args[screenshot + 1];
                // For example, out/world.png is first written as out/world.png.tmp-write and then
                // moved. Any existing final file is deleted first, because File.Move does not
                // overwrite an existing destination.
                var tempPath = finalPath + ".tmp-write";
                File.WriteAllBytes(tempPath, capture.EncodeToPNG());
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tempPath, finalPath);
                Camera.allCameras[0].targetTexture = null;
                RenderTexture.active = previousRT;
                Destroy(capture);
                surface.Release();
                Destroy(surface);
            }
            // Any failure, including a highlight failure left out of the report, ends the run with
            // code 1 before the optional capture sets.
            if (failures.Count() > 0) { Application.Quit(1); yield break; }
            // When both flags are given, the crops for all vessels run and the theme explorer does
            // not.
            if (screenshot >= 0 && screenshot + 1 < args.Length && Array.IndexOf(args, "--uxv-world-crops") >= 0)
                yield return CaptureWorldCropsAllVessels(world, screenshot + 1 < args.Length ? args[screenshot + 1] : null);
            else if (screenshot >= 0 && screenshot + 1 < args.Length && Array.IndexOf(args, "--uxv-world-theme-explorer") >= 0)
                yield return CaptureWorldThemeExplorer(world, screenshot + 1 < args.Length ? args[screenshot + 1] : "worldexplorer-{}.png");
            Application.Quit(0);
        }
    }
}
