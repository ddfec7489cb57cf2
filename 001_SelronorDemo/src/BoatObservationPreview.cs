/*
 * Builds a throwaway scene with four lit fixtures 2000 m from a sea position and enters
 * BoatObservation from a disabled map camera. It renders three preview times into an off-screen
 * texture, saves each frame as a PNG, and tests the brightness around each fixture's projected
 * point. Afterwards it exits observation and checks that the map camera is enabled again with its
 * pose unchanged. Any failed check throws, so the JSON pass count is written only when everything
 * passes; the finally block frees every created object either way.
 */
using System;
using System.Linq;
using System.IO;
using UnityEngine;

namespace Selronor.Demo
{
public static class BoatObservationPreview
{
    public static void Write(string prefix)
    {
        var sea = new Selronor.Core.GeoPosition(60, 27);
        var root = new GameObject("Observation rendering fixtures");
        var mapObject = new GameObject("Fixture map camera");
        var mapCamera = mapObject.AddComponent<Camera>();
        // The map camera starts disabled, and the check after the loop expects Exit to leave it
        // enabled.
        mapCamera.enabled = false;
        mapCamera.transform.position = new Vector3(20, 600, 50);
        mapCamera.transform.rotation = Quaternion.Euler(55, -25, 0);
        // The pose is captured here so it can be compared after Exit.
        var mapPosition = mapCamera.transform.position; var mapRotation = mapCamera.transform.rotation;
        var features = new WaterwayFeature[4]; var points = new Vector3[4];
        // For i = 0..3 the bearings are -12, -4, 4 and 12 degrees, which fans the fixtures across
        // the view at the same 2000 m range.
        for (int i = 0; i < 4; i++) { double bearing = -12 + i * 8; var position = Selronor.Core.OpenCpnGeodesy.Travel(sea, 2000, bearing);
            // The sample height is the light's 20 m water height minus LightVisibility.Drop at
            // 2000 m, so Bright looks where the lowered light should appear.
            var p = Selronor.Core.AisTraffic.Project(sea, position); points[i] = new Vector3((float)p.X, 20 - (float)LightVisibility.Drop(2000), (float)p.Z);
            // Fixtures 0 and 3 are fixed; 1 and 2 have a 4 s period. The checks expect fixture 1
            // lit only at time 0, and fixture 2 lit at 0 and 0.75 but dark at 3.5.
            var light = new MarineLight { id = "fixture-" + i, hasWaterHeight = true, heightWater = 20, hasOpticalRange = true, opticalRange = 10,
                alwaysOn = i == 0 || i == 3, rhythmKnown = i == 1 || i == 2, period = 4, phases = i == 1 ? new[] {.5f, 3.5f} : new[] {3f, 1f},
                sectors = new[] { new LightSector { fullCircle = true, colour = i == 1 ? "p" : i == 2 ? "vi" : "v" } } };
            features[i] = new WaterwayFeature { points = new[] { new WaterwayPoint { lat = position.Latitude, lon = position.Longitude } }, lights = new[] { light } }; }
        var observation = root.AddComponent<BoatObservation>();
        observation.Initialize(mapCamera, sea, new WaterwayBundle { layers = new[] { new WaterwayDataset { features = features } } });
        observation.Enter(Vector3.zero, 0);
        // The aspect is set after Enter to match the 1440×1000 target (1440 / 1000 = 1.44).
        observation.View.aspect = 1.44f;
        // The cube spans y 0 to 240 and sits halfway to fixture 3, so it stands between the view
        // and that light; fixture 3 must read dark in every frame even though it is always on.
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube); box.layer = 30;
        box.transform.position = new Vector3(points[3].x / 2, 120, points[3].z / 2); box.transform.localScale = new Vector3(100, 240, 100);
        var boxMaterial = new Material(Shader.Find("Unlit/Color")) { color = new Color(.18f, .28f, .2f) };
        box.GetComponent<Renderer>().sharedMaterial = boxMaterial;
        // Each passing check is counted, and the count goes into the result JSON.
        int checks = 0; void Check(bool ok, string name) { if (!ok) throw new Exception("Observation render: " + name); checks++; }
        // Projects the fixture's point to the screen and returns the largest colour component in a
        // 9×9 pixel window around it, clamped to the image edges.
        float Bright(Texture2D texture, int index) { var sp = observation.View.WorldToScreenPoint(points[index]); float brightest = 0;
            for (int x = -4; x <= 4; x++) for (int y = -4; y <= 4; y++) brightest = Mathf.Max(brightest, texture.GetPixel(Mathf.Clamp((int)sp.x + y, 0, 1439), Mathf.Clamp((int)sp.y + x, 0, 999)).maxColorComponent);
            return brightest; }
        // The depth buffer lets the cube hide the light behind it.
        var target = new RenderTexture(1440, 1000, 24) { antiAliasing = 4 };
        observation.View.targetTexture = target;
        // The frames sample times 0, 0.75 and 3.5 s.
        try { for (int frame = 0; frame < 3; frame++) { observation.PreviewTime = frame == 0 ? 0 : frame == 1 ? 0.75 : 3.5;
            // The camera and lights are refreshed before each render so the frame shows the new
            // preview time.
            observation.ApplyCamera(); observation.RefreshLights(true);
            // The view renders into the target, and the target is then made active so ReadPixels
            // reads from it; the earlier active texture is restored after the PNG is written.
            var previousTarget = RenderTexture.active; observation.View.Render(); RenderTexture.active = target;
            var image = new Texture2D(1440, 1000, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 1440, 1000), 0, 0); image.Apply();
            File.WriteAllBytes(prefix + "-" + frame + ".png", image.EncodeToPNG()); RenderTexture.active = previousTarget;
            // The bright threshold is 0.4 and the dark threshold is 0.1, so a dim partial flash
            // fails both ways.
            Check(Bright(image, 0) > .4f, "fixed light remains on frame " + frame);
            Check(frame == 0 ? Bright(image, 1) > .4f : Bright(image, 1) < .1f, "flashing red fully dark outside flash frame " + frame);
            Check(frame < 2 ? Bright(image, 2) > .4f : Bright(image, 2) < .1f, "occulting green off during eclipse frame " + frame);
            Check(Bright(image, 3) < .1f, "opaque structure hides light frame " + frame);
            // Each frame's readback texture is destroyed at once, so the three frames do not
            // accumulate.
            UnityEngine.Object.DestroyImmediate(image); }
        observation.Exit(); Check(mapCamera.enabled && !observation.View.enabled, "map camera restored");
        Check(mapCamera.transform.position == mapPosition && mapCamera.transform.rotation == mapRotation, "map pose unchanged");
        File.WriteAllText(prefix + "-render-result.json", "{\"passed\":" + checks + ",\"fixtures\":true}"); }
        finally { observation.View.targetTexture = null; target.Release(); foreach (var value in new UnityEngine.Object[] {
            root, mapObject, box, boxMaterial, target })
                UnityEngine.Object.DestroyImmediate(value);
        } }
}
}
