/*
 * Multiplies a group percentage by a screen percentage to get a real brightness. It also splits a
 * real brightness into a whole hardware level and an alpha byte for the gap between them. Every
 * input is clamped to 0–100 first.
 */
using System;
using System.Globalization;

namespace XtremLight.Services;

internal readonly record struct HardwareShare(int Level, byte GapAlpha);

internal static class BrightnessMix
{
    public static double Combine(int groupPercent, int screenPercent)
    {
        var group = Math.Clamp(groupPercent, 0, 100);
        var screen = Math.Clamp(screenPercent, 0, 100);
        // E.g. group 50 and screen 75 give 37.5.
        return Math.Round(group * screen / 100d, 2, MidpointRounding.AwayFromZero);
    }

    public static HardwareShare Split(double realPercent)
    {
        var real = Math.Clamp(realPercent, 0, 100);
        if (real <= 0)
        {
            return new HardwareShare(0, 0);
        }
        if (real >= 100)
        {
            return new HardwareShare(100, 0);
        }
        // E.g. real 37.4 gives level 38, and alpha round((1 − 37.4/38) × 255) = 4.
        var level = (int)Math.Ceiling(real);
        // A gap under 0.005 counts as exact, so 40.996 gives level 41 with alpha 0.
        if (level - real < 0.005)
        {
            return new HardwareShare(level, 0);
        }
        var alpha = (byte)Math.Clamp((int)Math.Round((1 - real / level) * 255), 0, 255);
        return new HardwareShare(level, alpha);
    }

    /// <summary>
    /// The French culture writes a decimal comma, so 37.5 becomes "37,5 %".
    /// </summary>
    public static string Format(double percent) =>
        Math.Round(Math.Clamp(percent, 0, 100), 2, MidpointRounding.AwayFromZero)
            .ToString("0.##", CultureInfo.GetCultureInfo("fr-FR")) + " %";
}
