/*
 * Runs assertions against ChartAidSymbols and returns how many passed, throwing on the first
 * failure. It checks that FromEnc keeps source shape and lateral category without guessing, and
 * that EdgeDistance accepts only an explicit fairway-edge distance. It inspects Draw's polygon
 * callbacks for leading-beacon board outlines and for a generic buoy. Finally it maps every buoy
 * and beacon row in the bundled Kotka ENC resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
/// <summary>Source-derived mark assertions including real Kotka ENC rows.</summary>
public static class BuoyageChecks {
    public static int Run() {
        int checks = 0; void Check(bool ok, string name) { if (!ok) throw new Exception("Buoyage: " + name); checks++; }
        // Shapes 1 to 8 with category 1 must all yield navigationKind 1 and keep the shape number
        // unchanged.
        for (int shape = 1; shape <= 8; shape++) {
            var mark = ChartAidSymbols.FromEnc("BOYLAT", "source", "{\"CATLAM\":1,\"BOYSHP\":" + shape + "}");
            Check(mark.navigationKind == 1 && mark.buoyShape == shape, "source body shape retained " + shape); }
        // Category 3 must map to kind 1 and category 4 to kind 2.
        Check(ChartAidSymbols.FromEnc("BOYLAT", "", "{\"CATLAM\":3}").navigationKind == 1 && ChartAidSymbols.FromEnc("BOYLAT", "", "{\"CATLAM\":4}").navigationKind == 2, "preferred channel lateral categories retain correct hand");
        // Without attributes, both kind and shape stay 0.
        Check(ChartAidSymbols.FromEnc("BOYLAT", "", "{}").navigationKind == 0 && ChartAidSymbols.FromEnc("BOYLAT", "", "{}").buoyShape == 0, "unknown categories never guessed");
        // Only the "fairway edge" wording counts, and it comes back compact, as "53m".
        Check(ChartAidSymbols.EdgeDistance("{\"INFORM\":\"Distance to fairway edge 53 m.\"}") == "53m", "explicit source fairway-edge distance");
        Check(ChartAidSymbols.EdgeDistance("{\"INFORM\":\"Distance to fairway centre 53 m.\"}") == "", "centre distance must not become edge distance");
        var rect = new List<Vector2[]>(); var tri = new List<Vector2[]>();
        // Only Ink polygons are kept: four-point ones for the rectangle and three-point ones for
        // the triangle.
        ChartAidSymbols.Draw(new WaterwayFeature { type = "Linjamerkki", daymark = "Muoto: Suorakaide" }, "marks", (p, c) => { if (c == ChartAidSymbols.Ink && p.Length == 4) rect.Add(p); });
        ChartAidSymbols.Draw(new WaterwayFeature { type = "Linjamerkki", daymark = "Muoto: Kolmiomainen" }, "marks", (p, c) => { if (c == ChartAidSymbols.Ink && p.Length == 3) tri.Add(p); });
        // At least one ink quad must span exactly y 9 to 15.
        Check(rect.Any(p => p.Min(v => v.y) == 9 && p.Max(v => v.y) == 15), "rectangular leading beacon board");
        Check(tri.Count == 1, "triangular leading beacon board");
        var unspecified = new List<Vector2[]>(); ChartAidSymbols.Draw(new WaterwayFeature { type = "Poiju" }, "marks", (p, c) => { if (c == ChartAidSymbols.Ink) unspecified.Add(p); });
        // Widths are measured along a 0.2 slant (x − 0.2·y). Any ink quad taller than 5 and wider
        // than 2 on that slant counts as an invented body.
        Check(!unspecified.Any(p => p.Length == 4 && p.Max(v => v.y) - p.Min(v => v.y) > 5 && p.Max(v => v.x - v.y * .2f) - p.Min(v => v.x - v.y * .2f) > 2), "generic buoy does not invent thick body");
        // Only rows whose kind starts with BOY or BCN are kept.
        var features = UnityEngine.JsonUtility.FromJson<EncData>(Resources.Load<TextAsset>("MarineENC/Kotka").text).features
            .Where(f => f.kind.StartsWith("BOY") || f.kind.StartsWith("BCN")).ToArray();
        // Needs more than 700 rows, and every row must map to a non-null symbol.
        Check(features.Length > 700 && features.All(f => ChartAidSymbols.FromEnc(f.kind, f.name, f.attributes) != null), "all actual Kotka ENC marks use shared mapper");
        return checks; }
}
}
