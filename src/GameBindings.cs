/*
 * Reads private state from the game's player, health and menu objects through reflection and
 * exposes it as typed queries. Every field is resolved when an instance is built. A renamed or
 * retyped game field therefore makes the constructor throw rather than fail during a frame, and
 * Plugin.Awake catches that and disables the plugin.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
namespace NearbyHealth;

internal sealed class GameBindings
{
    /// <summary>
    /// Looks up an instance field of either visibility and insists on the exact type, so the later
    /// unboxing casts such as (int) and (bool) cannot fail on a read.
    /// </summary>
    private static FieldInfo Field(Type owner, string name, Type expected)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        var field = owner.GetField(name, flags); if (field == null || field.FieldType != expected) throw new MissingFieldException(owner.FullName, name + " (expected " + expected.Name + ")"); return field;
    }
    private readonly FieldInfo health = Field(typeof(PlayerHealth), "health", typeof(int));
    private readonly FieldInfo maxHealth = Field(typeof(PlayerHealth), "maxHealth", typeof(int));
    private readonly FieldInfo healthSet = Field(typeof(PlayerHealth), "healthSet", typeof(bool));
    private readonly FieldInfo isLocal = Field(typeof(PlayerAvatar), "isLocal", typeof(bool));
    private readonly FieldInfo isDisabled = Field(typeof(PlayerAvatar), "isDisabled", typeof(bool));
    private readonly FieldInfo deadSet = Field(typeof(PlayerAvatar), "deadSet", typeof(bool));
    private readonly FieldInfo playerName = Field(typeof(PlayerAvatar), "playerName", typeof(string));
    private readonly FieldInfo worldSpaceName = Field(typeof(PlayerAvatar), "worldSpaceUIPlayerName", typeof(WorldSpaceUIPlayerName));
    private readonly FieldInfo currentMenuPage = Field(typeof(MenuManager), "currentMenuPage", typeof(MenuPage));
    /// <summary>
    /// True only when a menu manager exists and its current page value converts to true. The plugin
    /// uses this to step aside while a game menu is shown.
    /// </summary>
    public bool MenuOpen() => MenuManager.instance && (MenuPage)currentMenuPage.GetValue(MenuManager.instance);
    public bool IsLocal(PlayerAvatar player) => (bool)isLocal.GetValue(player);
    public bool Unavailable(PlayerAvatar player) => (bool)isDisabled.GetValue(player) || (bool)deadSet.GetValue(player);
    public bool HasHealth(PlayerHealth value) => (bool)healthSet.GetValue(value);
    public void ReadHealth(PlayerHealth value, out int current, out int maximum) { current = (int)health.GetValue(value); maximum = (int)maxHealth.GetValue(value); }
    /// <summary>
    /// Prefers the network owner's non-empty nickname, then the reflected name. The fixed fallback
    /// is used only when that name is null, because ?? binds tighter than the conditional operator.
    /// </summary>
    public string PlayerName(PlayerAvatar player) => player.photonView && player.photonView.Owner != null && !string.IsNullOrEmpty(player.photonView.Owner.NickName) ? player.photonView.Owner.NickName : (string)playerName.GetValue(player) ?? "Mitspieler";
    /// <summary>
    /// Returns the text of the game's own floating name so the plate can replace it, or null when
    /// that name object is absent.
    /// </summary>
    public Graphic NativeNameGraphic(PlayerAvatar player) { var value = (WorldSpaceUIPlayerName)worldSpaceName.GetValue(player); return value ? value.text : null; }
}
