/*
 * Runs a player-build smoke check of a NOAA chart demo as a coroutine and reports the result
 * through the process exit code. Each Require overload throws when its claim fails; two of them
 * also add a passed check to a summary struct passed by ref. RunNoaaChecks verifies two charts in
 * turn, adds the counts from the camera and hover suites, and reloads the first chart.
 * Command-line flags can then ask for screenshots, a hover-text dump and a JSON report before the
 * player quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Selronor.Verification;

namespace Selronor.Demo
{
    public sealed partial class RuntimeSmokeCheck : MonoBehaviour
    {
        /// <summary>
        /// Adds one to the caller's checks count, since summary is passed by ref, but only when the
        /// claim holds; a failure throws with the claim's name.
        /// </summary>
        private void Require(bool passed, string name, ref NoaaValidationSummary summary)
        {
            if (!passed)
                throw new Exception("NOAA player verification failed: " + name);
            summary.checks++;
        }
        /// <summary>
        /// Works like the NOAA overload but for the unified summary, and unlike the two-argument
        /// overload it does not call Application.Quit before throwing.
        /// </summary>
        static void Require(bool passed, string name, ref UnifiedValidationSummary summary)
        {
            if (!passed)
                throw new Exception("AIS player: " + name);
            summary.checks++;
        }
        /// <summary>
        /// Throws with the claim on failure; callers count passes themselves. The player is told to
        /// quit with 1 first, since the suites that call this have no catch.
        /// </summary>
        static void Require(bool passed, string name)
        {
            if (passed) return;
            Application.Quit(1);
            throw new Exception("Player verification failed: " + name);
        }

        /// <summary>
        /// Runs both charts through VerifyChartScene, then the camera and hover checks, optional
        /// screenshots and the report. It quits with 1 on a failed check or a runtime error, and
        /// with 0 otherwise.
        /// </summary>
        IEnumerator RunNoaaChecks(NoaaChartDemo chart)
        {
            NoaaValidationSummary summary = new NoaaValidationSummary { chart = chart };
            // A false result ends the coroutine at once, skipping the report and every quit call
            // in this method.
            if (!VerifyChartScene("US5A1KFV", ref summary)) yield break;

            chart.LoadChart(1);
            // Five null yields let five frames pass between loading chart 1 and verifying it.
            for (int frame = 0; frame < 5; frame++) yield return null;

            if (!VerifyChartScene("US5A1KMJ", ref summary)) yield break;
            try
            {
                // An exception from either suite is logged below and ends the run with exit code
                // 1; a suite's count is added only after it returns.
                int cameraChecks = CameraNavigationChecks.Run();
                summary.checks += cameraChecks;
                Debug.Log("UXV30FLEET_CAMERA_PLAYER_CHECKS_OK " + cameraChecks);
                int hoverChecks = ChartHoverChecks.Run();
                summary.checks += hoverChecks;
                Debug.Log("UXV30FLEET_HOVER_PLAYER_CHECKS_OK " + hoverChecks);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                Application.Quit(1);
                yield break;
            }
            // Switches back to chart 0, so the screenshots are taken of the first chart.
            chart.LoadChart(0);
            for (int frame = 0; frame < 5; frame++) yield return null;
            string[] arguments = Environment.GetCommandLineArgs();
            // The output path is the argument after the flag; a flag given as the last argument is
            // ignored.
            int screenshotIndex = Array.IndexOf(arguments, "--uxv-screenshot");
            if (screenshotIndex >= 0 && screenshotIndex + 1 < arguments.Length)
            {
                Camera camera = Camera.main;
                if (camera == null)
                    camera = Camera.allCameras[0];
                if (Array.IndexOf(arguments, "--uxv-closeup") >= 0)
                {
                    // For width 400, height 300 and cellSize 2, closeSpan is 800, the focus is
                    // (400, -150, 240), and the camera sits 400 units back from it along the
                    // rotated view direction.
                    float closeSpan = (float)(Math.Max(chart.Data.width, chart.Data.height) * chart.Data.cellSize);
                    Vector3 focus = new Vector3((float)(chart.Data.width * chart.Data.cellSize * 0.5),
                        -150f, (float)(chart.Data.height * chart.Data.cellSize * 0.4));
                    camera.transform.position = focus +
                        Quaternion.Euler(35f, -25f, 0f) * new Vector3(0f, 0f, -closeSpan * 0.5f);
                    camera.transform.LookAt(focus);
                }
                if (Array.IndexOf(arguments, "--uxv-hover-preview") >= 0)
                {
                    List<Vector2> previewPoints = new List<Vector2>();
                    // Takes the midpoint of every tenth segment of DEPCNT paths with depths from 5
                    // to 100, placed 2 units above the scaled depth.
                    foreach (ChartPath path in chart.Data.paths.Where(p => p.kind == "DEPCNT" && p.depth >= 5f && p.depth <= 100f))
                        for (int i = 1; i < path.points.Length; i += 10)
                        {
                            ChartPoint a = path.points[i - 1];
                            ChartPoint b = path.points[i];
                            Vector3 screen = camera.WorldToScreenPoint(new Vector3((a.x + b.x) / 2f,
                                -path.depth * chart.DisplayHeightScale + 2f, (a.z + b.z) / 2f));
                            // Keeps only points in front of the near plane that fall inside the
                            // window x 410–1440, y 0–1000.
                            if (screen.z > camera.nearClipPlane && screen.x > 410f && screen.x < 1440f && screen.y > 0f && screen.y < 1000f)
                                previewPoints.Add(screen);
                        }
                    // Tries at most the 200 points nearest the centre of the pixel rect and stops
                    // at the first one that hovers a DEPCNT path; the .txt file gets whatever
                    // HoverText holds afterwards.
                    foreach (Vector2 point in previewPoints.OrderBy(p => (p - camera.pixelRect.center).sqrMagnitude).Take(200))
                    {
                        if (chart.InspectAt(point) && chart.HoveredPath >= 0 && chart.Data.paths[chart.HoveredPath].kind == "DEPCNT")
                            break;
                    }
                    File.WriteAllText(arguments[screenshotIndex + 1] + ".txt", chart.HoverText);
                }
                const int width = 1440, height = 1000;
                // Uses a fixed 1440×1000 target with a 24-bit depth buffer and 4× MSAA; the RGB24
                // image has no alpha channel.
                RenderTexture texture = new RenderTexture(width, height, 24) { antiAliasing = 4 };
                RenderTexture previous = RenderTexture.active;
                Texture2D image = new Texture2D(width, height, TextureFormat.RGB24, false);
                camera.targetTexture = texture;
                camera.Render();
                // ReadPixels copies from RenderTexture.active, so the target must be bound first;
                // previous keeps the old one so it can be restored afterwards.
                RenderTexture.active = texture;
                image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                image.Apply();
                File.WriteAllBytes(arguments[screenshotIndex + 1], image.EncodeToPNG());
                int transparentIndex = Array.IndexOf(arguments, "--uxv-transparent-screenshot");
                if (transparentIndex >= 0 && transparentIndex + 1 < arguments.Length)
                {
                    // Reuses the same texture and image, and turns the bottom back to opaque once
                    // this render is saved.
                    chart.SetBottomOpaque(false);
                    camera.Render();
                    RenderTexture.active = texture;
                    image.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                    image.Apply();
                    File.WriteAllBytes(arguments[transparentIndex + 1], image.EncodeToPNG());
                    chart.SetBottomOpaque(true);
                }
                // Unbinding the texture from the camera and restoring the old active target come
                // before the texture is released.
                camera.targetTexture = null;
                RenderTexture.active = previous;
                Destroy(image);
                texture.Release();
                Destroy(texture);
            }
            // Runtime errors fail the run after the screenshots but before the report is written.
            if (runtimeErrors != 0)
            {
                Application.Quit(1);
                yield break;
            }
            int reportIndex = Array.IndexOf(arguments, "--uxv-report");
            // With 42 checks and no errors this writes
            // {"passed":42,"runtimeErrors":0,"charts":2,"unity":"…"}; the charts count is a fixed
            // value.
            if (reportIndex >= 0 && reportIndex + 1 < arguments.Length)
                File.WriteAllText(arguments[reportIndex + 1],
                    "{\"passed\":" + summary.checks + ",\"runtimeErrors\":" + runtimeErrors +
                    ",\"charts\":2,\"unity\":\"" + Application.unityVersion + "\"}");
            Debug.Log("UXV30FLEET_NOAA_PLAYER_CHECKS_OK " + summary.checks);
            // Waiting for the end of the frame lets the screen capture hold a finished frame; it
            // is saved as navigation-route-ui.png in the same folder as the screenshot.
            yield return new WaitForEndOfFrame();
            if (screenshotIndex >= 0 && screenshotIndex + 1 < arguments.Length)
            {
                Texture2D routeImage = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(arguments[screenshotIndex + 1]), "navigation-route-ui.png"),
                    routeImage.EncodeToPNG());
                Destroy(routeImage);
            }
            Application.Quit(0);
        }
    }
    struct NoaaValidationSummary { public int checks; public NoaaChartDemo chart; }
    struct UnifiedValidationSummary { public int checks; }
    struct WorldValidationSummary { public int checks; }
}
