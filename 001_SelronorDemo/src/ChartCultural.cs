/*
 * Classifies cultural chart features from S-57 style object class codes and their JSON attributes
 * into ChartCulturalKind values, then gives each kind a Finnish description and a map colour.
 * FromEnc first filters by a fixed class set, maps five classes directly, and parses attributes
 * only for the rest. IsLine, IsLand and Tint all rely on the enum order noted at IsLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Selronor.Demo
{
    public static class ChartCultural
    {
        /// <summary>
        /// Field names match the attribute keys JsonUtility reads from the JSON. Numeric attributes
        /// absent from the JSON stay 0, which matches none of the tested categories.
        /// </summary>
        [Serializable]
        private sealed class Attributes
        {
            public float CATSIL;
            public float CATCHP;
            public float CATFRY;
            public string[] CATLMK = Array.Empty<string>();
            public string[] FUNCTN = Array.Empty<string>();
            public string INFORM = "";
        }

        /// <summary>
        /// The ten object classes FromEnc recognises; any other code yields None before any JSON is
        /// parsed.
        /// </summary>
        private static readonly HashSet<string> classes = new HashSet<string>
        {
            "PILBOP", "CHKPNT", "CGUSTA", "CUSTST", "LNDMRK", "BUISGL", "SILTNK", "CBLSUB", "PIPSOL", "FERYRT"
        };

        public static bool IsClass(string kind) => classes.Contains(kind);
        /// <summary>
        /// Relies on enum order: every kind from Cable onward (cables, pipelines and ferries) counts
        /// as a line, so new kinds must be placed accordingly.
        /// </summary>
        public static bool IsLine(ChartCulturalKind kind) => kind >= ChartCulturalKind.Cable;
        public static bool IsLand(ChartCulturalKind kind) => kind != ChartCulturalKind.None && !IsLine(kind);

        /// <summary>
        /// Returns None for unknown classes and for recognised ones whose attributes match no rule.
        /// Null or empty JSON is parsed as an empty object.
        /// </summary>
        public static ChartCulturalKind FromEnc(string kind, string json)
        {
            if (!IsClass(kind)) return ChartCulturalKind.None;
            if (kind == "PILBOP") return ChartCulturalKind.Pilot;
            if (kind == "CGUSTA") return ChartCulturalKind.Coastguard;
            if (kind == "CUSTST") return ChartCulturalKind.Customs;
            if (kind == "CBLSUB") return ChartCulturalKind.Cable;
            if (kind == "PIPSOL") return ChartCulturalKind.Pipeline;
            var attributes = JsonUtility.FromJson<Attributes>(string.IsNullOrEmpty(json) ? "{}" : json);
            // Null arrays from the JSON count as empty.
            bool Function(string value) => (attributes.FUNCTN ?? Array.Empty<string>()).Contains(value);
            bool Landmark(string value) => (attributes.CATLMK ?? Array.Empty<string>()).Contains(value);
            if (kind == "CHKPNT")
            {
                // CATCHP 1 gives Customs. CATCHP 2, or an INFORM text with "border" followed by
                // whitespace and "control" or "crossing" (e.g. "Border crossing"), gives Border. A
                // checkpoint matching neither returns None.
                if (attributes.CATCHP == 1) return ChartCulturalKind.Customs;
                if (attributes.CATCHP == 2 || Regex.IsMatch(attributes.INFORM ?? "", @"\bborder\s+(control|crossing)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return ChartCulturalKind.Border;
            }
            if (kind == "BUISGL" && Function("3")) return ChartCulturalKind.Customs;
            if (kind == "SILTNK" && attributes.CATSIL == 4) return ChartCulturalKind.WaterTower;
            if (kind == "LNDMRK")
            {
                // Order matters: a landmark listing both 19 and 7 becomes Wind. A mast becomes
                // RadioMast if its functions include 31 or 30.
                if (Landmark("19")) return ChartCulturalKind.Wind;
                if (Landmark("7")) return Function("31") || Function("30") ? ChartCulturalKind.RadioMast : ChartCulturalKind.Mast;
                if (Landmark("17")) return ChartCulturalKind.Tower;
            }
            if (kind == "FERYRT")
                return attributes.CATFRY switch
                {
                    1 => ChartCulturalKind.Ferry,
                    2 => ChartCulturalKind.CableFerry,
                    3 => ChartCulturalKind.IceFerry,
                    _ => ChartCulturalKind.UnknownFerry
                };
            return ChartCulturalKind.None;
        }

        /// <summary>
        /// Kinds without an entry, None included, return an empty string.
        /// </summary>
        public static string Description(ChartCulturalKind k) => k switch
        {
            ChartCulturalKind.Mast => "Masto (käyttö lähteen ominaisuuksissa)",
            ChartCulturalKind.RadioMast => "Radio- / televisiomasto",
            ChartCulturalKind.Wind => "Tuulivoimala",
            ChartCulturalKind.Customs => "Tulliasema",
            ChartCulturalKind.Coastguard => "Merivartioasema",
            ChartCulturalKind.Border => "Rajatarkastuspaikka",
            ChartCulturalKind.Pilot => "Luotsinkohtauspaikka",
            ChartCulturalKind.IceFerry => "Jäälautan reitti",
            ChartCulturalKind.CableFerry => "Lossi",
            ChartCulturalKind.Pipeline => "Vedenalainen putkilinja",
            ChartCulturalKind.Cable => "Vedenalainen kaapeli",
            ChartCulturalKind.WaterTower => "Vesitorni",
            ChartCulturalKind.Tower => "Torni",
            ChartCulturalKind.UnknownFerry => "Lauttareitti • tyyppi puuttuu",
            ChartCulturalKind.Ferry => "Lauttareitti",
            _ => ""
        };

        // Two fixed map inks: violet for border checkpoints and line features other than cable ferries, and the common chart ink for the rest.
        public static Color Tint(ChartCulturalKind kind)
        {
            // None also gets the violet, since the first test fails for it.
            return kind != ChartCulturalKind.None && kind != ChartCulturalKind.Border &&
                   (!IsLine(kind) || kind == ChartCulturalKind.CableFerry)
                ? ChartAidSymbols.Ink
                : new Color(.32f, .105f, .46f);
        }
    }
}
