/*
 * Runs self-checks of the depth notation in ChartDepthStyle, of the font used for lowered digits,
 * and of one chart bundled as a resource. Each check either throws with its name on the first
 * failure or adds one to a counter. Run then returns how many checks passed, so a caller gets
 * either an exception or the full count.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Syvyyden merkit, jakojäännökset ja oikean karttadatan todentaminen.</summary>
    public static class ChartDepthChecks
    {
        public static int Run()
        {
            int checks = 0;
            void Check(bool ok, string name)
            {
                if (!ok) throw new Exception("Depth presentation: " + name);
                checks++;
            }

            // Boundaries belong to the deeper class: 6 m is already class 1 and 10 m is class 2.
            Check(
                ChartDepthStyle.ContourClass(3) == 0
                    && ChartDepthStyle.ContourClass(6) == 1
                    && ChartDepthStyle.ContourClass(10) == 2,
                "contour transitions 6 / 10 m");
            Check(
                ChartDepthStyle.SoundingText(9.7f) == "9₇"
                    && ChartDepthStyle.SoundingText(12) == "12",
                "fraction lowered, integer retained");
            // Under the three-decimal format 4.65f becomes "4.65", so both fraction digits are
            // lowered.
            Check(ChartDepthStyle.SoundingText(4.65f) == "4₆₅", "source precision retained");
            Check(
                ChartDepthStyle.BottomLetters("{\"NATSUR\":[\"4\",\"1\",\"2\",\"5\",\"6\",\"9\"]}")
                    == "S M Cy St G R",
                "official seabed surface codes");
            Check(
                ChartDepthStyle.BottomLetters("{}") == "",
                "missing nature never fabricated");
            Check(
                ChartDepthStyle.Unreliable("{\"QUASOU\":[\"4\"]}")
                    && !ChartDepthStyle.Unreliable("{}"),
                "unreliable attribute only");
            Check(
                ChartDepthStyle.SweptSounding("{\"TECSOU\":[\"6\"]}")
                    && !ChartDepthStyle.SweptSounding("{}"),
                "wire drag confirmed");
            // A DRVAL1 that is absent or null must give an empty text, not "0".
            Check(
                ChartDepthStyle.SweptText("{}") == ""
                    && ChartDepthStyle.SweptText("{\"DRVAL1\":null}") == "",
                "missing swept depth not zero");
            Check(
                ChartDepthStyle.SweptText("{\"DRVAL1\":17.4}") == "17₄",
                "swept source value");
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Requesting the glyphs first puts them into the dynamic font texture before
            // HasCharacter is asked about each one.
            font.RequestCharactersInTexture("₀₁₂₃₄₅₆₇₈₉", 48);
            Check(
                "₀₁₂₃₄₅₆₇₈₉".All(font.HasCharacter),
                "lowered digit glyphs available");
            foreach (var path in new[] { "MarineENC/Kotka" })
            {
                var sourceFile = Resources.Load<TextAsset>(path);
                var source = sourceFile.text;
                // The text is copied into a string before the asset is unloaded, and only that
                // string is parsed.
                Resources.UnloadAsset(sourceFile);
                var data = JsonUtility.FromJson<EncData>(source);
                Check(
                    data.features.Any(f => f.kind == "SOUNDG" && f.hasDepth)
                        && data.paths.Any(p => p.kind == "DEPCNT"),
                    path + " original soundings and contours");
                // Passes if at least one SBDARE feature has a NATSUR code that BottomLetters
                // knows.
                Check(
                    data.features.Where(f => f.kind == "SBDARE")
                        .Any(f => ChartDepthStyle.BottomLetters(f.attributes).Length > 0),
                    path + " real seabed nature");
            }
            return checks;
        }
    }
}
