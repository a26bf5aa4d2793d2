/*
 * Maps a density level to a set of sizing resources (font sizes, heights, grid lengths and
 * paddings), copies them into the running application's resources, and stores the chosen level as
 * JSON under the user's local application data folder. Apply builds the set with CreateTokens,
 * records the level in CurrentDensity and overwrites the application-wide keys one by one.
 * LoadSavedDensity and SaveDensity share the SettingsFile path, and each falls back quietly on any
 * error. The Get methods return several of the same numbers as plain doubles for code that sizes
 * elements directly.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.Json;
using System.Windows;
using Brarivo.Core;

namespace Brarivo.App;

public static class UiDensityService
{
    /// <summary>
    /// Both loading and saving use this one per-user path, and SaveDensity creates the nested
    /// folders when they are missing.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreTia", "Brarivo", "app-settings.json");

    /// <summary>
    /// Only Apply changes this value, so loading or saving a density leaves it as it was.
    /// </summary>
    public static UiDensity CurrentDensity { get; private set; } = UiDensity.Comfortable;

    public static ResourceDictionary CreateTokens(UiDensity density)
    {
        // Step index for the linear formulas below: 0 for Comfortable and for any unlisted value, 1
        // for Compact, 2 for Dense. For example, the base font is 12, 11 and 10, and the title
        // font is 24, 21 and 18.
        var t = density switch
        {
            UiDensity.Compact => 1,
            UiDensity.Dense => 2,
            _ => 0
        };
        // Each call builds a new dictionary, and its values mix double, GridLength and Thickness,
        // so a consumer must read each key as the type stored here; for example TreeWidth is a
        // GridLength of 212, 184 or 156.
        return new ResourceDictionary
        {
            ["Density.BaseFontSize"] = 12.0 - t * 1.0,
            ["Density.SmallFontSize"] = 10.0 - t * 0.5,
            ["Density.LargeFontSize"] = 15.0 - t * 1.5,
            ["Density.TitleFontSize"] = 24.0 - t * 3.0,
            ["Density.RowHeight"] = t switch { 1 => 27.0, 2 => 22.0, _ => 34.0 },
            ["Density.ColumnHeaderHeight"] = t switch { 1 => 36.0, 2 => 30.0, _ => 48.0 },
            ["Density.ColumnHeaderGridLength"] = new GridLength(t switch { 1 => 36.0, 2 => 30.0, _ => 48.0 }),
            ["Density.HeaderHeight"] = new GridLength(58 - t * 10),
            ["Density.StatusHeight"] = new GridLength(28 - t * 4),
            ["Density.NavigationWidth"] = new GridLength(t switch { 1 => 132.0, 2 => 126.0, _ => 136.0 }),
            ["Density.NavigationPadding"] = t switch { 1 => new Thickness(8, 8, 8, 8), 2 => new Thickness(6, 6, 6, 6), _ => new Thickness(10, 12, 10, 12) },
            ["Density.NavigationFontSize"] = 12.0 - t * 1.0,
            ["Density.TreeWidth"] = new GridLength(212 - t * 28),
            ["Density.TreeItemMargin"] = t switch { 1 => new Thickness(0, 2, 0, 2), 2 => new Thickness(0, 0, 0, 0), _ => new Thickness(0, 5, 0, 5) },
            ["Density.ButtonMinHeight"] = 32.0 - t * 5,
            ["Density.ButtonPadding"] = t switch { 1 => new Thickness(8, 4, 8, 4), 2 => new Thickness(6, 2, 6, 2), _ => new Thickness(12, 7, 12, 7) },
            ["Density.ToolbarButtonHeight"] = 28.0 - t * 4,
            ["Density.InputMinHeight"] = 30.0 - t * 5,
            ["Density.InputPadding"] = t switch { 1 => new Thickness(5, 3, 5, 3), 2 => new Thickness(4, 1, 4, 1), _ => new Thickness(7, 5, 7, 5) },
            ["Density.CardPadding"] = t switch { 1 => new Thickness(8), 2 => new Thickness(6), _ => new Thickness(12) },
            ["Density.CellPadding"] = t switch { 1 => new Thickness(4, 1, 4, 1), 2 => new Thickness(3, 0, 3, 0), _ => new Thickness(5, 2, 5, 2) },
            ["Density.DetailFormRowHeight"] = new GridLength(34 - t * 6),
            ["Density.DetailLabelWidth"] = new GridLength(t switch { 1 => 76.0, 2 => 72.0, _ => 80.0 }),
            ["Density.ActionPlanHourHeight"] = t switch { 1 => 32.0, 2 => 24.0, _ => 44.0 },
            ["Density.ActionPlanHeaderHeight"] = t switch { 1 => 36.0, 2 => 30.0, _ => 48.0 },
            ["Density.ActionPlanAllDayHeight"] = t switch { 1 => 22.0, 2 => 18.0, _ => 28.0 },
            ["Density.ActionPlanEventsRowHeight"] = t switch { 1 => 22.0, 2 => 18.0, _ => 28.0 }
        };
    }

    /// <summary>
    /// These getters repeat the numbers stored under the matching keys in CreateTokens, so a change
    /// to one place needs the same change in the other to keep them equal.
    /// </summary>
    public static double GetRowHeight(UiDensity density) => density switch { UiDensity.Compact => 27, UiDensity.Dense => 22, _ => 34 };
    public static double GetColumnHeaderHeight(UiDensity density) => density switch { UiDensity.Compact => 36, UiDensity.Dense => 30, _ => 48 };
    public static double GetDetailRowHeight(UiDensity density, double windowHeight)
    {
        // Windows shorter than 800 get the smaller detail row, for example 175 instead of 245 at
        // Comfortable.
        bool shortWindow = windowHeight < 800;
        // A height of exactly 800 counts as tall, and this value has no matching resource key.
        return density switch
        {
            UiDensity.Compact => shortWindow ? 140 : 185,
            UiDensity.Dense => shortWindow ? 115 : 155,
            _ => shortWindow ? 175 : 245
        };
    }
    /// <summary>
    /// Same numbers as the ActionPlan keys in CreateTokens.
    /// </summary>
    public static double GetActionPlanHourHeight(UiDensity density) => density switch { UiDensity.Compact => 32, UiDensity.Dense => 24, _ => 44 };
    public static double GetActionPlanHeaderHeight(UiDensity density) => density switch { UiDensity.Compact => 36, UiDensity.Dense => 30, _ => 48 };
    public static double GetActionPlanAllDayHeight(UiDensity density) => density switch { UiDensity.Compact => 22, UiDensity.Dense => 18, _ => 28 };
    public static double GetActionPlanEventsRowHeight(UiDensity density) => density switch { UiDensity.Compact => 22, UiDensity.Dense => 18, _ => 28 };

    public static void Apply(UiDensity density)
    {
        // The level is recorded even when there is no running Application and no resources get
        // written.
        CurrentDensity = density;
        var tokens = CreateTokens(density);
        // Existing keys are overwritten in place rather than the dictionary being merged, so
        // DynamicResource references see the new values.
        if (Application.Current is not null)
            foreach (DictionaryEntry pair in tokens)
                Application.Current.Resources[pair.Key] = pair.Value;
    }

    public static UiDensity LoadSavedDensity()
    {
        try
        {
            // With no file, the method skips parsing and returns Comfortable without raising
            // anything.
            if (File.Exists(SettingsFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
                // Parsing ignores case, so "compact" is accepted. A missing key or an unknown name
                // falls through to Comfortable. A non-string value makes GetString throw, and the
                // catch below handles it.
                if (doc.RootElement.TryGetProperty("UiDensity", out var prop) &&
                    Enum.TryParse<UiDensity>(prop.GetString(), true, out var d))
                    return d;
            }
        }
        catch { /* fallback to Comfortable */ }
        // Reached on a missing file, a missing or unparsable value, or any exception.
        return UiDensity.Comfortable;
    }

    public static void SaveDensity(UiDensity density)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsFile);
            // CreateDirectory does nothing when the folder already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The enum name is written as text, which LoadSavedDensity parses back; the whole file
            // is replaced, so any other properties in it are not kept.
            var settings = new { UiDensity = density.ToString() };
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            // Any failure here is swallowed, so the caller gets no signal and the previous file,
            // if any, remains.
            File.WriteAllText(SettingsFile, json);
        }
        catch { /* ignore write errors */ }
    }
}
