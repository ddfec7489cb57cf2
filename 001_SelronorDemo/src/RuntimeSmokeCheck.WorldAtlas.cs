/*
 * Drives a scripted batch check of the world atlas and multi-viewport rig, then quits the process.
 * After startup settles it checks tile streaming, switches to four viewports and tests top-down
 * and north-up orientation, detaching, resynchronizing, mouse panning, toolbar hit testing, AIS
 * course-up rules and split resizing. Each condition goes through Require, which receives the
 * shared checks counter by reference. The value after --uxv-screenshot sets the first image path
 * and the folder for later captures. The value after --uxv-report receives a JSON summary just
 * before Application.Quit(0).
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>
    /// Batch-mode verification for the viewport rig validates persistence, automatic restoration,
    /// route drawing and a mixed multi-chart view, then terminates the process.
    /// </summary>
    public sealed partial class RuntimeSmokeCheck : MonoBehaviour
    {
        IEnumerator Run(WorldAtlasDemo world)
        {
            var arguments = Environment.GetCommandLineArgs();
            int reportArgument = Array.IndexOf(arguments, "--uxv-report");
            int screenshotArgument = Array.IndexOf(arguments, "--uxv-screenshot");
            // Real time is used so the waits hold regardless of Time.timeScale; 12 seconds gives
            // coast tiles time to stream before the tile count is checked.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (Time.realtimeSinceStartup < deadline) yield return null;

            int checks = 0;
            Require(runtimeErrors == 0, "startup has no runtime errors", ref checks);
            Require(world.LoadedTiles > 300, "worldwide coast tiles streamed", ref checks);
            // The first camera is captured before quad mode adds more cameras, and it later serves
            // as the key for MapViewportRig.Cameras.
            var camera = Camera.allCameras[0];
            if (screenshotArgument >= 0) SaveMapImage(camera, arguments[screenshotArgument + 1]);
            var rig = MapViewportRig.Current;

            world.Focus(60.45, 26.94, 250000f);
            rig.SetQuad(true);
            deadline = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < deadline) yield return null;
            Require(Camera.allCamerasCount == 4, "four cameras render shared scene", ref checks);
            // Focusing on a 250000-unit view must release most world tiles, so the count has to
            // fall from over 300 to under 100.
            Require(world.LoadedTiles < 100, "offscreen world tiles released", ref checks);

            var siblings = MapViewportRig.Cameras(camera);
            var topRadius = new float[4];
            var angles = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                // Camera-to-pivot distance is stored as each viewport's zoom before any
                // reorientation, so that synchronization can later be checked against it.
                topRadius[i] = Vector3.Distance(siblings[i].transform.position, SurfaceCamera.Pivot(rig.Centre(i)));
                angles[i] = rig.Angles(i);
                rig.TopDown(i);
            }
            // One frame lets the rig apply TopDown to the camera transforms before they are read.
            yield return null;
            for (int i = 0; i < 4; i++)
            {
                Require(Mathf.Abs(rig.Angles(i).x - 90f) < .001f &&
                        Mathf.Abs(Mathf.DeltaAngle(rig.Angles(i).y, angles[i].y)) < .001f,
                    "top down preserves each heading", ref checks);
                // A dot product above 0.99999 with world down allows only a tiny angle off
                // vertical.
                Require(Vector3.Dot(siblings[i].transform.forward, Vector3.down) > .99999f,
                    "camera looks vertically down", ref checks);
            }
            rig.NorthUp(1);
            yield return null;
            // At 90° tilt only a zero yaw and a camera up vector along world +Z count as north up.
            Require(Mathf.Abs(rig.Angles(1).y) < .001f && Vector3.Dot(siblings[1].transform.up, Vector3.forward) > .999f,
                "north remains up at vertical tilt", ref checks);

            // Marking the primary camera as navigated before refocusing is what detaches viewport
            // 0 and leaves the other three linked.
            rig.Navigated(camera, true);
            world.Focus(61.0, 25.0, 250000f);
            yield return null;
            Require(!rig.IsLinked(0) && rig.IsLinked(1) && rig.IsLinked(2) && rig.IsLinked(3),
                "only moved viewport detaches", ref checks);
            // The focus moved from 26.94 to 25.0 longitude, so the centres must now be more than
            // 100 units apart.
            Require((rig.Centre(0) - rig.Centre(1)).sqrMagnitude > 10000f, "detached centre is independent", ref checks);
            rig.SynchronizeAll(0);
            yield return null;
            for (int i = 0; i < 4; i++)
            {
                Require(rig.IsLinked(i) && (rig.Centre(i) - rig.Centre(0)).sqrMagnitude < .01f,
                    "all viewports share selected centre", ref checks);
                // The tolerance is 0.1% of the stored radius; for example, a 250000 radius allows
                // a difference of up to 250.
                Require(Mathf.Abs(Vector3.Distance(siblings[i].transform.position, SurfaceCamera.Pivot(rig.Centre(i))) - topRadius[i]) <
                        topRadius[i] * .001f, "synchronization preserves zoom", ref checks);
            }

            var panner = new MapMouseNavigation();
            float rotation = 0f, tilt = 90f, offset = 1f;
            var pointer = new MapMouseNavigation.Pointer
            {
                Position = siblings[2].pixelRect.center,
                Focused = true,
                PanPressed = true,
                PanHeld = true
            };
            // The first Apply call registers the press at the viewport centre. The second call
            // moves the pointer by (20, 10) pixels with the button held, and that drag must
            // produce an offset over one unit.
            panner.Apply(siblings[2], rig.Centre(2), pointer, false, ref rotation, ref tilt, ref offset, .001f, 1000f, 90f);
            pointer.PanPressed = false;
            pointer.Position += new Vector2(20f, 10f);
            panner.Apply(siblings[2], rig.Centre(2), pointer, false, ref rotation, ref tilt, ref offset, .001f, 1000f, 90f);
            Require(panner.Offset.sqrMagnitude > 1f && !rig.IsLinked(2) &&
                    rig.IsLinked(0) && rig.IsLinked(1) && rig.IsLinked(3),
                "actual mouse pan detaches only its viewport", ref checks);
            rig.Join(2);
            Require(rig.IsLinked(2), "secondary rejoins shared centre", ref checks);
            // This point lies 20 pixels inside the top-right corner of viewport 3, where map input
            // must be blocked.
            Require(MapViewportRig.OverControls(new Vector2(siblings[3].pixelRect.xMax - 20f, siblings[3].pixelRect.yMax - 20f)),
                "toolbar blocks map input", ref checks);

            var traffic = FindAnyObjectByType<AisTrafficLayer>();
            // Network updates are switched off so the hand-made positions below are the only
            // traffic the rig sees.
            traffic.NetworkEnabled = false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Here the position is current, course is 90 and heading is 270, so course up must
            // turn the view to 90 and not 270.
            traffic.Traffic.UpdatePosition(999999901, 61, 25, now, now, 10, 90, 270, 0);
            traffic.Select(999999901);
            Require(rig.EnableCourseUp(3), "fresh selected AIS enables course up", ref checks);
            yield return null;
            Require(Mathf.Abs(Mathf.DeltaAngle(rig.Angles(3).y, 90f)) < .1f,
                "course up uses COG instead of opposite heading", ref checks);
            rig.NorthUp(3);
            // A timestamp 600000 ms (ten minutes) old must stop course up even though course is
            // known.
            traffic.Traffic.UpdatePosition(999999902, 61, 25, now - 600000, now, 10, 180, 0, 0);
            traffic.Select(999999902);
            Require(!rig.EnableCourseUp(3), "old position cannot enable course up", ref checks);
            // A NaN course with a valid heading must still refuse course up.
            traffic.Traffic.UpdatePosition(999999903, 61, 25, now, now, 10, double.NaN, 180, 0);
            traffic.Select(999999903);
            Require(!rig.EnableCourseUp(3), "heading alone cannot replace missing COG", ref checks);
            traffic.Select(0);
            if (screenshotArgument >= 0)
                SaveWorkspaceImage(MapViewportRig.Cameras(camera),
                    Path.Combine(Path.GetDirectoryName(arguments[screenshotArgument + 1]),
                        "world-four-view.png"));

            if (screenshotArgument >= 0)
            {
                ScreenCapture.CaptureScreenshot(Path.Combine(
                    Path.GetDirectoryName(arguments[screenshotArgument + 1]),
                    "quad-controls-ui.png"));
                yield return new WaitForEndOfFrame();
                yield return new WaitForSecondsRealtime(.3f);
            }
            // A split of (1, 1) pushes the divider into a corner and leaves a single camera, while
            // (0.5, 0.5) brings the four-way layout back.
            rig.Split = Vector2.one;
            yield return null;
            Require(Camera.allCamerasCount == 1, "corner maximizes one viewport", ref checks);
            rig.Split = new Vector2(0.5f, 0.5f);
            yield return null;
            Require(Camera.allCamerasCount == 4, "split restores four viewports", ref checks);

            rig.SetQuad(false);
            yield return null;
            Require(Camera.allCamerasCount == 1, "single view restored", ref checks);
            Require(runtimeErrors == 0, "quad rendering has no runtime errors", ref checks);
            // The report holds the checks count as "passed", along with the error count and the
            // current tile count.
            if (reportArgument >= 0)
                File.WriteAllText(arguments[reportArgument + 1],
                    "{\"passed\":" + checks + ",\"runtimeErrors\":" + runtimeErrors +
                    ",\"worldTiles\":" + world.LoadedTiles + "}");
            Application.Quit(0);
        }
    }
}
