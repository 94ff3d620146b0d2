/*
 * Draws on-screen health nameplates for other players. Awake builds the settings, reflection
 * bindings, an overlay canvas and the appearance menu; Update handles hotkeys; LateUpdate
 * refreshes plates. Plates live in a dictionary keyed by avatar, which SyncPlayers reconciles with
 * the game's player list at most twice a second. Each frame filters players, projects a head
 * anchor into the viewport, optionally tests line of sight with raycasts, and draws. Scene changes
 * and destruction dispose all plates, and any exception during a refresh hides them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace NearbyHealth;

/// <summary>
/// The high execution order makes this script run after default-ordered scripts, so avatars and the
/// camera have moved before plates are placed.
/// </summary>
[BepInPlugin(Guid, "REPO Nearby Health", Version)]
[BepInProcess("REPO.exe")]
[DefaultExecutionOrder(10000)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.renratia.repo.nearbyhealth", Version = "1.6.7";
    /// <summary>
    /// Ordered from best to worst; Sample relies on this order to keep the least obstructed result.
    /// </summary>
    private enum Sight { Clear, Item, Wall }
    private Settings settings; private GameBindings bindings; private Canvas canvas; private Font font; private SkinAssets skins; private AppearanceMenu appearanceMenu; private bool ready;
    /// <summary>
    /// Holds one nameplate per remote avatar.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, Nameplate> plates = new();
    /// <summary>
    /// Scratch list reused by SyncPlayers, because entries cannot be removed from the dictionary
    /// while it is being enumerated.
    /// </summary>
    private readonly List<PlayerAvatar> removed = new();
    /// <summary>
    /// Fixed buffer for non-allocating raycasts; a cast that fills it falls back to RaycastAll.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[64];
    private int worldOcclusionLayers, looseObjectLayers;
    /// <summary>
    /// Deadlines in unscaled time: nextScan throttles player syncing and nextError limits error
    /// logging to once per 30 seconds.
    /// </summary>
    private float nextScan, nextError;
    /// <summary>
    /// Any setup failure logs and disables the component, and leaves ready false, so Update and
    /// LateUpdate do nothing.
    /// </summary>
    void Awake()
    {
        try
        {
            settings = new Settings(Config); bindings = new GameBindings();
            // Removes the player layer from the vision-blocking layers so player colliders never
            // count as cover.
            worldOcclusionLayers = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
            looseObjectLayers = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (!font) throw new InvalidOperationException("Unity LegacyRuntime.ttf is unavailable.");
            skins = new SkinAssets(Logger);
            var go = new GameObject("NearbyHealth.LocalUI", typeof(RectTransform), typeof(Canvas)); go.transform.SetParent(transform, false);
            canvas = go.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 15;
            appearanceMenu = new AppearanceMenu(transform, font, skins, settings, Config);
            SceneManager.activeSceneChanged += OnSceneChanged;
            ready = true; Logger.LogInfo("Nearby Health " + Version + " loaded; local UI. Unity " + Application.unityVersion);
        }
        catch (Exception e) { Logger.LogError("Nearby Health disabled: " + e); enabled = false; }
    }
    void Update()
    {
        // An open game menu takes priority: it closes the appearance menu and suppresses every
        // hotkey.
        if (!ready) return; if (bindings.MenuOpen()) { if (appearanceMenu.IsOpen) appearanceMenu.Close(); return; }
        if (settings.DesignMenuKey.IsDown()) { if (appearanceMenu.IsOpen) appearanceMenu.Close(); else appearanceMenu.Open(); return; }
        // While the appearance menu is open it receives all input, so the reload and toggle keys
        // are ignored.
        if (appearanceMenu.IsOpen) { appearanceMenu.HandleInput(); return; }
        if (settings.ReloadKey.IsDown()) { try { Config.Reload(); Logger.LogInfo("Configuration reloaded."); } catch (Exception e) { Logger.LogWarning("Config reload failed: " + e.Message); } }
        if (settings.ToggleKey.IsDown()) settings.Enabled.Value = !settings.Enabled.Value;
        if (settings.NameOnlyKey.IsDown()) settings.NameOnly.Value = !settings.NameOnly.Value;
    }
    /// <summary>
    /// Catches errors each frame so a failing avatar does not keep throwing unseen. Plates are
    /// hidden, and the log is written at most every 30 seconds.
    /// </summary>
    void LateUpdate() { if (!ready) return; try { Refresh(); } catch (Exception e) { HideAll(); if (Time.unscaledTime >= nextError) { Logger.LogError("Nearby Health update failed; hiding UI: " + e); nextError = Time.unscaledTime + 30; } } }
    private void Refresh()
    {
        var local = PlayerAvatar.instance; var director = GameDirector.instance;
        // Hides everything outside active play: plugin off, no local avatar, a menu level, the
        // local player disabled or dead, a non-main director state, or the pause menu when
        // HideInMenus is set.
        if (!settings.Enabled.Value || !local || !director || !RunManager.instance || SemiFunc.MenuLevel() || bindings.Unavailable(local) || director.currentState != GameDirector.gameState.Main ||
            settings.HideInMenus.Value && MenuPageEsc.instance && MenuPageEsc.instance.gameObject.activeInHierarchy) { HideAll(); return; }
        var camera = director.MainCamera; if (!camera || !camera.isActiveAndEnabled) { HideAll(); return; }
        if (Time.unscaledTime >= nextScan) { SyncPlayers(director.PlayerList, local); nextScan = Time.unscaledTime + .5f; }
        // Normalizes scale to 1080 pixels, so at a height of 1440 with Scale 1 plates draw at
        // about 1.33.
        var cameraPosition = camera.transform.position; float range = settings.Range, scale = Screen.height / 1080f * settings.Scale; bool nameOnly = settings.NameOnly.Value; float headOffset = settings.HeadOffset;
        foreach (var pair in plates)
        {
            var player = pair.Key; var plate = pair.Value;
            if (!player || !player.isActiveAndEnabled || bindings.IsLocal(player) || bindings.Unavailable(player) || !player.playerHealth || player.playerHealth.isMenuAvatar || !player.playerAvatarVisuals || !player.playerAvatarVisuals.gameObject.activeInHierarchy) { plate.Hide(); continue; }
            // Without health data a plate is still shown in name-only mode.
            bool hasHealth = bindings.HasHealth(player.playerHealth); if (!hasHealth && !nameOnly) { plate.Hide(); continue; }
            var visuals = player.playerAvatarVisuals; var head = visuals.headLookAtTransform; if (!head) { plate.Hide(); continue; }
            var headPosition = head.position; float distance = Vector3.Distance(cameraPosition, headPosition);
            var anchor = headPosition + Vector3.up * headOffset; var view = camera.WorldToViewportPoint(anchor);
            if (!HealthRules.InView(distance, range, view.x, view.y, view.z, camera.nearClipPlane)) { plate.Hide(); continue; }
            // When line of sight is not required, LastClearSight is set to negative infinity, so
            // the grace window has already expired if the option is enabled later.
            if (settings.RequireLineOfSight.Value)
            {
                var top = visuals.bodyTopUpTransform; var torso = top ? top.position : headPosition;
                var sight = GetSight(cameraPosition, headPosition, torso, camera.transform.right, camera.transform.up);
                // A clear view stamps the time. A wall hides the plate at once, but an item hides
                // it only once the grace window since the last clear view has passed.
                if (sight == Sight.Clear) plate.LastClearSight = Time.unscaledTime;
                if (sight == Sight.Wall || (sight == Sight.Item && !HealthRules.KeepDuringItemOcclusion(Time.unscaledTime, plate.LastClearSight))) { plate.Hide(); continue; }
            }
            else plate.LastClearSight = float.NegativeInfinity;
            int current = 0, maximum = 0;
            // Reads health only when it is set, and a zero or negative current or maximum hides
            // the plate. In name-only mode without health, 0 and 0 are passed to Draw.
            if (hasHealth) { bindings.ReadHealth(player.playerHealth, out current, out maximum); if (maximum <= 0 || current <= 0) { plate.Hide(); continue; } }
            float opacity = settings.Opacity * HealthRules.Fade(distance, range, settings.FadeDistance);
            float distanceScale = 1f;
            // Name-only plates scale by 5/distance clamped to 0.8–1.1: at 2 units that is 1.1, at
            // 10 units it is 0.8.
            if (settings.DistanceScaling.Value) distanceScale = nameOnly ? Mathf.Clamp(5f / Mathf.Max(distance, .1f), .8f, 1.1f) : HealthRules.HealthPlateDistanceScale(distance, settings.FarHealthScale);
            // Converts the viewport anchor to screen pixels.
            plate.Draw(new Vector2(view.x * Screen.width, view.y * Screen.height), scale * distanceScale, opacity, bindings.PlayerName(player), current, maximum, settings);
            plate.ReplaceNativeName(bindings.NativeNameGraphic(player));
        }
    }
    private void SyncPlayers(List<PlayerAvatar> players, PlayerAvatar local)
    {
        removed.Clear();
        // Marks destroyed avatars, players no longer listed, and the local avatar for disposal.
        foreach (var pair in plates) if (!pair.Key || !players.Contains(pair.Key) || pair.Key == local) removed.Add(pair.Key);
        foreach (var player in removed) { plates[player].Dispose(); plates.Remove(player); }
        // The local player is excluded both by reference and by the reflected isLocal flag.
        foreach (var player in players)
            if (player && player != local && !bindings.IsLocal(player) && !plates.ContainsKey(player)) plates.Add(player, new Nameplate(canvas.transform, font, skins));
    }
    /// <summary>
    /// Casts to the head, then to four points offset around it. If the torso is more than 0.1 units
    /// from the head, it also casts to the torso and two side points. The first clear ray wins;
    /// otherwise the least obstructed result seen is returned.
    /// </summary>
    private Sight GetSight(Vector3 origin, Vector3 head, Vector3 torso, Vector3 cameraRight, Vector3 cameraUp)
    {
        // Combines the built-in vision mask with the user's OcclusionMask setting.
        int mask = worldOcclusionLayers & settings.OcclusionMask.Value; var best = TraceSight(origin, head, mask);
        // The offsets are 0.1 units sideways and 0.08 units vertically, in camera space.
        var xOffset = cameraRight * .1f; var yOffset = cameraUp * .08f;
        if (best == Sight.Clear || Sample(origin, head - xOffset, mask, ref best) || Sample(origin, head + xOffset, mask, ref best) || Sample(origin, head - yOffset, mask, ref best) || Sample(origin, head + yOffset, mask, ref best))
            return Sight.Clear;
        if ((torso - head).sqrMagnitude > .01f && (Sample(origin, torso, mask, ref best) || Sample(origin, torso - xOffset, mask, ref best) || Sample(origin, torso + xOffset, mask, ref best)))
            return Sight.Clear;
        return best;
    }
    private bool Sample(Vector3 origin, Vector3 target, int mask, ref Sight best)
    {
        // Lowers best when this ray is less obstructed, using the enum order, and reports whether
        // the ray was clear.
        var sample = TraceSight(origin, target, mask); if (sample < best) best = sample; return sample == Sight.Clear;
    }
    private Sight TraceSight(Vector3 origin, Vector3 target, int mask)
    {
        // Treats targets within 0.01 units as visible, which also avoids normalizing a near-zero
        // vector.
        var delta = target - origin; float distance = delta.magnitude; if (distance < .01f) return Sight.Clear;
        int count = Physics.RaycastNonAlloc(origin, delta / distance, hits, distance, mask, QueryTriggerInteraction.Ignore);
        // A full buffer may mean hits were dropped, so the cast repeats with RaycastAll to see
        // every collider.
        var detected = hits; if (count == hits.Length) { detected = Physics.RaycastAll(origin, delta / distance, distance, mask, QueryTriggerInteraction.Ignore); count = detected.Length; }
        var result = Sight.Clear;
        // Hits are unordered, so each one is checked: any wall returns at once, while items only
        // downgrade the result.
        for (int i = 0; i < count; i++)
        {
            var sight = Obstruction(detected[i].collider);
            if (sight == Sight.Wall) return Sight.Wall;
            if (sight == Sight.Item) result = Sight.Item;
        }
        return result;
    }
    private Sight Obstruction(Collider collider)
    {
        // Colliders belonging to players, their pushers or tumble objects never block.
        if (!collider || collider.GetComponentInParent<PlayerPhysPusher>() || collider.GetComponentInParent<PlayerAvatar>() || collider.GetComponentInParent<PlayerTumble>()) return Sight.Clear;
        if (collider.CompareTag("Wall") || collider.GetComponentInParent<BreakableWall>() || collider.GetComponentInParent<BreakableFloor>()) return Sight.Wall;
        // Loose objects are recognized by layer, by component or by tag.
        if ((looseObjectLayers & (1 << collider.gameObject.layer)) != 0 || collider.GetComponentInParent<PhysGrabObject>() || collider.CompareTag("Phys Grab Object")) return Sight.Item;
        // Any collider matching none of the checks above counts as a wall.
        return Sight.Wall;
    }
    private void HideAll() { foreach (var plate in plates.Values) plate.Hide(); }
    /// <summary>
    /// Resetting nextScan forces a player sync on the next refresh.
    /// </summary>
    private void Clear() { foreach (var plate in plates.Values) plate.Dispose(); plates.Clear(); nextScan = 0; }
    private void OnSceneChanged(Scene previous, Scene next) { appearanceMenu?.Close(); Clear(); }
    void OnDisable() { appearanceMenu?.Close(); HideAll(); }
    /// <summary>
    /// Unsubscribes from the static scene event before disposing plates, the canvas, the menu and
    /// the skin assets.
    /// </summary>
    void OnDestroy() { SceneManager.activeSceneChanged -= OnSceneChanged; Clear(); if (canvas) Destroy(canvas.gameObject); appearanceMenu?.Dispose(); skins?.Dispose(); }
}
