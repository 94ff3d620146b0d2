/*
 * Builds a hidden screen-space overlay panel where two string config entries, the frame skin and
 * the name font, can each be set to one of their allowed values while a preview shows the result.
 * Open loads the saved values into a draft of indices. HandleInput reads key-down events, so it
 * needs calling once per frame while IsOpen; it switches rows, cycles the draft and applies it.
 * Refresh redraws the rows and the preview from the draft, so the config changes only when Apply
 * writes both entries and saves once.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace NearbyHealth;

internal sealed class AppearanceMenu
{
    const float Width = 396, Height = 342;
    static readonly Color Background = new(.055f,.074f,.085f,.98f), Surface = new(.082f,.107f,.119f,1), Selected = new(.13f,.25f,.25f,1), Accent = new(.53f,.96f,.83f,1), Ink = new(.94f,.97f,.97f,1), Quiet = new(.71f,.78f,.80f,1);
    readonly ConfigFile config; readonly Settings settings; readonly Canvas canvas; readonly RectTransform panel; readonly Nameplate preview;
    /// <summary>
    /// draft holds one index into choices per row: index 0 is the frame skin and index 1 is the
    /// name font.
    /// </summary>
    readonly ConfigEntry<string>[] entries; readonly string[][] choices; readonly int[] draft = new int[2]; readonly Image[] backgrounds = new Image[2], markers = new Image[2];
    readonly Text status; readonly Text[] values = new Text[2]; int row; public bool IsOpen => panel.gameObject.activeSelf;

    public AppearanceMenu(Transform parent, Font font, SkinAssets skins, Settings settings, ConfigFile config)
    {
        this.settings = settings; this.config = config;
        entries = [settings.FrameSkin, settings.NameFont];
        // The cast throws if an entry's acceptable values are not an AcceptableValueList<string>;
        // choices[i] runs parallel to entries[i].
        choices = Array.ConvertAll(entries, entry => ((AcceptableValueList<string>)entry.Description.AcceptableValues).AcceptableValues);
        var host = new GameObject(nameof(NearbyHealth) + ".Designs", typeof(RectTransform), typeof(Canvas));
        host.transform.SetParent(parent, false); canvas = host.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 25;
        // Setting the anchors and pivot to (1,1) overrides Rect's bottom-left setup, so the panel
        // hangs from the canvas's top-right corner; Resize sets the offset.
        panel = Rect("Design menu", canvas.transform, 0, 0, Width, Height); panel.anchorMin = panel.anchorMax = panel.pivot = Vector2.one; ImageFor(panel, Background);
        ImageFor(Rect("Top rule", panel, 0, Height - 2, Width, 2), Accent);
        Label(panel, font, "Designs", 18, Height - 55, 360, 36, 25, Ink, style: FontStyle.Bold);
        BuildRow(0, font, "Rahmen", Height - 105); BuildRow(1, font, "Namensschrift", Height - 155);
        ImageFor(Rect("Preview area", panel, 18, 57, 360, 119), Surface);
        Label(panel, font, "Vorschau", 30, 147, 160, 23, 14, Quiet);
        preview = new(panel, font, skins);
        Label(panel, font, "↑ ↓  Zeile     ← →  Stil", 18, 31, 360, 23, 15, Quiet);
        status = Label(panel, font, "Enter  Speichern     Rücktaste  Schließen", 18, 7, 360, 23, 15, Ink);
        // Starting closed leaves both the panel and the canvas hidden until Open.
        Close();
    }

    void BuildRow(int index, Font font, string label, float y)
    {
        backgrounds[index] = ImageFor(Rect(label, panel, 18, y, 360, 42), Surface); markers[index] = ImageFor(Rect("Selected", panel, 18, y, 3, 42), Accent);
        Label(panel, font, label, 31, y, 121, 42, 17, Ink); values[index] = Label(panel, font, "", 147, y, 216, 42, 17, Ink, TextAnchor.MiddleRight);
    }

    public void Open()
    {
        // IndexOf returns -1 for a saved value that is not in the list, and Max turns that into
        // the first choice.
        for (var index = 0; index < draft.Length; index++) draft[index] = Mathf.Max(0, Array.IndexOf(choices[index], entries[index].Value));
        // SetActive must come before Resize, because Resize enables the canvas only when IsOpen is
        // already true.
        row = 0; status.text = "Enter  Speichern     Rücktaste  Schließen"; panel.gameObject.SetActive(true); Resize(); Refresh();
    }

    public void Close() { panel.gameObject.SetActive(false); canvas.enabled = false; }
    public void Dispose() { if (canvas) UnityEngine.Object.Destroy(canvas.gameObject); }

    public void HandleInput()
    {
        // Resizing on every call follows changes to the screen size.
        Resize(); preview.UpdateWarningEffect(settings.AnimateWarningLights.Value);
        // Returning here keeps other keys from acting on a menu that was just closed.
        if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)) SelectOtherRow();
        if (Input.GetKeyDown(KeyCode.LeftArrow)) Cycle(-1); else if (Input.GetKeyDown(KeyCode.RightArrow)) Cycle(1);
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Apply();
    }

    /// <summary>
    /// With two rows, 1 - row toggles between 0 and 1, so Up and Down do the same thing.
    /// </summary>
    void SelectOtherRow() { row = 1 - row; Refresh(); }
    /// <summary>
    /// Adding items.Length keeps the left operand non-negative, because % keeps the sign: with
    /// draft 0, direction -1 and 3 items, (0 - 1 + 3) % 3 = 2, which wraps to the last item.
    /// </summary>
    void Cycle(int direction) { var items = choices[row]; draft[row] = (draft[row] + direction + items.Length) % items.Length; Refresh(); }

    void Apply()
    {
        var frameSkin = choices[0][draft[0]]; var nameFont = choices[1][draft[1]]; var savedFrameSkin = entries[0].Value; var savedNameFont = entries[1].Value;
        // Turning off SaveOnConfigSet turns the two assignments into one Save. If saving fails,
        // both entries go back to their old values, the retry hint is shown, and the menu stays
        // open. An unchanged draft skips saving.
        if (frameSkin != savedFrameSkin || nameFont != savedNameFont) { var save = config.SaveOnConfigSet; config.SaveOnConfigSet = false; try { entries[0].Value = frameSkin; entries[1].Value = nameFont; config.Save(); } catch (Exception) { entries[0].Value = savedFrameSkin; entries[1].Value = savedNameFont; status.text = "Speichern fehlgeschlagen · erneut Enter drücken"; return; } finally { config.SaveOnConfigSet = save; } }
        Close();
    }

    void Resize()
    {
        // At 1920×1080, 1080/840 ≈ 1.29 and 1920/460 ≈ 4.17; the smaller, 1.29, is within the
        // clamp range.
        var scale = Mathf.Clamp(Mathf.Min(Screen.height / 840f, Screen.width / 460f), .15f, 1.6f);
        // Scaling the offset keeps the corner margin in proportion to the panel.
        panel.localScale = Vector3.one * scale; panel.anchoredPosition = new Vector2(-26, -34) * scale; canvas.enabled = IsOpen;
    }

    void Refresh()
    {
        for (var index = 0; index < draft.Length; index++) { var selected = index == row; markers[index].enabled = selected; backgrounds[index].color = selected ? Selected : Surface; values[index].color = selected ? Accent : Ink; values[index].text = "‹  " + choices[index][draft[index]] + "  ›"; }
        // The preview uses the draft choices rather than the saved entries.
        preview.DrawPreview(new(198, 105), new(328, 83), settings, choices[0][draft[0]], choices[1][draft[1]]);
    }

    /// <summary>
    /// With anchors and pivot at zero, x and y measure from the parent's lower-left corner.
    /// </summary>
    static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
    { var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); rect.SetParent(parent, false); rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; rect.anchoredPosition = new(x, y); rect.sizeDelta = new(width, height); return rect; }
    /// <summary>
    /// Images never catch pointer raycasts, so the menu responds only to keys.
    /// </summary>
    static Image ImageFor(RectTransform rect, Color fill) { var image = rect.gameObject.AddComponent<Image>(); image.color = fill; image.raycastTarget = false; return image; }
    /// <summary>
    /// Rich text is off, so labels and choice strings show literally.
    /// </summary>
    static Text Label(Transform parent, Font font, string label, float x, float y, float width, float height, int size, Color color, TextAnchor alignment = TextAnchor.MiddleLeft, FontStyle style = FontStyle.Normal)
    { var text = Rect(label, parent, x, y, width, height).gameObject.AddComponent<Text>(); text.font = font; text.text = label; text.fontSize = size; text.fontStyle = style; text.color = color; text.alignment = alignment; text.supportRichText = false; text.raycastTarget = false; return text; }
}
