/*
 * Pure helpers that turn health numbers, distances and viewport points into colour bands, scales,
 * opacity and visibility decisions, plus cleanup of display names.
 */
using System;
using System.Globalization;
using System.Text;
namespace NearbyHealth;

internal static class HealthRules
{
    /// <summary>
    /// Uses thresholds on the raw current value, not the fraction: 25 or below is red, 50 or above
    /// is green, and 26 through 49 is yellow.
    /// </summary>
    public static HealthBand Band(int current) => current <= 25 ? HealthBand.Red : current >= 50 ? HealthBand.Green : HealthBand.Yellow;
    /// <summary>
    /// Sets the grace window: an item crossing the view hides a plate only after 0.08 seconds
    /// without a clear view.
    /// </summary>
    public static bool KeepDuringItemOcclusion(float now, float lastClearSight) => now - lastClearSight < .08f;
    public static float Bounded(float value,float minimum,float maximum,float fallback)=>float.IsNaN(value)||float.IsInfinity(value)?fallback:Math.Max(minimum,Math.Min(maximum,value));
    /// <summary>
    /// For example, 30 of 120 gives 0.25, and a non-positive maximum yields 0 instead of dividing
    /// by zero.
    /// </summary>
    public static float Fraction(int current,int maximum)=>maximum>0?Bounded(current/(float)maximum,0,1,0):0;
    public static float HealthPlateDistanceScale(float distance,float farScale){
        const float nearDistance=5f,farDistance=12f;
        // Inside 5 units the plate grows as 5/distance, capped at 1.1, with distance floored at
        // 0.1. Beyond 5 units it blends linearly to farScale by 12 units: at 8.5 with farScale
        // 0.6, amount is 0.5 and the result is 0.8.
        if(distance<=nearDistance)return Math.Min(1.1f,nearDistance/Math.Max(distance,.1f));
        float amount=Math.Min(1f,(distance-nearDistance)/(farDistance-nearDistance));
        return 1f-amount+amount*farScale;
    }
    public static bool InView(float distance,float range,float x,float y,float z,float near)=>distance>=0&&distance<range&&x>=0&&x<=1&&y>=0&&y<=1&&z>near;
    /// <summary>
    /// Ramps opacity over the last width units before range: with range 20 and width 5, distance
    /// 17.5 gives 0.5. Width is capped at range, and a width of 0 or less means no fade.
    /// </summary>
    public static float Fade(float distance, float range, float width) => distance >= range ? 0 : width > 0 ? Bounded((range - distance) / Math.Min(width, range), 0, 1, 0) : 1;
    public static string SafeName(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "Mitspieler";
        var builder = new StringBuilder();
        // Drops control and Unicode format characters before trimming, so a name made only of them
        // falls back too.
        foreach (char character in input)
            if (!char.IsControl(character) && char.GetUnicodeCategory(character) != UnicodeCategory.Format) builder.Append(character);
        string cleaned = builder.ToString().Trim(); if (cleaned.Length == 0) return "Mitspieler";
        // Counts text elements so combined characters and surrogate pairs are never split. Over 22
        // elements it keeps 21 and appends an ellipsis, staying at 22.
        var info = new StringInfo(cleaned); return info.LengthInTextElements <= 22 ? cleaned : info.SubstringByTextElements(0, 21) + "…";
    }
}
