/*
 * Checks hazard classification by passing synthetic S-57 style object classes and attribute JSON
 * through ChartHazards.Describe and asserting the resulting kind, depth flags, prefix or
 * description. It then repeats the checks against the bundled Kotka chart data. The first failing
 * check throws, so the returned number equals the total of checks only when every one passes.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    public static class ChartHazardChecks
    {
        public static int Run()
        {
            int checks = 0;
            // Local helper that counts passes; a failure throws at once with its description, so
            // later checks never run.
            void Check(bool ok, string description)
            {
                if (!ok) throw new Exception("Hazard symbols: " + description);
                checks++;
            }
            Check(Hazard("UWTROC", "{\"WATLEV\":2}").Kind == ChartHazardKind.RockAbove, "rock above water");
            Check(Hazard("UWTROC", "{\"WATLEV\":3}").Kind == ChartHazardKind.RockUnder, "submerged rock");
            Check(Hazard("UWTROC", "{\"WATLEV\":5}").Kind == ChartHazardKind.RockAwash, "awash differs from submerged");
            Check(Hazard("UWTROC", "{\"WATLEV\":4}").Kind == ChartHazardKind.CoversRock, "tidal drying rock not permanently submerged");
            // WATLEV 4 with a known negative depth sets Drying while Depth keeps the signed -0.5,
            // and Describe appends the drying-height suffix to the description.
            var drying = Hazard("UWTROC", "{\"WATLEV\":4}", -0.5f, true);
            Check(drying.Drying && drying.Depth == -0.5f && drying.Description.Contains("kuivumiskorkeus"), "drying height remains distinct from positive depth");
            Check(Hazard("UWTROC", "{}").Kind == ChartHazardKind.Unknown, "missing water level not invented");
            Check(Hazard("WRECKS", "{\"WATLEV\":2,\"CATWRK\":5}").Kind == ChartHazardKind.VisibleWreck, "visible wreck");
            // A known 7.5 with no QUASOU limit makes the depth measured, and in Describe's wreck
            // chain that outranks the CATWRK 2 class.
            Check(Hazard("WRECKS", "{\"WATLEV\":3,\"CATWRK\":2}", 7.5f, true).Kind == ChartHazardKind.KnownWreck, "known depth takes quantitative portrayal");
            Check(Hazard("WRECKS", "{\"WATLEV\":3,\"CATWRK\":1}").Kind == ChartHazardKind.SafeWreck, "safe wreck requires source classification");
            Check(Hazard("WRECKS", "{\"WATLEV\":3,\"CATWRK\":2}").Kind == ChartHazardKind.DangerWreck, "dangerous unknown-depth wreck");
            Check(Hazard("WRECKS", "{}").Kind == ChartHazardKind.UnclassifiedWreck, "no false safe wreck");
            // QUASOU "2" forces measured to false even with a known 15 m depth, so the wreck falls
            // back to its CATWRK class.
            Check(Hazard("WRECKS", "{\"CATWRK\":2,\"QUASOU\":[\"2\"]}", 15, true).Kind == ChartHazardKind.DangerWreck,
                "unknown quality does not become measured depth");
            // QUASOU "7" marks the sounding as a lower bound, which Describe shows with the ">"
            // prefix.
            Check(Hazard("WRECKS", "{\"CATWRK\":2,\"QUASOU\":[\"7\"]}", 15, true).DepthPrefix == ">",
                "safe clearance lower bound visibly distinct");
            Check(Hazard("OBSTRN", "{\"WATLEV\":3}", 4.6f, true).Kind == ChartHazardKind.KnownObstruction, "known least obstruction depth");
            Check(Hazard("OBSTRN", "{\"CATOBS\":6}").Kind == ChartHazardKind.Foul, "foul area source category");
            Check(Hazard("PILPNT", "{\"WATLEV\":3}").Kind == ChartHazardKind.SubmergedPile, "submerged pile requires underwater attribute");
            Check(Hazard("PILPNT", "{\"WATLEV\":2}").Kind != ChartHazardKind.SubmergedPile, "above-water pile not submerged");
            // LNDARE is described only when point is true; as a polygon (point false) Describe
            // returns null.
            Check(ChartHazards.Describe("LNDARE", "{}", 0, false, true).Kind == ChartHazardKind.Islet
                && ChartHazards.Describe("LNDARE", "{}", 0, false, false) == null, "islet point distinct from land polygon");
            Check(Hazard("SOUNDG", "{}") == null, "soundings not obstructions");
            // asset.text is read directly, so the resource must exist; the TextAsset is unloaded
            // once the JSON has been parsed.
            var asset = Resources.Load<TextAsset>("MarineENC/Kotka");
            var data = JsonUtility.FromJson<EncData>(asset.text);
            Resources.UnloadAsset(asset);
            ChartHazard[] rocks = data.features.Where(f => f.kind == "UWTROC")
                .Select(f => Hazard(f.kind, f.attributes, f.depth, f.hasDepth)).ToArray();
            // These totals are fixed for this dataset; changing the data or the WATLEV mapping
            // changes them.
            Check(rocks.Count(h => h.Kind == ChartHazardKind.RockAwash) == 1910
                && rocks.Count(h => h.Kind == ChartHazardKind.RockUnder) == 1382,
                "all actual Kotka rock source classifications");
            // Single throws unless the data holds exactly one WRECKS feature.
            var wreck = data.features.Single(f => f.kind == "WRECKS");
            var wreckHazard = Hazard(wreck.kind, wreck.attributes, wreck.depth, wreck.hasDepth);
            Check(wreckHazard.Kind == ChartHazardKind.KnownWreck && wreckHazard.Depth == 21,
                "actual Kotka wreck depth 21 m");
            var foul = data.features.Where(f => f.kind == "OBSTRN")
                .Select(f => Hazard(f.kind, f.attributes, f.depth, f.hasDepth))
                .Count(h => h.Kind == ChartHazardKind.Foul);
            Check(foul == 708, "all source foul categories preserved");
            return checks;
        }

        /// <summary>
        /// Shortcut for point features, since Describe's point parameter defaults to true.
        /// </summary>
        internal static ChartHazard Hazard(string kind, string attributes,
            float depth = 0, bool known = false)
        {
            return ChartHazards.Describe(kind, attributes, depth, known);
        }
    }
}
