/*
 * Draws a text box with a thin rounded border, in day or night colours, sized to fit its text and
 * kept on screen. The style is built once, and its text colour is refreshed on every call. GUI
 * colour, content colour and depth are set for the drawing and restored afterwards, even if
 * drawing throws.
 */
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Chart hover/click text shared by topography, depth soundings, and marine aids.</summary>
    public static class MapTooltip
    {
        private static GUIStyle textStyle;
        public static void Draw(Rect requested, string text, int priority = -100)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (textStyle == null) textStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, richText = false, alignment = TextAnchor.UpperLeft, clipping = TextClipping.Clip, padding = new RectOffset(14, 14, 12, 12) };
            bool night = NavigationNight.Active;
            textStyle.normal.textColor = night ? new Color(.8f, .16f, .12f) : new Color(.93f, .96f, 1);
            // Width is at least 320 but never more than the screen minus 24, so a 200-wide request
            // on a 1920-wide screen becomes 320. Height grows to fit the wrapped text, up to the
            // same margin.
            float width = Mathf.Min(Mathf.Max(320, requested.width), Mathf.Max(1, Screen.width - 24));
            float height = Mathf.Min(Mathf.Max(requested.height, textStyle.CalcHeight(new GUIContent(text), width)), Mathf.Max(1, Screen.height - 24));
            // Clamping keeps a 12-pixel margin. On a screen too small for the box, the Max keeps
            // the range valid and the box sits at 12.
            Rect area = new Rect(Mathf.Clamp(requested.x, 12, Mathf.Max(12, Screen.width - width - 12)), Mathf.Clamp(requested.y, 12, Mathf.Max(12, Screen.height - height - 12)), width, height);
            Color colour = GUI.color, contentColour = GUI.contentColor; int depth = GUI.depth;
            try
            {
                Color visible = Color.white;
                // Forces an opaque white tint, so a faded caller colour doesn't dim the box.
                GUI.contentColor = visible; GUI.color = visible; GUI.depth = priority;
                Color border = night ? new Color(.35f, .055f, .045f) : new Color(.25f, .34f, .43f);
                Color fill = night ? new Color(.06f, .005f, .007f) : new Color(.055f, .085f, .12f);
                GUI.DrawTexture(area, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, border, 0, 6);
                GUI.DrawTexture(new Rect(area.x + 1, area.y + 1, area.width - 2, area.height - 2), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, fill, 0, 5);
                GUI.Label(area, text, textStyle);
            }
            finally { GUI.color = colour; GUI.contentColor = contentColour; GUI.depth = depth; }
        }
    }
}
