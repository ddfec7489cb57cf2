/*
 * Draws a bottom-right loading panel with a progress bar and a procedurally painted ship that
 * moves along the bar. A loader calls Stage with each stage's percentage range and then Report
 * with fractions done within it. Percent only ever rises, so a new stage with a lower range cannot
 * pull the bar back. Draw belongs in OnGUI, and Dispose destroys the lazily built ship texture.
 */
using System;
using UnityEngine;

namespace Selronor.Demo
{
    // Latauksen edistymispalkki ja piirretty alus. Prosenttiluku ei koskaan pienene,
    // vaan etenee kunkin latausvaiheen osuuden mukaan.
    internal sealed class ShipLoadingDisplay : IDisposable
    {
        private Texture2D ship;
        private float first, last;
        public float Percent { get; private set; }

        /// <summary>
        /// Reporting 0 raises Percent to at least the stage's start value.
        /// </summary>
        public void Stage(float start, float end) { first = start; last = end; Report(0f); }
        /// <summary>
        /// For a stage of 20–60, Report(0.5) gives 40. If Percent is already 45 it stays 45, and
        /// values outside 0–1 are clamped.
        /// </summary>
        public void Report(float completed) => Percent = Mathf.Max(Percent, Mathf.Lerp(first, last, Mathf.Clamp01(completed)));

        private Texture2D Ship
        {
            get
            {
                // The 96×48 texture is built on first use and then reused.
                if (ship != null) return ship;
                ship = new Texture2D(96, 48, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
                Color[] pixels = new Color[96 * 48];
                // SetPixels fills rows from the bottom, so the hull (rows 5–17) sits lowest, the
                // deckhouse is above it and the mast is on top. The hull's stern and bow lines
                // narrow it toward the bottom.
                for (int y = 0; y < 48; y++) for (int x = 0; x < 96; x++)
                {
                    // Suurempi, erottuva proomu ilman sumentavaa taustareunaa.
                    bool hull = y >= 5 && y < 18 && x > 10 + (18 - y) / 2 && x < 90 - (y - 5) * 2;
                    bool deck = y >= 18 && y < 33 && x >= 24 && x < 64;
                    bool mast = x >= 42 && x < 45 && y >= 33 && y < 44;
                    // Windows are 8-pixel panes repeating every 12 pixels across the deckhouse.
                    bool windows = deck && y >= 23 && y < 29 && x >= 29 && x < 59 && (x - 29) % 12 < 8;
                    pixels[y * 96 + x] = windows ? new Color(.04f, .15f, .23f) : (hull || deck || mast ? new Color(.25f, .84f, .95f) : Color.clear);
                }
                ship.SetPixels(pixels); ship.Apply(); return ship;
            }
        }

        public void Draw(string stage, string failure)
        {
            // The panel is at most 450 px wide and keeps a 14 px margin from the screen's right
            // and bottom edges.
            float width = Mathf.Min(450, Screen.width - 28);
            Rect area = new Rect(Screen.width - width - 14, Screen.height - 162, width, 148);
            GUI.DrawTexture(area, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(.035f,.065f,.095f,.98f), 0, 10);
            GUI.Label(new Rect(area.x + 18, area.y + 10, width - 36, 28), "SELRONOR   " + Mathf.FloorToInt(Percent).ToString() + " %");
            Rect track = new Rect(area.x + 18, area.y + 67, width - 36, 4);
            GUI.DrawTexture(track, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(.17f,.3f,.39f), 0, 0);
            GUI.DrawTexture(new Rect(track.x, track.y, track.width * Percent / 100, 4), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, new Color(.25f,.84f,.95f), 0, 0);
            // The ship moves over the bar width minus its own 76 px, so at 100 % it ends flush
            // with the bar. It bobs 2 px on a sine wave.
            GUI.DrawTexture(new Rect(track.x + (track.width - 76) * Percent / 100, area.y + 30 + Mathf.Sin(Time.unscaledTime * 2) * 2, 76, 38), Ship);
            // A non-null failure replaces the stage text.
            GUI.Label(new Rect(area.x + 18, area.y + 81, width - 36, 56), failure == null ? stage + "…\nValikko ja kartan ohjaus ovat käytettävissä." : "Lataus keskeytyi: " + failure);
        }
        public void Dispose() { if (ship != null) UnityEngine.Object.Destroy(ship); }
    }
}
