/*
 * Renders one reference sheet of chart aid symbols to a PNG through the same Draw mapper and the
 * FairwayPresentation annotations. It builds 25 synthetic features, covering the nine navigation
 * kinds and then lights, buoys, beacons, leading marks and edge markers. They are laid out on a
 * 5-column grid. Each feature gets its glyph fan, a text label underneath and, when EdgeDistance
 * finds one, a distance annotation. Everything lives on layer 31 under one root object, is drawn
 * by a hidden orthographic camera into a 1600×1100 texture, read back, saved, and then destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
/// <summary>Renders a sheet of aid kinds through the production mapper and chart annotations.</summary>
public static class ChartAidSymbolPreview {
    public static void Write(string path) {
        var root = new GameObject("Chart symbol verification sheet"); root.layer = 31;
        var camera = root.AddComponent<Camera>(); camera.enabled = false;
        // 1.4545455 is 1600 / 1100, the target's aspect. A half-height of 550 gives a half-width
        // of about 800, which holds the ±640 grid and the labels below it.
        camera.orthographic = true; camera.orthographicSize = 550; camera.aspect = 1.4545455f;
        camera.transform.position = new Vector3(0, 0, -10);
        camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(1, .98f, .88f);
        // int.MinValue sets only bit 31, so the camera sees only layer 31.
        camera.cullingMask = int.MinValue;
        var features = new List<WaterwayFeature>();
        string[] names = { "Vasen", "Oikea", "Pohjoinen", "Etelä", "Länsi", "Itä", "Karimerkki", "Turvavesimerkki", "Erikoismerkki" };
        // The nine named entries get navigationKind 1 through 9, in the order of the names array.
        for (int i = 0; i < 9; i++) features.Add(new WaterwayFeature { name = names[i], type = "Viitta", navigationKind = i + 1 });
        // This light is shared by two features, the one on the next line and Viittapoiju.
        var light = new MarineLight { signature = "Fl (3) 15 s", sectors = new[] { new LightSector { colour = "v", fullCircle = true } } };
        features.Add(new WaterwayFeature { name = "Merimajakka + Racon", type = "Merimajakka", light = true, lights = new[] { light }, attributes = "\"tutkamajakoiden_tiedot\": \"Racon\"" });
        features.Add(new WaterwayFeature { name = "Sektoriloisto WRG", type = "Sektoriloisto", light = true, lights = new[] { new MarineLight { sectors = new[] {
            new LightSector { colour = "p" }, new LightSector { colour = "v" }, new LightSector { colour = "vi" } } } } });
        features.Add(new WaterwayFeature { name = "Poijuviitta (S-57 spar)", type = "Poiju", buoyShape = 5, navigationKind = 1, light = true, lights = new[] { new MarineLight { sectors = new[] { new LightSector { colour = "p" } } } } });
        features.Add(new WaterwayFeature { name = "Tutkamerkki", type = "Tutkamerkki" });
        features.Add(new WaterwayFeature { name = "Tunnusmajakka", type = "Tunnusmajakka" });
        features.Add(new WaterwayFeature { name = "Kummeli", type = "Kummeli" });
        features.Add(new WaterwayFeature { name = "Jääpoiju", type = "Poiju", buoyShape = 8, navigationKind = 2, light = true,
            lights = new[] { new MarineLight { sectors = new[] { new LightSector { colour = "vi" } } } } });
        features.Add(new WaterwayFeature { name = "Viittapoiju", type = "Viitta", navigationKind = 4, light = true, lights = new[] { light } });
        features.Add(new WaterwayFeature { name = "Linjamerkki • suorakaide", type = "Linjamerkki", daymark = "Muoto: Suorakaide" });
        features.Add(new WaterwayFeature { name = "Linjamerkki • kolmio", type = "Linjamerkki", daymark = "Muoto: Kolmiomainen" });
        features.Add(new WaterwayFeature { name = "S-57 pallopoiju", type = "Poiju", buoyShape = 3, navigationKind = 8 });
        // These attributes are plain sentences rather than JSON, and EdgeDistance turns them into
        // the annotation text.
        features.Add(new WaterwayFeature { name = "Reunamerkki • itä", type = "Reunamerkki", navigationKind = 6, attributes = "Distance to fairway edge 10 m." });
        features.Add(new WaterwayFeature { name = "Reunamerkki • vasen", type = "Reunamerkki", navigationKind = 1, attributes = "Distance to fairway edge 25 m." });
        features.Add(new WaterwayFeature { name = "Reunamerkki • oikea", type = "Reunamerkki", navigationKind = 2, attributes = "Distance to fairway edge 50 m." });
        features.Add(new WaterwayFeature { name = "Muoviputkiviitta", type = "Viitta", navigationKind = 6 });
        features.Add(new WaterwayFeature { name = "Poiju • muoto tuntematon", type = "Poiju", navigationKind = 2 });
        var vertices = new List<Vector3>(); var offsets = new List<Vector2>(); var colors = new List<Color>(); var indices = new List<int>();
        var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        // The presentation is attached to the same root and camera, so its annotations render in
        // this sheet.
        var map = root.AddComponent<FairwayPresentation>(); map.Initialize(camera, default);
        // Column is i % 5 and row is i / 5. For i = 7 that gives x = -640 + 2·320 = 0 and y = 420
        // − 210 = 210.
        for (int i = 0; i < features.Count; i++) { var anchor = new Vector3(-640 + i % 5 * 320, 420 - i / 5 * 210, 0);
            string distance = ChartAidSymbols.EdgeDistance(features[i].attributes);
            // The annotation is added only when EdgeDistance returns text, which happens for the
            // three edge markers here.
            if (distance.Length > 0) map.AddChartAnnotation(root, anchor, Vector3.zero, distance, ChartAidSymbols.Ink, float.MaxValue, true, false, new Vector2(30, 45));
            ChartAidSymbols.Draw(features[i], "marks", (p, c) => { int centre = vertices.Count;
                // Offsets are scaled by 4 so the glyphs read at sheet scale; the fan construction
                // matches ChartAidLayer.Add.
                vertices.Add(anchor); offsets.Add(p.Aggregate(Vector2.zero, (a, b) => a + b) / p.Length * 4); colors.Add(c);
                foreach (var v in p) { vertices.Add(anchor); offsets.Add(v * 4); colors.Add(c); }
                for (int k = 0; k < p.Length; k++) indices.AddRange(new[] { centre, centre + 1 + k, centre + 1 + (k + 1) % p.Length }); });
            // Labels sit 85 units below their anchor, on layer 31 so the camera sees them.
            var text = new GameObject("Symbol label") { layer = 31 }; text.transform.SetParent(root.transform, false);
            text.transform.position = anchor + new Vector3(0, -85, 0); var label = text.AddComponent<TextMesh>();
            label.font = font; label.text = features[i].name; label.color = ChartAidSymbols.Ink; label.anchor = TextAnchor.MiddleCenter;
            label.characterSize = 5.5f; label.fontSize = 40; text.GetComponent<MeshRenderer>().sharedMaterial = font.material; }
        var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices.ToArray(), uv = offsets.ToArray(), colors = colors.ToArray(), triangles = indices.ToArray() };
        mesh.RecalculateBounds();
        // All glyph vertices lie on anchor points, so the bounds are expanded to cover the offset
        // shapes.
        var contentBounds = mesh.bounds; contentBounds.Expand(200); mesh.bounds = contentBounds;
        var symbols = new GameObject("Glyphs") { layer = 31 }; symbols.transform.SetParent(root.transform, false); symbols.transform.position = Vector3.zero;
        symbols.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = new Material(Shader.Find("MireVia/Waterway symbols")); symbols.AddComponent<MeshRenderer>().sharedMaterial = material;
        var target = new RenderTexture(1600, 1100, 24) { antiAliasing = 4 }; var previous = RenderTexture.active;
        // The annotations are built and refreshed before the single render, and the target is then
        // made active so ReadPixels reads the result.
        camera.targetTexture = target; map.Build(); map.RefreshLabels(); camera.Render(); RenderTexture.active = target;
        var image = new Texture2D(1600, 1100, TextureFormat.RGB24, false); image.ReadPixels(new Rect(0, 0, 1600, 1100), 0, 0); image.Apply();
        // Destroy is deferred to the end of the frame, and destroying the root also removes the
        // camera, the labels and the glyph object.
        File.WriteAllBytes(path, image.EncodeToPNG()); camera.targetTexture = null; RenderTexture.active = previous; target.Release(); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(mesh); UnityEngine.Object.Destroy(material); UnityEngine.Object.Destroy(root);
    }
}
}
