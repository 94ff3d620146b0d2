/*
 * Unit checks of the rules the plates rest on: HealthRules and Settings are called directly,
 * private members are reached by reflection under their names, and design-menu edge cases run
 * through a Harness, so a renamed private member fails here only at run time.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace NearbyHealth.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// 25 and below is band 2, 26 to 49 band 1, 50 and up band 0.
    /// </summary>
    [Theory]
    [InlineData(25, 2)]
    [InlineData(26, 1)]
    [InlineData(49, 1)]
    [InlineData(50, 0)]
    public void BandLimits(int current, int band) => Assert.Equal(band, (int)HealthRules.Band(current));

    /// <summary>
    /// Fade falls linearly over the last width before range: (20 − 17) / 5 = 0.6; a width above the
    /// range is capped at it, (20 − 10) / 20 = 0.5.
    /// </summary>
    [Theory]
    [InlineData(17, 20, 5, .6f)]
    [InlineData(20, 20, 5, 0)]
    [InlineData(19, 20, 0, 1)]
    [InlineData(10, 20, 30, .5f)]
    public void Fade(float distance, float range, float width, float expected) => Assert.Equal(expected, HealthRules.Fade(distance, range, width), 4);

    /// <summary>
    /// Distance must stay below the limit 10, x and y must lie within 0 to 1 with the ends included
    /// (x = 0, y = 1 pass), and z must exceed 0.3.
    /// </summary>
    [Theory]
    [InlineData(5, 0, 1, 1, true)]
    [InlineData(10, .5f, .5f, 1, false)]
    [InlineData(5, 1.01f, .5f, 1, false)]
    [InlineData(5, .5f, -.01f, 1, false)]
    [InlineData(5, .5f, .5f, .3f, false)]
    public void InViewEdges(float distance, float x, float y, float z, bool expected) => Assert.Equal(expected, HealthRules.InView(distance, 10, x, y, z, .3f));

    /// <summary>
    /// 1 at distance 5, larger nearer, and never below the 0.6 minimum, which 20 already reaches.
    /// </summary>
    [Theory]
    [InlineData(4, 1.1f)]
    [InlineData(5, 1)]
    [InlineData(8.5f, .8f)]
    [InlineData(20, .6f)]
    public void HealthPlateDistanceScale(float distance, float expected) => Assert.Equal(expected, HealthRules.HealthPlateDistanceScale(distance, .6f), 4);

    /// <summary>
    /// Control and zero-width characters are dropped and spaces trimmed, nothing left gives
    /// Mitspieler, and more than 22 characters keep 21 plus an ellipsis, each emoji counting as
    /// one.
    /// </summary>
    [Theory]
    [InlineData("\u0001Bob\u200B ", "Bob")]
    [InlineData("   ", "Mitspieler")]
    [InlineData("\u0007", "Mitspieler")]
    [InlineData("abcdefghijklmnopqrstuv", "abcdefghijklmnopqrstuv")]
    [InlineData("abcdefghijklmnopqrstuvw", "abcdefghijklmnopqrstu…")]
    [InlineData("😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀", "😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀😀…")]
    public void SafeName(string input, string expected) => Assert.Equal(expected, HealthRules.SafeName(input));

    [Theory]
    [InlineData(float.NaN, 7)]
    [InlineData(float.PositiveInfinity, 7)]
    [InlineData(-3, 0)]
    [InlineData(5, 1)]
    public void Bounded(float value, float expected) => Assert.Equal(expected, HealthRules.Bounded(value, 0, 1, 7));

    [Theory]
    [InlineData("F5 + LeftShift", true)]
    [InlineData("F5", true)]
    [InlineData("None", false)]
    [InlineData("  ", false)]
    [InlineData("F5 + Nope", false)]
    [InlineData("9999", false)]
    public void ParseShortcut(string text, bool down)
    {
        Engine.Press(KeyCode.F5, KeyCode.LeftShift);
        // With F5 and LeftShift held, "F5" alone also matches despite the extra key, while None,
        // blank, an unknown key or a bare number are never down.
        Assert.Equal(down, Settings.ParseShortcut(text).IsDown());
        Engine.Frame();
    }

    [Fact]
    public void DesignMenuCyclesPastEitherEnd()
    {
        using var harness = new Harness();
        Assert.Contains("Text #87F5D4FF \"‹  Kristallmine  ›\"", harness.Show("press F5 LeftShift", "press LeftArrow"));
        Assert.Contains("Text #87F5D4FF \"‹  Standard  ›\"", harness.Show("press RightArrow"));
    }

    [Fact]
    public void DesignMenuEscapeDropsTheDraft()
    {
        using var harness = new Harness();
        // Escape throws the draft away: the file keeps Standard and reopening the menu starts from
        // it again.
        harness.Show("press F5 LeftShift", "press RightArrow", "press Escape");
        Assert.Contains("FrameSkin = Standard", harness.Config);
        Assert.Contains("Text #87F5D4FF \"‹  Standard  ›\"", harness.Show("press F5 LeftShift"));
    }

    [Fact]
    public void DesignMenuFailedSaveKeepsTheOldValuesAndStaysOpen()
    {
        using var harness = new Harness();
        File.Delete(harness.ConfigPath);
        // A directory in the config's place makes saving fail; the menu asks for another Enter and
        // the plate keeps the old Standard green bar.
        Directory.CreateDirectory(harness.ConfigPath);
        var shown = harness.Show("player Bob 80 100 0 1.5 5", "wait 0.5", "press F5 LeftShift", "press RightArrow", "press Return", "wait 0.1");
        Assert.Contains("\"Speichern fehlgeschlagen · erneut Enter drücken\"", shown);
        Assert.Contains("Health at (2, 6) size (115.2, 8) Image #47D67AFF", shown);
    }

    [Fact]
    public void MissingAssetIsLoggedAndGivesNull()
    {
        var tryLoad = typeof(SkinAssets).GetMethod("TryLoad", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(FrameSkin));
        var log = new StringWriter();
        Console.SetOut(log);
        Func<FrameSkin> load = () => throw new FileNotFoundException("Nope.png");
        // The loader's exception is caught: TryLoad gives null and logs the name with the message,
        // which this test reads from Console output.
        Assert.Null(tryLoad.Invoke(null, new object[] { new ManualLogSource("Test"), "Nope", load }));
        Assert.Contains("Nearby Health asset Nope unavailable: Nope.png", log.ToString());
    }

    [Theory]
    [InlineData("health", typeof(float))]
    [InlineData("armor", typeof(int))]
    public void GameFieldMissingOrRetypedThrows(string name, Type type)
    {
        var field = typeof(GameBindings).GetMethod("Field", BindingFlags.NonPublic | BindingFlags.Static);
        // Field throws MissingFieldException for health asked as float and for armor asked as int,
        // and Invoke wraps it in TargetInvocationException.
        var error = Assert.Throws<TargetInvocationException>(() => field.Invoke(null, new object[] { typeof(PlayerHealth), name, type }));
        Assert.IsType<MissingFieldException>(error.InnerException);
    }

    [Fact]
    public void CrystalOverlayDrawsItsAtlasCell()
    {
        using var harness = new Harness("[Appearance]\nFrameSkin = Kristallmine\nAnimateWarningLights = false\n");
        harness.Show("player Bob 40 100 0 1.5 5", "wait 0.5");
        var beacons = Field(((IDictionary)Field(harness.Scenario.Plugin, "plates")).Values.Cast<object>().Single(), "beacons");
        // Damage 1 shows crack frame 24 + 8 = 32: column 0 and, counted from the bottom, row 10 - 8 = 2 of the 4 × 11 atlas.
        var us = (float[])Field(beacons, "us");
        var vs = (float[])Field(beacons, "vs");
        Assert.Equal((0f, .25f, 2 / 11f, 3 / 11f), (us[0], us[3], vs[0], vs[3]));
    }

    private static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
}
