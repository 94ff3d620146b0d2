/*
 * Builds the floating health nameplates for nearby players and the settings that drive them.
 * Settings binds every config entry, and its shortcut entries re-parse themselves whenever the
 * config changes. Nameplate owns one hidden UI hierarchy per player and is redrawn through Draw,
 * or DrawPreview for the design menu; both go through Render. Render recomputes the layout only
 * when a size, mode or skin setting changed, then updates the name, the HP text, the fill width
 * and colour, and any frame warning lights. Hide and Dispose give back the game's own name label
 * if it was suppressed.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace NearbyHealth {
    /// <summary>
    /// Holds the bound config entries; public entries are read live by the nameplate, and the float
    /// entries stay private behind bounded properties.
    /// </summary>
    internal sealed class Settings {
        public readonly ConfigEntry<bool> Enabled, RequireLineOfSight, NameOnly, ShowNumbers, ShowName,
            DistanceScaling, HideInMenus, HealthNumbersInsideBar, AnimateWarningLights;
        public readonly ConfigEntry<int> OcclusionMask, NameFontSize, HealthNumberFontSize, HealthBarWidth, HealthBarHeight;
        public readonly ConfigEntry<string> FrameSkin, NameFont;
        /// <summary>
        /// Each shortcut property is rewritten by its SettingChanged handler, so it always matches
        /// the current string entry.
        /// </summary>
        public KeyboardShortcut ToggleKey { get; private set; }
        public KeyboardShortcut ReloadKey { get; private set; }
        public KeyboardShortcut NameOnlyKey { get; private set; }
        public KeyboardShortcut DesignMenuKey { get; private set; }
        private readonly ConfigEntry<float> range, scale, headOffset, farHealthScale, opacity, fadeDistance;
        /// <summary>
        /// Each getter re-reads its entry on every access, so edits apply without a restart; the
        /// three numbers match the range and default given when the entry was bound.
        /// </summary>
        public float Range { get { return HealthRules.Bounded(range.Value, 1f, 100f, 10f); } }
        public float Scale { get { return HealthRules.Bounded(scale.Value, 0.5f, 2.5f, 1f); } }
        public float HeadOffset { get { return HealthRules.Bounded(headOffset.Value, 0.1f, 1.5f, 0.4f); } }
        public float FarHealthScale { get { return HealthRules.Bounded(farHealthScale.Value, 0.4f, 1f, 0.58f); } }
        public float Opacity { get { return HealthRules.Bounded(opacity.Value, 0.1f, 1f, 0.85f); } }
        public float FadeDistance { get { return HealthRules.Bounded(fadeDistance.Value, 0f, 10f, 1f); } }

        public Settings(ConfigFile config) {
            Enabled = config.Bind("General", "Enabled", true, "Anzeige aktivieren.");
            // Shortcuts are stored as plain strings rather than KeyboardShortcut entries, and
            // ParseShortcut turns them into key combinations.
            BindShortcut(config, "ToggleKey", "F6", "Anzeige ein- oder ausblenden.", key => ToggleKey = key);
            BindShortcut(config, "ReloadKey", "F10", "Config von der Festplatte neu laden.",
                key => ReloadKey = key);
            BindShortcut(config, "NameOnlyKey", "F11", "Zwischen Lebensbalken und Nur-Name-Anzeige wechseln.",
                key => NameOnlyKey = key);
            BindShortcut(config, "DesignMenuKey", "F5 + LeftShift",
                "Schnellmenue fuer Rahmen und Namensschrift oeffnen.", key => DesignMenuKey = key);
            range = Number(config, "Visibility", "MaxDistance", 10f, 1f, 100f, "Maximale Entfernung von der Kamera zum Kopf in Metern.");
            RequireLineOfSight = config.Bind("Visibility", "RequireLineOfSight", true, "Ausblenden, wenn Waende oder Items Kopf und Oberkoerper verdecken.");
            HideInMenus = config.Bind("Visibility", "HideInMenus", true, "Bei geoeffnetem Escape-Menue verstecken.");
            fadeDistance = Number(config, "Visibility", "FadeDistance", 1f, 0f, 10f,
                "Auf den letzten Metern vor MaxDistance ausblenden. 0 = abrupt.");
            // The default -5 is passed through unchanged as an int layer mask.
            OcclusionMask = config.Bind("Visibility", "OcclusionLayerMask", -5,
                "Zusaetzlicher Filter fuer die Sichtblocker des Spiels. -5 = Standard. Spieler und Trigger werden ignoriert.");
            NameOnly = config.Bind("Appearance", "NameOnly", false,
                "Nur den groesseren Namen zeigen, ohne Balken und HP-Zahlen.");
            ShowName = config.Bind("Appearance", "ShowName", true, "Spielernamen im normalen Modus anzeigen.");
            ShowNumbers = config.Bind("Appearance", "ShowNumbers", true, "Aktuelle / maximale HP anzeigen.");
            FrameSkin = Choice(config, "FrameSkin", "Rahmen des Lebensbalkens.",
                "Standard", "Cyberpunk", "Mittelalter", "Aquarium", "Galaxy", "Schrottplatz", "Kristallmine");
            NameFont = Choice(config, "NameFont", "Schrift des Spielernamens. Gilt auch im Nur-Namen-Modus.",
                "Standard", "Xirod", "Steinmetz", "Glasbuchstaben", "Astron Boy", "Schablone", "Kristallschliff");
            AnimateWarningLights = config.Bind("Appearance", "AnimateWarningLights", true,
                "Animiert Schrottplatz-Lampen, wachsende oder heilende Kristallrisse und schwebende Splitter. Aus = fester Effekt.");
            HealthNumbersInsideBar = config.Bind("Appearance", "HealthNumbersInsideBar", false,
                "HP-Zahlen mittig im Balken statt darunter anzeigen. Gilt, wenn ShowNumbers aktiv ist.");
            DistanceScaling = config.Bind("Appearance", "DistanceScaling", true, "Anzeige mit Entfernung moderat verkleinern.");
            scale = Number(config, "Appearance", "Scale", 1f, 0.5f, 2.5f, "Groesse; automatisch an Bildschirmhoehe angepasst.");
            headOffset = Number(config, "Appearance", "HeadOffset", 0.4f, 0.1f, 1.5f,
                "Hoehe der gesamten Anzeige ueber dem animierten Kopf in Metern. Gilt fuer beide Ansichten.", "REPOConfigStep=0.01");
            farHealthScale = Number(config, "Appearance", "FarHealthScale", 0.58f, 0.4f, 1f,
                "Groessenfaktor ab 12 m in der Ansicht mit Lebensbalken. Gilt bei aktivem DistanceScaling.", "REPOConfigStep=0.01");
            NameFontSize = Size(config, "NameFontSize", 20, 10, 42, "Schriftgroesse des Spielernamens in beiden Ansichten.");
            HealthNumberFontSize = Size(config, "HealthNumberFontSize", 16, 8, 32, "Schriftgroesse der HP-Zahlen.");
            HealthBarWidth = Size(config, "HealthBarWidth", 144, 48, 280, "Breite des Lebensbalkens.");
            HealthBarHeight = Size(config, "HealthBarHeight", 8, 3, 24, "Dicke des Lebensbalkens.");
            opacity = Number(config, "Appearance", "Opacity", 0.85f, 0.1f, 1f, "Deckkraft.");
        }

        /// <summary>
        /// Binds a float with an acceptable range; the extra tags are forwarded into the
        /// description untouched, as done for the 0.01 step hints.
        /// </summary>
        private static ConfigEntry<float> Number(ConfigFile config, string section, string key, float value,
            float min, float max, string description, params object[] tags) {
            return config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), tags));
        }

        private static ConfigEntry<int> Size(ConfigFile config, string key, int value, int min, int max,
            string description) {
            return config.Bind("Appearance", key, value,
                new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
        }

        /// <summary>
        /// The first choice becomes the default, so at least one choice must be passed or
        /// choices[0] throws.
        /// </summary>
        private static ConfigEntry<string> Choice(ConfigFile config, string key, string description,
            params string[] choices) {
            return config.Bind("Appearance", key, choices[0],
                new ConfigDescription(description, new AcceptableValueList<string>(choices)));
        }

        /// <summary>
        /// Applies the parsed value once at bind time and again on every SettingChanged, so the
        /// property is never left at its default after loading.
        /// </summary>
        private static void BindShortcut(ConfigFile config, string name, string defaultKey, string description,
            Action<KeyboardShortcut> update) {
            ConfigEntry<string> entry = config.Bind("General", name, defaultKey,
                description + " Beispiele: F6 oder F6 + LeftShift. None = aus.");
            update(ParseShortcut(entry.Value));
            // The handler reads entry.Value again instead of using the event arguments, so it
            // always parses the stored string.
            entry.SettingChanged += (sender, args) => update(ParseShortcut(entry.Value));
        }

        /// <summary>
        /// Splits on spaces, '+', ',', ';' and '|' with empty parts removed, so "F5 + LeftShift"
        /// yields ["F5", "LeftShift"]: F5 is the main key and LeftShift the only modifier.
        /// </summary>
        internal static KeyboardShortcut ParseShortcut(string text) {
            if (string.IsNullOrWhiteSpace(text)) return KeyboardShortcut.Empty;
            string[] parts = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return KeyboardShortcut.Empty;
            KeyCode[] keys = new KeyCode[parts.Length];
            for (int i = 0; i < parts.Length; i++) {
                // TryParse also accepts numeric strings and undefined values, hence the IsDefined
                // check; "None" or any single bad token turns the whole shortcut into Empty, which
                // disables it.
                if (!Enum.TryParse(parts[i], true, out keys[i]) || !Enum.IsDefined(typeof(KeyCode), keys[i]) ||
                    keys[i] == KeyCode.None) return KeyboardShortcut.Empty;
            }
            // Every key after the first becomes a modifier; a single key gives an empty modifier
            // array.
            KeyCode[] modifiers = new KeyCode[keys.Length - 1];
            Array.Copy(keys, 1, modifiers, 0, modifiers.Length);
            return new KeyboardShortcut(keys[0], modifiers);
        }
    }

    /// <summary>
    /// One nameplate's UI objects and the cached state used to skip work between frames. The root
    /// pivots at bottom centre, so the given position is where the bottom of the plate sits.
    /// </summary>
    internal sealed class Nameplate {
        private const float BarBorder = 2f;
        private const float NameOnlyY = 14f;
        private static readonly Color Green = new Color(.28f, .84f, .48f);
        private static readonly Color Yellow = new Color(1f, .81f, .20f);
        private static readonly Color Red = new Color(.96f, .25f, .28f);
        private readonly GameObject root;
        private readonly RectTransform rect, bar, track;
        private readonly CanvasGroup group;
        private readonly Text nameText;
        private readonly StyledName styledName;
        private readonly Text numbers;
        private readonly Outline numberOutline;
        private readonly SkinAssets skins;
        private readonly Image border, trackImage, fill;
        private readonly FrameGraphic frame;
        private FrameGraphic beacons;
        private Graphic hiddenNativeName;
        private FrameSkin activeFrame;
        private HealthBand activeBand;
        /// <summary>
        /// The int.MinValue sentinels force the HP text to be built on the first Render.
        /// </summary>
        private int lastCurrent = int.MinValue, lastMaximum = int.MinValue;
        /// <summary>
        /// crystalTarget below zero means "no previous target", which makes the next crystal update
        /// snap instead of animate.
        /// </summary>
        private float crystalDamage, crystalTarget = -1f, crystalUpdatedAt, nameWidth;
        private string lastName;
        /// <summary>
        /// Starts at negative infinity and is reset to that by Hide.
        /// </summary>
        public float LastClearSight = float.NegativeInfinity;

        /// <summary>
        /// Without skin assets every frame and font lookup gives null, so only the plain bar and
        /// the plain Text name are used.
        /// </summary>
        public Nameplate(Transform parent, Font font) : this(parent, font, null) {
        }

        public Nameplate(Transform parent, Font font, SkinAssets skins) {
            this.skins = skins;
            // The CanvasGroup drives the whole plate's opacity and turns off raycast blocking and
            // interaction for every child.
            root = new GameObject("NearbyHealth.Nameplate", typeof(RectTransform), typeof(CanvasGroup));
            rect = root.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(.5f, 0f);
            group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = false;
            nameText = Label("Name", font);
            // The styled name shares its position with nameText and takes over when a skin font is
            // applied; it starts disabled.
            styledName = Graphic<StyledName>("StyledName", rect);
            styledName.color = nameText.color;
            styledName.rectTransform.anchorMin = styledName.rectTransform.anchorMax = new Vector2(.5f, 0f);
            styledName.rectTransform.pivot = new Vector2(.5f, 0f);
            border = Box("Border", rect, new Color(.03f, .04f, .04f, .95f));
            bar = border.rectTransform;
            // The frame is created before the track and fill, so it is an earlier sibling under
            // the bar.
            frame = FrameLayer("Frame");
            trackImage = Box("MissingHealth", bar, new Color(.27f, .10f, .12f, 1f));
            track = trackImage.rectTransform;
            fill = Box("Health", bar, Color.green);
            // The fill is anchored at the bar's bottom-left with a left pivot, so changing its
            // width grows it to the right from the left inner edge.
            fill.rectTransform.anchorMin = fill.rectTransform.anchorMax = new Vector2(0f, 0f);
            fill.rectTransform.pivot = new Vector2(0f, .5f);
            numbers = Label("HP", font);
            numberOutline = numbers.gameObject.AddComponent<Outline>();
            numberOutline.effectColor = new Color(0f, 0f, 0f, .95f);
            numberOutline.effectDistance = Vector2.one;
            // The outline is only switched on when the numbers sit inside the bar.
            numberOutline.enabled = false;
            // Hide deactivates the root, so a new plate stays invisible until its first Render.
            Hide();
        }

        /// <summary>
        /// Stretches the layer over the whole bar with zero offsets, so it always matches the bar's
        /// outer size.
        /// </summary>
        private FrameGraphic FrameLayer(string name) {
            FrameGraphic graphic = Graphic<FrameGraphic>(name, bar);
            graphic.rectTransform.anchorMin = Vector2.zero;
            graphic.rectTransform.anchorMax = Vector2.one;
            graphic.rectTransform.offsetMin = graphic.rectTransform.offsetMax = Vector2.zero;
            return graphic;
        }

        /// <summary>
        /// New graphics start disabled and ignore raycasts; each one's Apply decides later whether
        /// it shows.
        /// </summary>
        private static T Graphic<T>(string name, Transform parent) where T : SkinGraphic {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            gameObject.transform.SetParent(parent, false);
            T graphic = gameObject.GetComponent<T>();
            graphic.raycastTarget = false;
            graphic.enabled = false;
            return graphic;
        }

        /// <summary>
        /// Labels overflow sideways and truncate vertically, and rich text is off so names
        /// containing tags show as typed.
        /// </summary>
        private Text Label(string name, Font font) {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text), typeof(Shadow));
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            rt.SetParent(rect, false);
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, 0f);
            rt.pivot = new Vector2(.5f, 0f);
            rt.anchoredPosition = Vector2.zero;
            Text label = gameObject.GetComponent<Text>();
            label.font = font;
            label.alignment = TextAnchor.MiddleCenter;
            label.supportRichText = false;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.color = new Color(.92f, .96f, .94f, 1f);
            Shadow shadow = gameObject.GetComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, .95f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return label;
        }

        /// <summary>
        /// Boxes are anchored at their parent's bottom centre, so each anchoredPosition.y counts up
        /// from the parent's bottom edge.
        /// </summary>
        private static Image Box(string name, Transform parent, Color color) {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rt = gameObject.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, 0f);
            rt.pivot = new Vector2(.5f, .5f);
            rt.anchoredPosition = Vector2.zero;
            Image image = gameObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Positions every part from the current sizes. With defaults (bar 144 x 8, numbers 16,
        /// name 20, no skin) the border edges are 2, the outer bar is 148 x 12, its bottom sits at
        /// 20 above the numbers, the name starts at 34 and the plate is 200 x 62.
        /// </summary>
        private void UpdateLayout(Settings settings, bool nameOnly, bool showNumbers, string frameStyle) {
            int nameSize = settings.NameFontSize.Value, numberSize = settings.HealthNumberFontSize.Value;
            FrameSkin skin = nameOnly || skins == null ? null : skins.Frame(frameStyle);
            bool insideNumbers = showNumbers && settings.HealthNumbersInsideBar.Value;
            float numberHeight = numberSize + 4f;
            Vector2 size = new Vector2(settings.HealthBarWidth.Value, settings.HealthBarHeight.Value);
            if (insideNumbers) {
                // With numbers inside, the bar grows to fit them: font 16 needs at least 128 wide
                // and 22 high.
                size.x = Mathf.Max(size.x, numberSize * 8f);
                size.y = Mathf.Max(size.y, numberHeight + 2f);
            }
            // Returns early when bar visibility, both font sizes, inner bar size, outline state
            // and skin all match the previous pass; the other fields in this method are derived
            // only from these inputs.
            if (bar.gameObject.activeSelf == !nameOnly && nameText.fontSize == nameSize &&
                numbers.fontSize == numberSize && track.sizeDelta == size &&
                numberOutline.enabled == insideNumbers && ReferenceEquals(skin, activeFrame)) return;
            bar.gameObject.SetActive(!nameOnly);
            // A new skin clears the crystal target, so its cracks appear at their final state
            // instead of animating from the old skin's value.
            if (!ReferenceEquals(skin, activeFrame)) crystalTarget = -1f;
            activeFrame = skin;
            // The edge vector holds the left, right, bottom and top frame thickness, used that way
            // in the offsets below.
            Vector4 edges = skin == null ? Vector4.one * BarBorder : skin.Edges(size.y);
            frame.Apply(skin, edges);
            if (skin != null && skin.WarningLights) {
                // The warning-light layer is only created when a skin first needs it and is reused
                // afterwards.
                if (!beacons) beacons = FrameLayer("Warning lights");
                beacons.Apply(skin, edges, skin.WarningLights);
            } else if (beacons) {
                beacons.enabled = false;
            }
            // The plain border and dark track only show without a skin, because a skin draws its
            // own frame.
            border.enabled = trackImage.enabled = skin == null;
            fill.sprite = skin == null ? null : skin.Fill;
            fill.type = skin == null ? Image.Type.Simple : Image.Type.Sliced;
            nameText.fontSize = nameSize;
            numbers.fontSize = numberSize;
            numberOutline.enabled = insideNumbers;
            numbers.resizeTextForBestFit = insideNumbers;
            numbers.resizeTextMinSize = 8;
            numbers.resizeTextMaxSize = numberSize;
            float innerCenter = size.y / 2f + edges.z;
            float outerWidth = size.x + edges.x + edges.y;
            float outerHeight = size.y + edges.z + edges.w;
            float barBottom = insideNumbers ? 0f : numberHeight;
            float nameY = nameOnly ? NameOnlyY : barBottom + outerHeight + 2f;
            float nameHeight = nameSize + 8f;
            // Without name-only mode the styled name is at least as wide as the outer bar.
            nameWidth = nameOnly ? nameSize * 10f : Mathf.Max(outerWidth, nameSize * 5f);
            rect.sizeDelta = new Vector2(Mathf.Max(nameSize * 10f, outerWidth), nameY + nameHeight);
            nameText.rectTransform.anchoredPosition = new Vector2(0f, nameY);
            nameText.rectTransform.sizeDelta = new Vector2(nameSize * 10f, nameHeight);
            styledName.rectTransform.anchoredPosition = nameText.rectTransform.anchoredPosition;
            styledName.rectTransform.sizeDelta = new Vector2(nameWidth, nameHeight);
            numbers.rectTransform.anchoredPosition = new Vector2(0f, insideNumbers ? innerCenter - numberHeight / 2f : 0f);
            numbers.rectTransform.sizeDelta = new Vector2(insideNumbers ? size.x : Mathf.Max(numberSize * 9f, outerWidth), numberHeight);
            // Shifting the bar by half the difference between right and left edges keeps the inner
            // track centred under the name even when the frame edges are uneven; the track is
            // shifted back by the same amount inside the bar.
            bar.anchoredPosition = new Vector2((edges.y - edges.x) / 2f, barBottom + outerHeight / 2f);
            bar.sizeDelta = new Vector2(outerWidth, outerHeight);
            track.anchoredPosition = new Vector2((edges.x - edges.y) / 2f, innerCenter);
            track.sizeDelta = size;
            fill.rectTransform.anchoredPosition = new Vector2(edges.x, innerCenter);
        }

        /// <summary>
        /// In-game draw: mode, frame and font come from the current settings.
        /// </summary>
        public void Draw(Vector2 position, float scale, float alpha, string playerName, int current, int maximum, Settings settings) {
            Render(position, scale, alpha, playerName, current, maximum, settings, settings.FrameSkin.Value, settings.NameFont.Value, false);
        }

        /// <summary>
        /// Draws a sample plate for the design menu. The plate is scaled to fit the available area,
        /// capped at 1.45, and moved down by half its scaled height so it is centred on the given
        /// point; for example 200 x 62 in 300 x 60 gives a scale of about 0.97.
        /// </summary>
        public void DrawPreview(Vector2 center, Vector2 available, Settings settings, string frameStyle, string fontStyle) {
            FrameSkin skin = skins == null ? null : skins.Frame(frameStyle);
            // Frames with warning lights get 25 of 100 HP and others 78, so the sample fill
            // differs between these skins.
            Render(Vector2.zero, 1f, 1f, "Mitspieler", skin != null && skin.WarningLights ? 25 : 78, 100, settings, frameStyle, fontStyle, true);
            Vector2 size = rect.sizeDelta;
            float scale = Mathf.Min(1.45f, Mathf.Min(available.x / size.x, available.y / size.y));
            rect.localScale = Vector3.one * scale;
            rect.anchoredPosition = center - Vector2.up * ((size.y * scale) / 2f);
        }

        private void Render(Vector2 position, float scale, float alpha, string playerName, int current,
            int maximum, Settings settings, string frameStyle, string fontStyle, bool preview) {
            // Position and scale are set before the layout pass; DrawPreview overrides both
            // afterwards.
            rect.anchoredPosition = position;
            rect.localScale = Vector3.one * scale;
            group.alpha = alpha;
            // The preview ignores the name-only, show-numbers and show-name options so that the
            // full plate always appears.
            bool nameOnly = !preview && settings.NameOnly.Value;
            bool showNumbers = !nameOnly && (preview || settings.ShowNumbers.Value);
            UpdateLayout(settings, nameOnly, showNumbers, frameStyle);
            bool showName = preview || nameOnly || settings.ShowName.Value;
            numbers.enabled = showNumbers;
            // The name is sanitised only when the raw string changes, not on every frame.
            if (lastName != playerName) {
                nameText.text = HealthRules.SafeName(playerName);
                lastName = playerName;
            }
            NameFont nameFont = showName && skins != null ? skins.Font(fontStyle) : null;
            // When Apply reports a styled name is drawn, the plain Text is hidden so the name does
            // not appear twice.
            bool styled = styledName.Apply(nameFont, nameText.text, settings.NameFontSize.Value, nameWidth);
            nameText.enabled = showName && !styled;
            if (!nameOnly) {
                // The HP string is rebuilt only when current or maximum changes; a negative
                // current is shown as 0.
                if (lastCurrent != current || lastMaximum != maximum) {
                    numbers.text = Mathf.Max(0, current) + " / " + maximum;
                    lastCurrent = current;
                    lastMaximum = maximum;
                }
                float amount = HealthRules.Fraction(current, maximum);
                // The fill width is the inner track width times the fraction from
                // HealthRules.Fraction.
                fill.rectTransform.sizeDelta = new Vector2(track.sizeDelta.x * amount, track.sizeDelta.y);
                activeBand = HealthRules.Band(current);
                fill.color = FillColor(activeBand);
                UpdateWarningEffect(settings.AnimateWarningLights.Value);
            }
            if (!root.activeSelf) root.SetActive(true);
        }

        /// <summary>
        /// Red and yellow bands use fixed colours; the healthy band takes the skin's own colour or
        /// the default green.
        /// </summary>
        private Color FillColor(HealthBand band) {
            if (band == HealthBand.Red) return Red;
            if (band == HealthBand.Yellow) return Yellow;
            return activeFrame != null ? activeFrame.HealthyColor : Green;
        }

        /// <summary>Animates frame lights without touching health every rendered frame.</summary>
        public void UpdateWarningEffect(bool animate) {
            // Returns unless a skin with warning lights is active and its layer exists.
            if (!beacons || activeFrame == null || !activeFrame.WarningLights) return;
            if (activeFrame.HasCrystalDecay) {
                UpdateCrystalDecay(animate, Time.unscaledTime);
                return;
            }
            beacons.enabled = activeBand == HealthBand.Red;
            if (!beacons.enabled) return;
            // The cosine runs at 5π/3 rad/s, a 1.2 s cycle; pulse goes 0 to 1 and the squared
            // alpha 0.25 to 1. With animation off the lights hold at 0.80.
            float pulse = animate ? 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * (Mathf.PI * 5f / 3f)) : 0f;
            beacons.canvasRenderer.SetAlpha(animate ? 0.25f + 0.75f * pulse * pulse : 0.80f);
        }

        /// <summary>
        /// Crystal skins show cracks in proportion to a damage level that follows the band's
        /// numeric value. It is snapped when animation is off or no previous target exists, and
        /// otherwise moved toward the target recorded on the previous call at 1 unit per 0.48 s of
        /// unscaled time.
        /// </summary>
        private void UpdateCrystalDecay(bool animate, float now) {
            float target = (int)activeBand;
            if (!animate || crystalTarget < 0f) crystalDamage = target;
            else crystalDamage = Mathf.MoveTowards(crystalDamage, crystalTarget,
                Mathf.Max(0f, now - crystalUpdatedAt) / 0.48f);
            crystalTarget = target;
            crystalUpdatedAt = now;
            // Rounds the damage to a crack count; when that count is 0 the layer is disabled.
            int visibleCracks = Mathf.RoundToInt(crystalDamage * FrameSkin.CrackStepsPerBand);
            beacons.enabled = visibleCracks > 0;
            if (!beacons.enabled) return;
            // Animated shards step at 10 frames per second and wrap at ShardFrames; the static
            // case passes ShardFrames itself.
            int effectFrame = animate ? Mathf.FloorToInt(now * 10f) % FrameSkin.ShardFrames : FrameSkin.ShardFrames;
            // The light alpha stays 0 until damage passes 1 and reaches 255 at 2; for example
            // damage 1.5 gives 128.
            byte lightAlpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(crystalDamage - 1f) * 255f);
            beacons.ShowCrystalDecay(FrameSkin.ShardFrames + visibleCracks, effectFrame, lightAlpha);
        }

        /// <summary>
        /// Only one native label is hidden at a time: another label restores the previous one
        /// first, and a missing or already disabled label is not taken over.
        /// </summary>
        public void ReplaceNativeName(Graphic label) {
            if (hiddenNativeName != label) RestoreNativeName();
            if (!label || !label.enabled) return;
            hiddenNativeName = label;
            label.enabled = false;
        }

        /// <summary>
        /// The Unity bool check skips a destroyed label, and the reference is cleared either way.
        /// </summary>
        private void RestoreNativeName() {
            if (hiddenNativeName) hiddenNativeName.enabled = true;
            hiddenNativeName = null;
        }

        /// <summary>
        /// Resets the line-of-sight time and the crystal target so the next appearance starts
        /// fresh, deactivates the root only if it is active, and gives the native name back.
        /// </summary>
        public void Hide() {
            LastClearSight = float.NegativeInfinity;
            crystalTarget = -1f;
            if (root && root.activeSelf) root.SetActive(false);
            RestoreNativeName();
        }

        /// <summary>
        /// Restores the native label before destroying the UI so the game's name is not left
        /// disabled.
        /// </summary>
        public void Dispose() {
            RestoreNativeName();
            if (root) UnityEngine.Object.Destroy(root);
        }
    }
}
