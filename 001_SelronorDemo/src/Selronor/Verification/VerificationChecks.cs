/*
 * Runs three self-contained verification suites for the map demo: mouse camera navigation with its
 * compass, chart hover hit-testing, and placement of roads and buildings on land. Each Run defines
 * a local Check that throws an exception naming the failed expectation and otherwise counts a
 * pass, then returns that count. The camera and hover suites build disabled cameras on temporary
 * GameObjects and destroy them in finally blocks, so a failed check leaves no scene objects
 * behind. Checks within a suite depend on order: later steps reuse the pointer, camera pose and
 * control state left by earlier ones.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Selronor;
using Selronor.Demo;

namespace Selronor.Verification {
public static class CameraNavigationChecks
{
    public static int Run() {
        int checks = 0;
        void Check(bool condition, string name) {
            if (!condition) throw new Exception("Camera check failed: " + name);
            checks++;
        }
        GameObject cameraObject = new GameObject("Mouse navigation test camera");
        try {
            var camera = cameraObject.AddComponent<Camera>();
            // A disabled camera does not render, and the fixed 1000x600 pixel rect with a 60
            // degree field of view makes every screen-to-world conversion below repeatable.
            camera.enabled = false;
            camera.pixelRect = new Rect(0, 0, 1000, 600);
            camera.fieldOfView = 60f;
            var controls = new MapMouseNavigation();
            var center = new Vector3(100f, 0f, 100f);
            float yaw = 0f, pitch = 50f, zoom = 300f;
            // Pose runs first so the camera is placed before the first Ground call; Ground casts
            // the screen ray onto the y=0 plane and returns the hit point, ignoring Raycast's
            // result.
            Pose(); Vector3 Ground(Vector2 position) {
                Ray ray = camera.ScreenPointToRay(position);
                new Plane(Vector3.up, Vector3.zero).Raycast(ray, out var distance);
                return ray.GetPoint(distance);
            }
            // Places the camera zoom units back from the focus, rotated by pitch and yaw. With
            // pitch 50, yaw 0, zoom 300 and no offset the camera sits near (100, 229.8, -92.8)
            // looking at (100, 0, 100).
            void Pose() {
                Vector3 focus = center + controls.Offset;
                camera.transform.position = focus + Quaternion.Euler(pitch, yaw, 0f) * new Vector3(0f, 0f, -zoom);
                camera.transform.LookAt(focus);
            }
            // The trailing arguments are the bounds the later checks rely on: zoom clamps to 25
            // and 1000, and pitch to 89.
            void Apply(MapMouseNavigation.Pointer frame, bool overPanel=false) =>
                controls.Apply(camera, center + controls.Offset, frame, overPanel,
                    ref yaw, ref pitch, ref zoom, 25f, 1000f, 89f);

            var drag = new MapMouseNavigation.Pointer {
                Position = new Vector2(350f, 240f), Focused = true, PanPressed = true, PanHeld = true
            };
            // The ground point under the cursor is sampled before the press so the later drag can
            // be compared against what was grabbed.
            Vector3 target = Ground(drag.Position);
            Apply(drag);
            Check(controls.Offset == Vector3.zero, "grabbing does not jump the map");
            drag.PanPressed = false;
            drag.Position = new Vector2(420f, 270f);
            Apply(drag);
            // Apply changes only the offset; without re-posing, Ground would still use the old
            // camera transform and the anchor error would be meaningless.
            Pose();
            float anchorError = Vector3.Distance(target, Ground(drag.Position));
            Check(anchorError < 0.01f && controls.Offset.y == 0f,
                "panning keeps the grabbed map point under the cursor: error=" + anchorError);

            drag.PanHeld = false;
            drag.Scroll = 1f;
            float before = zoom;
            // Passing true marks the pointer as over the settings panel, so the wheel must leave
            // zoom untouched.
            Apply(drag, true);
            Check(zoom == before, "scrolling settings does not zoom map");
            drag.Scroll = 0f;

            // The press begins over the panel, and the following move off the panel must still not
            // pan the map.
            drag.PanHeld = drag.PanPressed = true;
            Vector3 offset = controls.Offset;
            Apply(drag, true);
            drag.PanPressed = false;
            drag.Position += new Vector2(50f, 50f);
            Apply(drag);
            Check(controls.Offset == offset, "drag started on settings cannot become map pan");
            drag.PanHeld = false;

            drag.Scroll = 1f;
            // Comparing against before is valid because the blocked scroll above left zoom at its
            // earlier value.
            target = Ground(drag.Position);
            Apply(drag);
            Pose();
            Check(zoom < before && Vector3.Distance(target, Ground(drag.Position)) < 0.01f,
                "wheel zoom preserves cursor's map anchor");
            // A huge inward scroll must stop at 25; that result is captured before the outward
            // scroll overwrites zoom with the far limit.
            drag.Scroll = 100f; Apply(drag); bool nearLimit = zoom == 25f; Pose();
            drag.Scroll = -100f; Apply(drag); Pose();
            Check(nearLimit && zoom == 1000f, "zoom respects near and far limits");
            drag.Scroll = 0f;

            drag.OrbitHeld = drag.OrbitPressed = true;
            Apply(drag);
            drag.OrbitPressed = false;
            // A large horizontal move turns yaw far enough to test wrapping into [-180, 180),
            // while the upward move pins pitch at 89.
            drag.Position += new Vector2(1400f, -1000f);
            Apply(drag);
            Check(yaw >= -180f && yaw < 180f && yaw != 0f && pitch == 89f,
                "orbit wraps heading and limits vertical tilt");
            // An unfocused frame cancels the orbit; OrbitHeld stays true afterwards, but without a
            // new OrbitPressed the jump to (0,0) must not turn the camera.
            drag.Focused = false;
            Apply(drag);
            drag.Focused = true;
            drag.Position = Vector2.zero;
            float cancelledYaw = yaw;
            Apply(drag);
            Check(yaw == cancelledYaw, "losing focus cancels a drag without recapture");
            controls.Reset();
            Check(controls.Offset == Vector3.zero, "reset recenters map");

            // The panel rect uses GUI coordinates measured from the top, so screen (20, 580)
            // becomes y=20 inside the rect, while x=600 lies past its right edge at 402.
            Check(MapMouseNavigation.OverPanel(new Vector2(20f, 580f),
                new Rect(12f, 12f, 390f, 576f), 600f) &&
                !MapMouseNavigation.OverPanel(new Vector2(600f, 580f),
                    new Rect(12f, 12f, 390f, 576f), 600f), "GUI hit testing converts screen Y correctly");
            // With heading 0, bearing 0 must map to Vector2.down, 90 to right, 180 to up and 270
            // to left.
            Check(Vector2.Distance(MapCompass.Direction(0f,0f), Vector2.down) < 0.001f &&
                  Vector2.Distance(MapCompass.Direction(90f,0f), Vector2.right) < 0.001f &&
                  Vector2.Distance(MapCompass.Direction(180f,0f), Vector2.up) < 0.001f &&
                  Vector2.Distance(MapCompass.Direction(270f,0f), Vector2.left) < 0.001f,
                "compass shows north east south west in north-up view");
            // Yawing the camera 90 degrees must read back as a heading of 90 and rotate north to
            // the left.
            camera.transform.rotation = Quaternion.Euler(55f, 90f, 0f);
            Check(Mathf.Abs(MapCompass.Heading(camera) - 90f) < 0.001f &&
                  Vector2.Distance(MapCompass.Direction(0f,90f), Vector2.left) < 0.001f &&
                  Vector2.Distance(MapCompass.Direction(90f,90f), Vector2.down) < 0.001f,
                "compass follows actual camera rotation with north left when looking east");
            return checks;
        } finally { UnityEngine.Object.DestroyImmediate(cameraObject); }
    }
}

public static class ChartHoverChecks
{
    public static int Run() {
        int checks = 0;
        void Check(bool condition, string name) {
            if (!condition) throw new Exception("Hover check failed: " + name);
            checks++;
        }
        var root = new GameObject("Chart hover test");
        try {
            var camera = root.AddComponent<Camera>();
            camera.enabled = false;
            // A straight-down orthographic view from y=20 with size 10 shows a 20-unit square, so
            // world x and z map directly onto screen position.
            camera.orthographic = true; camera.orthographicSize = 10f;
            camera.transform.position = new Vector3(0f, 20f, 0f);
            camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            var curveObject = new GameObject("Contour hover test");
            curveObject.transform.SetParent(root.transform);
            var line = curveObject.AddComponent<LineRenderer>();
            line.positionCount = 2;
            // The contour ribbon runs from x -5 to 5 at y -2, below the camera.
            line.SetPositions(new[] {new Vector3(-5, -2, 0), new Vector3(5, -2, 0)});
            // Path 0 points back to feature 1 through featureIndex, which is what the curve hit
            // must report.
            var data = new NoaaChartData {
                features = new[] {
                    new ChartFeature { kind = "SOUNDG", x = 6, z = 6, depth = 7.3f, hasDepth = true },
                    new ChartFeature { kind = "DEPCNT", depth = 2f, hasDepth = true }
                },
                paths = new[] { new ChartPath { kind = "DEPCNT", depth = 2f, featureIndex = 1 } }
            };
            var hovering = new ChartHoverIndex();
            // The final argument controls whether markers are indexed; it is later set to false
            // for the hidden-marker checks.
            hovering.Rebuild(camera, data, new[] {line}, true);
            Vector3 marker = camera.WorldToScreenPoint(new Vector3(6, 5, 6));
            Check(hovering.Find(marker, out var hit) && hit.Feature == 0 && hit.Path == -1,
                "marker resolves to its exact source object");
            Vector3 curve = camera.WorldToScreenPoint(new Vector3(0, -2, 0));
            Check(hovering.Find(curve, out hit) && hit.Feature == 1 && hit.Path == 0,
                "curve resolves to its source depth object");
            // Twenty pixels above the ribbon is too far to count as a hit.
            Check(!hovering.Find(curve + Vector3.up * 20f, out _), "distant pointer does not hit a curve");
            hovering.Rebuild(camera, data, new[] {line}, false);
            Check(!hovering.Find(marker, out _), "hidden markers are not hoverable");
            // With markers excluded and the line object inactive, nothing is left to index.
            curveObject.SetActive(false); hovering.Rebuild(camera, data, new[] {line}, false);
            Check(hovering.Count == 0, "hidden curves are not hoverable");
            curveObject.SetActive(true);
            // Moving the line to y=30 puts it above the camera at y=20, that is, behind it.
            line.SetPositions(new[] {new Vector3(-5, 30, 0), new Vector3(5, 30, 0)});
            hovering.Rebuild(camera, data, new[] {line}, false);
            Check(hovering.Count == 0, "geometry behind camera is excluded");
            // (15,3) lies past the (10,0) end, so its distance is measured to that endpoint:
            // sqrt(5*5 + 3*3) = sqrt(34).
            Check(Mathf.Abs(ChartHoverIndex.SegmentDistance(new Vector2(15, 3),
                    Vector2.zero, new Vector2(10, 0)) - Mathf.Sqrt(34)) < .001f,
                "line hit testing clamps to real endpoints");
            // A degenerate segment reduces to the distance to a single point: sqrt(3*3 + 4*4) = 5.
            Check(ChartHoverIndex.SegmentDistance(new Vector2(3,4), Vector2.zero, Vector2.zero) == 5f,
                "zero-length segment has finite point distance");
            return checks;
        } finally { UnityEngine.Object.DestroyImmediate(root); }
    }
}

public static class LandPlacementChecks {
    public static int Run() {
        int checks = 0;
        void Check(bool ok, string name) {
            if (!ok) throw new Exception("Land placement: " + name);
            checks++;
        }
        var vertices = new[] {
            new LandVertex{x=0,z=0,elevation=0}, new LandVertex{x=20,z=0,elevation=0},
            new LandVertex{x=20,z=20,elevation=0}, new LandVertex{x=0,z=20,elevation=0},
            new LandVertex{x=10,z=10,elevation=10}
        };
        // Four flat corners surround a central apex at elevation 10, joined in four triangles; the
        // exaggeration of 5 puts the sampled peak at 50.
        var surface = new LandSurfaceGeometry(vertices,
            new[] {0,4,1, 1,4,2, 2,4,3, 3,4,0}, 5f, referenceFloor:false);
        Check(surface.TryHeight(10,10,out float apex) &&
              apex == 50f, "display exaggeration sampled at real mesh peak");
        // x=-1 lies outside every triangle, so no height is reported.
        Check(!surface.TryHeight(-1f,10,out _), "unknown/outside terrain is not fabricated");
        // The path starts and ends beyond the land at elevation -100 and crosses the apex along
        // z=10.
        var path = new LandPath { points = new[] {
            new LandVertex{x=-2,z=10,elevation=-100}, new LandVertex{x=22,z=10,elevation=-100}
        }};
        var road = surface.Road(path, 4f);
        // The road must sit 0.18 above the exaggerated peak, which interpolating only between the
        // endpoint heights would never reach.
        Check(road.Vertices.Any(v => Mathf.Abs(v.y - 50f - .18f) < .001f),
            "long road crosses hill crest instead of joining endpoint heights");
        Check(road.Vertices.All(v => v.x >= -.001f && v.x <= 20.001f &&
            v.z >= -.001f && v.z <= 20.001f), "road width clipped to actual land coverage");
        // Interior mesh vertices alone is not enough for a smooth surface; evaluate every
        // ribbon triangle interior as the renderer will interpolate it.
        bool coveredTriangles = true;
        // Each triangle's centroid must stay at least 0.178 above the surface, just under the 0.18
        // road offset, to allow for float error.
        for(int i = 0; i < road.Triangles.Count; i += 3) {
            Vector3 candidate = road.Vertices[road.Triangles[i]];
            Vector3 candidate1 = road.Vertices[road.Triangles[i + 1]];
            Vector3 candidate2 = road.Vertices[road.Triangles[i + 2]];
            Vector3 center = (candidate + candidate1 + candidate2) / 3f;
            coveredTriangles &= surface.TryHeight(center.x, center.z, out float below) &&
                (center.y - below) >= .178f;
        }
        Check(coveredTriangles, "full-width road triangles remain above terrain, including their interiors");
        // The path and vertex arrays passed in must come back unchanged.
        Check(path.points[0].elevation == -100f && vertices[4].elevation == 10f,
            "placement cannot change source heights");

        // The footprint corners lie on the slopes, while the 50-unit apex lies inside the
        // footprint.
        var footprint = new[] { new Vector2(2,2), new Vector2(18,2),
                                new Vector2(18,18), new Vector2(2,18) };
        Check(surface.MaximumUnder(footprint) == 50f,
            "foundation considers an interior hill peak, not only footprint corners");
        // Vertices 0 to 3 are the ground ring and 4 to 7 the roof ring eight units higher; the
        // triangles reference only the roof.
        var building = new LandObject {
            height = 8,
            vertices = footprint.Select(p => new LandVertex{x=p.x,z=p.y,elevation=0})
                .Concat(footprint.Select(p => new LandVertex{x=p.x,z=p.y,elevation=8})).ToArray(),
            triangles = new[] { 4,6,5, 4,7,6 }
        };
        // With scale 5 the base sits at 50 + 0.18, and the roof at 50 + 8 * 5 + 0.18 = 90.18.
        var placed = surface.Building(building, scale:5f, out var skirt);
        Check(placed.Take(4).All(p => Mathf.Abs(p.y - 50f - .18f) < .001f),
            "building remains upright on a level terrain-clearing base");
        Check(placed.Skip(4).All(p => Mathf.Abs(p.y - 90f - .18f) < .001f),
            "building height preserved above foundation");
        // The skirt must reach more than one unit below the base and hold more than two triangles.
        Check(skirt.Vertices.Any(p => p.y < placed[0].y - 1f) && skirt.Triangles.Count > 6,
            "foundation skirt reaches the slope instead of leaving a floating building");
        return checks;
    }
}
}
