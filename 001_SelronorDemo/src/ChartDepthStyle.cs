/*
 * Depth notation rules shared by the presentation and the checks: contour classes and their line
 * materials, number formatting with lowered decimals, and reading S-57 attributes from a small
 * JSON object. Parse turns the attribute JSON into a serializable class whose arrays default to
 * empty. SweptText instead reads its value straight from the text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Selronor.Demo
{
    public static class ChartDepthStyle
    {
        public static readonly Color Blue = new Color(0.13f, 0.43f, 0.58f, 0.85f);

        [Serializable]
        private sealed class Attributes
        {
            /// <summary>
            /// JsonUtility leaves a missing or null DRVAL1 at 0, which is why SweptText does not
            /// read it from this field.
            /// </summary>
            public float DRVAL1;
            public string[] NATSUR = Array.Empty<string>();
            public string[] QUASOU = Array.Empty<string>();
            public string[] TECSOU = Array.Empty<string>();
        }

        private static Attributes Parse(string json)
        {
            // Null or empty input is parsed as "{}", which gives the default empty arrays.
            return JsonUtility.FromJson<Attributes>(string.IsNullOrEmpty(json) ? "{}" : json);
        }

        public static int ContourClass(float depth) { return depth < 6 ? 0 : (depth < 10 ? 1 : 2); }

        public static Material ContourMaterial(float depth)
        {
            var material = S57Lines.Material(Blue);
            material.SetFloat("_Width", 1.5f);
            material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            int cls = ContourClass(depth);
            // Class 0 gets short 1.5 px dashes with 4 px gaps, class 1 gets 7 px dashes with 5 px
            // gaps, and class 2 a dash length of 0.
            material.SetFloat("_DashPixels", cls == 0 ? 1.5f : (cls == 1 ? 7 : 0));
            material.SetFloat("_GapPixels", cls == 0 ? 4 : 5);
            return material;
        }

        public static string ContourText(float depth)
        {
            return depth.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string SoundingText(float depth)
        {
            // Invariant culture keeps '.' as the separator, and values round to three decimals;
            // 0.125 gives "0.125" and then "0₁₂₅".
            string decimals = depth.ToString("0.###", CultureInfo.InvariantCulture);
            int dot = decimals.IndexOf('.');
            if (dot < 0) return decimals;
            // Each digit indexes the subscript string by its offset from '0'; these subscripts are
            // single UTF-16 characters, so the index lines up.
            string lowered = string.Concat(decimals.Substring(dot + 1).Select(c => "₀₁₂₃₄₅₆₇₈₉"[c - '0']));
            return decimals.Substring(0, dot) + lowered;
        }

        public static bool Unreliable(string json)
        {
            string[] codes = Parse(json).QUASOU;
            // Only codes 3, 4, 8 and 9 count, and an empty or missing list counts as reliable.
            return codes != null && codes.Any(s => s == "3" || s == "4" || s == "8" || s == "9");
        }

        public static string BottomLetters(string json)
        {
            string Code(string s)
            {
                switch (s)
                {
                    case "1": return "M";
                    case "2": return "Cy";
                    case "3": return "Si";
                    case "4": return "S";
                    case "5": return "St";
                    case "6": return "G";
                    case "7": return "P";
                    case "8": return "Cb";
                    case "9": return "R";
                    case "11": return "L";
                    case "14": return "Co";
                    case "17": return "Sh";
                    case "18": return "B";
                    default: return null;
                }
            }
            var attributes = Parse(json);
            // Unknown codes are dropped, and known ones keep their source order and are joined by
            // single spaces.
            return string.Join(" ", (attributes.NATSUR ?? Array.Empty<string>()).Select(Code).Where(s => s != null));
        }

        public static string SweptText(string json)
        {
            // Only a plain decimal number after "DRVAL1" matches; null or a quoted value gives "".
            var match = Regex.Match(json ?? "", "\"DRVAL1\"\\s*:\\s*(-?\\d+(?:[.]\\d+)?)");
            if (!match.Success
                || !float.TryParse(
                    match.Groups[1].Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float depth))
            {
                return "";
            }
            return SoundingText(depth);
        }

        public static bool SweptSounding(string json)
        {
            // TECSOU codes 6, 8 and 13 mark a sounding as swept.
            return (Parse(json).TECSOU ?? Array.Empty<string>()).Any(s => s == "6" || s == "8" || s == "13");
        }

        public static void ApplyPalette(Material material, bool chart, bool fade, float scale)
        {
            // The booleans are passed to the shader as 1 or 0 floats.
            material.SetFloat("_ChartPalette", chart ? 1 : 0);
            material.SetFloat("_DepthFade", fade ? 1 : 0);
            material.SetFloat("_DepthScale", scale);
        }
    }
}
