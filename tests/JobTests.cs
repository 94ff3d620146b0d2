/*
 * End-to-end checks of the plug-in: each test builds a Harness in a using block, feeds scenario
 * commands and key presses to Show, and asserts on the dump Show returns and on the Log and Config
 * texts. Some tests change game state directly between Show calls, so the next Show runs on that
 * state.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace NearbyHealth.Tests;

/// <summary>One test a job of the plug-in, through the host's scene and scenario.</summary>
public class JobTests
{
    /// <summary>
    /// Bob has 80 of 100 health, printed as "80 / 100"; the last three numbers are a position, and
    /// the behind case moves his head to the mirrored z = -5.
    /// </summary>
    private const string Bob = "player Bob 80 100 0 1.5 5";

    /// <summary>
    /// Counts matches of the word anywhere in the dump, which equals the plate count while each
    /// plate writes it only on its own line.
    /// </summary>
    private static int Plates(string shown) => Regex.Matches(shown, "Nameplate").Count;

    [Fact]
    public void LoadWritesEveryOptionAndLogs()
    {
        using var harness = new Harness();
        Assert.Contains("Nearby Health 1.6.7 loaded", harness.Log);
        Assert.DoesNotContain("Warning", harness.Log);
        // The ## description and the # Range and # Acceptable values lines come from BepInEx's
        // config format, next to each default value.
        foreach (var line in new[] { "[General]", "## Anzeige aktivieren.", "Enabled = true", "DesignMenuKey = F5 + LeftShift", "MaxDistance = 10",
            "# Range: 0.1 to 1", "Opacity = 0.85", "# Acceptable values: Standard, Cyberpunk", "NameFont = Standard", "OcclusionLayerMask = -5" })
            Assert.Contains(line, harness.Config);
    }

    [Fact]
    public void LoadFailureDisablesThePlugin()
    {
        using var harness = new Harness(unwritable: true);
        Assert.Contains("Nearby Health disabled", harness.Log);
        Assert.False(harness.Scenario.Plugin.enabled);
        Assert.Equal(0, Plates(harness.Show(Bob, "wait 0.5")));
    }

    [Fact]
    public void PlateShowsNameBarAndNumbers()
    {
        using var harness = new Harness();
        var shown = harness.Show(Bob, "wait 0.5");
        // Alpha 0.85 is the default Opacity; the fill is 115.2 wide at 80 of 100, so the full bar
        // is 144 and 20 health gives 144 × 0.2 = 28.8.
        Assert.Contains("NearbyHealth.Nameplate at (960, 895.42) size (200, 62) scale 0.99 alpha 0.85", shown);
        Assert.Contains("Text #EBF5F0FF \"Bob\" 20", shown);
        Assert.Contains("Health at (2, 6) size (115.2, 8) Image #47D67AFF", shown);
        Assert.Contains("\"80 / 100\" 16", shown);
        // Colours follow HealthRules.Band: 80 is band 0 (#47D67A), 40 band 1 (#FFCF33), 20 band 2
        // (#F54047); a 0.1 s wait lets a health change show.
        Assert.Contains("Image #FFCF33FF", harness.Show("health Bob 40", "wait 0.1"));
        Assert.Contains("Health at (2, 6) size (28.8, 8) Image #F54047FF", harness.Show("health Bob 20", "wait 0.1"));
    }

    [Theory]
    [InlineData("dead Bob")]
    [InlineData("health Bob 0")]
    [InlineData("escape on")]
    [InlineData("disabled")]
    [InlineData("behind")]
    [InlineData("state")]
    [InlineData("menu level")]
    [InlineData("health not set")]
    public void PlateHides(string cause)
    {
        using var harness = new Harness();
        harness.Show(Bob, "wait 0.5");
        var bob = harness.Scenario.Players["Bob"];
        // Each cause hits a plate that is already showing, as a scenario command in the default
        // branch or by setting game fields directly; one 0.1 s wait must then hide it.
        switch (cause)
        {
            case "disabled": bob.isDisabled = true; break;
            case "behind": bob.playerAvatarVisuals.headLookAtTransform.position = new Vector3(0, 1.5f, -5); break;
            case "state": GameDirector.instance.currentState = GameDirector.gameState.Load; break;
            case "menu level": SemiFunc.menuLevel = true; break;
            case "health not set": bob.playerHealth.healthSet = false; break;
            default: harness.Scenario.Run(cause); break;
        }
        Assert.Equal(0, Plates(harness.Show("wait 0.1")));
    }

    [Fact]
    public void WallHidesAtOnceItemOnlyAfterDelay()
    {
        using var harness = new Harness();
        // Carl stands between the camera and Bob; an item comes in front of Bob and a wall in front of Eve.
        Assert.Equal(3, Plates(harness.Show(Bob, "player Eve 80 100 2 1.5 5", "player Carl 80 100 0 0.6 2.5", "wait 0.5")));
        // After 0.05 s the wall has hidden Eve but the item has not yet hidden Bob; another 0.05 s
        // hides Bob too, leaving Carl.
        Assert.Equal(2, Plates(harness.Show("item 0 1 3.5 1 3 0.2", "wall 1.6 1.2 4 1 3 0.2", "wait 0.05")));
        Assert.Equal(1, Plates(harness.Show("wait 0.05")));
    }

    [Theory]
    [InlineData(null, 1)]
    [InlineData("[Visibility]\nRequireLineOfSight = false\n", 2)]
    [InlineData("[Visibility]\nOcclusionLayerMask = 0\n", 2)]
    public void OneClearRayIsEnough(string config, int plates)
    {
        using var harness = new Harness(config);
        // The first wall covers Bob's head but not his torso; the second covers all of Eve.
        Assert.Equal(plates, Plates(harness.Show(Bob, "player Eve 80 100 2 1.5 5", "wall 0 1.5 4 1 1 0.2", "wall 1.6 1.2 4 1 3 0.2", "wait 0.5")));
    }

    [Fact]
    public void NativeNameIsReplacedWhileThePlateShows()
    {
        using var harness = new Harness();
        Assert.Contains("label Bob off", harness.Show(Bob, "wait 0.5"));
        Assert.Contains("label Bob on", harness.Show("dead Bob", "wait 0.1"));
    }

    [Fact]
    public void ToggleKeySwitchesTheDisplayAndSaves()
    {
        using var harness = new Harness();
        Assert.Equal(0, Plates(harness.Show(Bob, "wait 0.5", "press F6")));
        Assert.Contains("Enabled = false", harness.Config);
        Assert.Equal(1, Plates(harness.Show("press F6")));
        Assert.Contains("Enabled = true", harness.Config);
    }

    [Fact]
    public void NameOnlyKeyShowsALargerNameAlone()
    {
        using var harness = new Harness();
        harness.Show(Bob, "wait 0.5");
        // Health not set would hide the plate, as in PlateHides, but name-only still shows it, 20
        // shorter (42 against 62) and without border, bar or numbers; switching it off hides it
        // again.
        harness.Scenario.Players["Bob"].playerHealth.healthSet = false;
        var shown = harness.Show("press F11");
        Assert.Contains("Nameplate at (960, 895.42) size (200, 42) scale 0.96", shown);
        Assert.Contains("Name at (0, 14) size (200, 28) Text #EBF5F0FF \"Bob\"", shown);
        Assert.DoesNotContain("Border", shown);
        Assert.DoesNotContain("/ 100", shown);
        Assert.Contains("NameOnly = true", harness.Config);
        Assert.Equal(0, Plates(harness.Show("press F11")));
    }

    [Fact]
    public void ReloadKeyReadsTheFileAgain()
    {
        using var harness = new Harness();
        harness.Show(Bob, "wait 0.5");
        harness.Edit("MaxDistance = 10", "MaxDistance = 4");
        harness.Edit("ToggleKey = F6", "ToggleKey = F7");
        harness.Edit("NameOnlyKey = F11", "NameOnlyKey = None");
        // The reload alone drops Bob's plate, because MaxDistance is now 4.
        Assert.Equal(0, Plates(harness.Show("press F10")));
        Assert.Contains("Configuration reloaded.", harness.Log);
        // After the reload F6 and F11 no longer act, so Enabled and NameOnly stay unchanged, while
        // the new ToggleKey F7 toggles.
        harness.Show("press F6", "press F11");
        Assert.Contains("Enabled = true", harness.Config);
        Assert.Contains("NameOnly = false", harness.Config);
        harness.Show("press F7");
        Assert.Contains("Enabled = false", harness.Config);
    }

    [Fact]
    public void DesignMenuChoosesAndSavesBoth()
    {
        using var harness = new Harness();
        var shown = harness.Show(Bob, "wait 0.5", "press F5 LeftShift");
        Assert.Contains("Design menu at (-33.43, -43.71) size (396, 342) scale 1.29", shown);
        Assert.Contains("Rahmen at (31, 237) size (121, 42) Text #F0F7F7FF \"Rahmen\"", shown);
        Assert.Contains("Text #87F5D4FF \"‹  Standard  ›\"", shown);
        // Right turns Standard into Cyberpunk, Down moves to the font row and Right picks Xirod;
        // F6 pressed while the menu is open toggles nothing, as the still true Enabled shows.
        shown = harness.Show("press RightArrow", "press DownArrow", "press RightArrow", "press F6");
        Assert.Contains("\"‹  Cyberpunk  ›\"", shown);
        Assert.Contains("Text #87F5D4FF \"‹  Xirod  ›\"", shown);
        Assert.Contains("Frame at (0, 0) size (191.65, 35.48) FrameGraphic #FFFFFFFF verts 36", shown);
        Assert.Contains("Enabled = true", harness.Config);
        // Return writes both choices, closes the menu and gives the bar Cyberpunk's colour
        // #3DFFC7.
        shown = harness.Show("press Return");
        Assert.DoesNotContain("Design menu", shown);
        Assert.Contains("FrameSkin = Cyberpunk", harness.Config);
        Assert.Contains("NameFont = Xirod", harness.Config);
        Assert.Contains("Image #3DFFC7FF", shown);
        Assert.DoesNotContain("Design menu", harness.Show("press F5 LeftShift", "escape on", "wait 0.1"));
    }

    [Theory]
    [InlineData("Cyberpunk", 80, @"Frame at [^\n]* verts 36\n")]
    [InlineData("Schrottplatz", 80, @"Warning lights at [^\n]*\)\n")]
    [InlineData("Schrottplatz", 20, @"Warning lights at [^\n]* verts 24 alpha 0.8\n")]
    [InlineData("Kristallmine", 80, @"Warning lights at [^\n]*\)\n")]
    [InlineData("Kristallmine", 40, @"Warning lights at [^\n]* verts 24\n")]
    [InlineData("Kristallmine", 20, @"Warning lights at [^\n]* verts 48\n")]
    public void FrameSkinsDrawTheirFrameAndWarnings(string skin, int health, string expected)
    {
        using var harness = new Harness("[Appearance]\nFrameSkin = " + skin + "\nAnimateWarningLights = false\n");
        Assert.Matches(expected, harness.Show($"player Bob {health} 100 0 1.5 5", "wait 0.5"));
    }

    [Fact]
    public void NameFontsDrawTheNameOrFallBack()
    {
        using var harness = new Harness("[Appearance]\nNameFont = Astron Boy\n");
        var shown = harness.Show(Bob, "player Jörg 80 100 2 1.5 5", "wait 0.5");
        // Bob's name is drawn by the Astron Boy StyledName mesh, 148 wide with 24 vertices, so his
        // Name line ends after its size with no Text; Jörg's falls back to plain Text.
        Assert.Contains("StyledName at (0, 34) size (148, 28) StyledName #EBF5F0FF verts 24", shown);
        Assert.Contains("Name at (0, 34) size (200, 28)\n", shown.Replace("\r", ""));
        Assert.Contains("Text #EBF5F0FF \"Jörg\"", shown);
    }

    [Fact]
    public void LayoutOptionsAreBounded()
    {
        // Out-of-range values are pulled into bounds: HealthBarWidth 999 becomes 280 and is
        // written back to the file, Scale 9 ends up as a plate scale of 2.47, and font size 30 is
        // kept.
        using var harness = new Harness("[Appearance]\nHealthBarWidth = 999\nNameFontSize = 30\nHealthNumbersInsideBar = true\nScale = 9\n");
        var shown = harness.Show(Bob, "wait 0.5");
        Assert.Contains("scale 2.47", shown);
        Assert.Contains("\"Bob\" 30", shown);
        Assert.Contains("MissingHealth at (0, 13) size (280, 22)", shown);
        Assert.Contains("HP at (0, 3) size (280, 20)", shown);
        Assert.Contains("HealthBarWidth = 280", harness.Config);
    }

    [Fact]
    public void ShowNameAndNumbersCanBeTurnedOff()
    {
        using var harness = new Harness("[Appearance]\nShowName = false\nShowNumbers = false\n");
        var shown = harness.Show(Bob, "wait 0.5");
        Assert.DoesNotContain("\"Bob\"", shown);
        Assert.DoesNotContain("/ 100", shown);
        Assert.Contains("Image #47D67AFF", shown);
    }

    [Fact]
    public void PlayersComeAndGoAndScenesClear()
    {
        using var harness = new Harness();
        Assert.Equal(1, Plates(harness.Show(Bob, "wait 0.5")));
        Assert.Equal(2, Plates(harness.Show("player Eve 80 100 1 1.5 5", "wait 0.5")));
        Assert.Equal(1, Plates(harness.Show("leave Eve", "wait 0.5")));
        Assert.Equal(0, Plates(harness.Show("press F5 LeftShift", "scene")));
        Assert.Equal(1, Plates(harness.Show("wait 0.1")));
    }

    [Fact]
    public void UpdateFailureHidesAllAndIsLoggedOncePer30Seconds()
    {
        using var harness = new Harness();
        harness.Show(Bob, "wait 0.5");
        GameDirector.instance.PlayerList = null;
        // With PlayerList null every update fails and no plate shows; over 20.5 s this is logged
        // once, and 10 s more, past 30 s since the first entry, gives a second.
        Assert.Equal(0, Plates(harness.Show("wait 0.5", "wait 20")));
        Assert.Single(Regex.Matches(harness.Log, "update failed"));
        harness.Show("wait 10");
        Assert.Equal(2, Regex.Matches(harness.Log, "update failed").Count);
    }
}
