/*
 * Draws a collapsible IMGUI navigation panel with six page buttons and a settings button, and
 * supplies a dark GUISkin shared by other UI code. The skin is cloned from GUI.skin the first time
 * Skin is read. Every later read repaints it if NavigationNight.Active has changed since the last
 * read. Textures made for the skin are kept with their day colours so they can be recoloured in
 * place and destroyed in Dispose. Activate makes an instance the static one that SharedSkin and
 * ResolveBounds read, and Dispose clears that slot only if it still holds this instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Navigation menu: page buttons plus grouped settings categories.</summary>
    public sealed class MapSettingsMenu : IDisposable
    {
        /// <summary>
        /// Indexed by (int)Page and cast back to NavigationMenuPage in DrawHeader, so the order of
        /// these entries must follow that enum's values.
        /// </summary>
        public static readonly string[] NavigationTitles = { "Kartta", "Reitit", "Oma vene", "Alukset", "Sää", "Haku" };
        public static readonly string[] SettingsTitles = { "Kartta ja maasto", "Merimerkit ja syvyydet", "Näkyvyys ja zoom", "Kartta-aineistot", "GPS ja veneen tiedot", "Valaistus ja sää", "Yhteydet ja jakaminen", "Tietoja ja lähteet" };
        private static MapSettingsMenu active;
        private GUISkin skin;
        private bool night;
        public NavigationMenuPage Page { get; private set; }
        /// <summary>
        /// -1 means no category is selected; SelectSettings stores -1 for any index outside
        /// SettingsTitles.
        /// </summary>
        public int SettingsCategory { get; private set; } = -1;
        public bool NavigationLayout;
        public void SelectPage(NavigationMenuPage page) { Page = page; }
        public void SelectSettings(int category) { Page = NavigationMenuPage.Settings; SettingsCategory = category >= 0 && category < SettingsTitles.Length ? category : -1; }
        public string PageTitle { get { return Page == NavigationMenuPage.Settings ? "Asetukset" : NavigationTitles[(int)Page]; } }
        public static GUISkin SharedSkin { get { return active == null ? null : active.Skin; } }
        /// <summary>
        /// The palette is rebuilt only when the night flag differs from the stored one, so reading
        /// Skin every frame costs one comparison. At night each texture becomes a dark red that
        /// grows brighter with the strongest channel of its day colour: the day colour (.22, .32,
        /// .42) gives a red of .09 + .42 × .15 = .153.
        /// </summary>
        private void ApplyNight()
        {
            // The flag starts false, so a first call in day mode skips the repaint, and the
            // freshly built day colours need none.
            if (night == NavigationNight.Active) return;
            night = NavigationNight.Active;
            foreach (Texture2D texture in dayColours.Keys)
            {
                texture.SetPixel(0, 0, night ? new Color(0.09f + dayColours[texture].maxColorComponent * 0.15f, 0.008f, 0.009f) : dayColours[texture]);
                texture.Apply();
            }
            foreach (GUIStyle style in new[] { skin.label, skin.button, skin.toggle, skin.textField, skin.textArea, skin.box })
                style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = style.onNormal.textColor = style.onHover.textColor = style.onActive.textColor = style.onFocused.textColor = night ? new Color(.8f, .16f, .12f) : new Color(.93f, .96f, 1);
        }
        /// <summary>
        /// Width is 390, capped to the screen minus 24 pixels of margin. Hidden, the menu shrinks
        /// to a 44-pixel strip. In the navigation layout the map page is capped at 670 pixels tall,
        /// while other pages take the full height.
        /// </summary>
        public Rect Bounds { get { return new Rect(12, 12, Mathf.Min(390, Screen.width - 24), visible ? (NavigationLayout && Page == NavigationMenuPage.Map ? Mathf.Min(670, Screen.height - 24) : Screen.height - 24) : 44); } }
        /// <summary>
        /// The navigation layout reserves 132 pixels at the top for the title and two rows of page
        /// buttons, and 52 at the bottom for the settings button. Height is kept at least 1.
        /// </summary>
        public Rect ContentBounds { get { return NavigationLayout ? new Rect(Bounds.x + 14, Bounds.y + 132, Bounds.width - 28, Mathf.Max(1, Bounds.height - 184)) : new Rect(Bounds.x + 14, Bounds.y + 58, Bounds.width - 28, Bounds.height - 72); } }
        public void Activate() { active = this; }
        public void Toggle() { visible = !visible; }
        /// <summary>
        /// A rect at x 12 with width 390 (within 0.1) counts as the menu's default rect and is
        /// replaced by the active menu's current Bounds. Any other rect passes through unchanged,
        /// as does every rect when no menu is active.
        /// </summary>
        public static Rect ResolveBounds(Rect original)
        {
            return active != null && Mathf.Abs(original.x - 12) < .1f && Mathf.Abs(original.width - 390) < .1f ? active.Bounds : original;
        }
        /// <summary>
        /// Each texture made here is listed for Dispose and recorded with its day colour for the
        /// night repaint.
        /// </summary>
        private Texture2D Texture(Color color) { Texture2D texture = new Texture2D(1, 1); texture.SetPixel(0, 0, color); texture.Apply(); textures.Add(texture); dayColours[texture] = color; return texture; }
        public GUISkin Skin
        {
            get
            {
                if (skin != null) { ApplyNight(); return skin; }
                // Instantiate copies the skin, so the style changes below leave the global
                // GUI.skin untouched.
                skin = UnityEngine.Object.Instantiate(GUI.skin);
                foreach (GUIStyle style in new[] { skin.label, skin.button, skin.toggle, skin.textField, skin.textArea, skin.box })
                {
                    style.fontSize = 16; style.wordWrap = true; style.normal.textColor = new Color(.93f, .96f, 1);
                    style.hover.textColor = style.active.textColor = style.focused.textColor = style.normal.textColor;
                    style.onNormal.textColor = style.onHover.textColor = style.onActive.textColor = style.onFocused.textColor = style.normal.textColor;
                }
                skin.label.padding = new RectOffset(2, 2, 5, 5);
                skin.button.padding = new RectOffset(10, 10, 9, 9); skin.button.margin = new RectOffset(0, 0, 4, 4);
                skin.toggle.padding = new RectOffset(23, 4, 7, 7); skin.toggle.margin = new RectOffset(0, 0, 3, 3);
                foreach (GUIStyle style in new[] { skin.button, skin.textField, skin.textArea, skin.box })
                {
                    // Each of the four styles gets its own textures, making twelve in all; focused
                    // reuses hover's texture.
                    style.normal.background = Texture(new Color(.15f, .21f, .28f));
                    style.hover.background = Texture(new Color(.22f, .32f, .42f));
                    style.active.background = Texture(new Color(.13f, .38f, .51f));
                    style.focused.background = style.hover.background;
                }
                skin.textField.padding = skin.textArea.padding = new RectOffset(8, 8, 8, 8);
                ApplyNight();
                return skin;
            }
        }
        /// <summary>
        /// Returns whether the menu is open, so the caller knows whether to draw content. Without
        /// the navigation layout only a toggle button is shown. With it, a hidden menu shows an
        /// open button, and an open menu draws the title, a hide button, the page grid and the
        /// settings button.
        /// </summary>
        public bool DrawHeader()
        {
            GUI.DrawTexture(Bounds, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, NavigationNight.Active ? new Color(.06f, .005f, .007f) : new Color(.055f, .085f, .12f), 0, 8);
            if (!NavigationLayout)
            {
                if (GUI.Button(new Rect(Bounds.x + 10, Bounds.y + 6, Bounds.width - 20, 32), visible ? "SELRONOR    Piilota valikko  [Tab]" : "Näytä valikko  [Tab]")) Toggle();
                return visible;
            }
            if (!visible) { if (GUI.Button(new Rect(Bounds.x + 10, Bounds.y + 6, Bounds.width - 20, 32), "SELRONOR • Avaa valikko [Tab]")) Toggle(); return visible; }
            GUI.Label(new Rect(Bounds.x + 16, Bounds.y + 8, Bounds.width - 110, 32), "SELRONOR");
            if (GUI.Button(new Rect(Bounds.xMax - 92, Bounds.y + 6, 82, 32), "Piilota")) Toggle();
            // Button i goes to column i % 3 and row i / 3, so the six titles fill two rows placed
            // 36 pixels apart.
            float width = (Bounds.width - 32) / 3;
            for (int i = 0; i < NavigationTitles.Length; i++)
            {
                // The background colour is saved and restored around each button, so the current
                // page's highlight doesn't carry over to the next button.
                Color colour = GUI.backgroundColor; if ((int)Page == i) GUI.backgroundColor = new Color(.35f, .8f, .95f);
                if (GUI.Button(new Rect(Bounds.x + 12 + (i % 3) * (width + 4), Bounds.y + 48 + (i / 3) * 36, width, 32), NavigationTitles[i])) SelectPage((NavigationMenuPage)i);
                GUI.backgroundColor = colour;
            }
            Color settingsColour = GUI.backgroundColor;
            if (Page == NavigationMenuPage.Settings) GUI.backgroundColor = new Color(.35f, .8f, .95f);
            if (GUI.Button(new Rect(Bounds.x + 12, Bounds.yMax - 42, Bounds.width - 24, 32), "Asetukset")) SelectPage(NavigationMenuPage.Settings);
            GUI.backgroundColor = settingsColour;
            return visible;
        }
        // Open state of each collapsible section, by title.
        private readonly Dictionary<string, bool> sections = new Dictionary<string, bool>();
        private readonly List<Texture2D> textures = new List<Texture2D>();
        private readonly Dictionary<Texture2D, Color> dayColours = new Dictionary<Texture2D, Color>();
        /// <summary>
        /// State is keyed by title, so sections that share a title share one state; initiallyOpen
        /// applies only the first time a title is seen.
        /// </summary>
        public bool Section(string title, bool initiallyOpen = false)
        {
            if (!sections.TryGetValue(title, out bool open)) open = initiallyOpen;
            if (GUILayout.Button((open ? "▾  " : "▸  ") + title)) open = !open;
            sections[title] = open; return open;
        }
        private bool visible = true;
        public void Dispose() { if (active == this) active = null; if (skin != null) UnityEngine.Object.Destroy(skin); foreach (Texture2D texture in textures) UnityEngine.Object.Destroy(texture); }
    }
}
