using System;
using System.Windows;
using System.Windows.Media;

namespace Localka;

/// <summary>
/// Brushes are set under the same names for both palettes, so the windows resolve
/// `{DynamicResource Panel}` whichever palette is active.
/// </summary>
public static class Theme
{
    public static bool Dark { get; private set; }

    public static void Apply(bool dark)
    {
        Dark = dark;
        var resources = Application.Current.Resources;
        // Theme.xaml is merged only while no merged dictionary exists, so calling Apply again to
        // switch palettes never stacks a second copy.
        if (resources.MergedDictionaries.Count == 0)
        {
            resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/Localka;component/Theme.xaml", UriKind.Relative)
            });
        }

        string[] colors = dark ? DarkPalette : LightPalette;
        // Names and the palette share one index, so each palette needs at least 17 entries in
        // Names order or this throws. Replacing the brush under its key updates every
        // `{DynamicResource}` user.
        for (int index = 0; index < Names.Length; index++)
            resources[Names[index]] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[index]));
    }

    /// <summary>Resource names, in the order of the palette values below.</summary>
    private static readonly string[] Names =
    {
        "Background", "Panel", "Top", "Card", "Hover", "Text", "Muted", "Line",
        "Accent", "Selection", "Success", "Danger", "FolderTile", "FileTile",
        "Warning", "WarningSoft", "WarningLine"
    };

    //                              Background Panel  Top    Card    Hover   Text    Muted   Line
    //                              Accent  Selection Success Danger  Folder  File    WarnIcon WarnSoft WarnLine
    private static readonly string[] DarkPalette =
        ["#1E2032", "#27293B", "#141625", "#303247", "#3B3E55", "#F4F4FA", "#A1A4BD", "#3B3E54",
         "#8589FF", "#333653", "#72D6BA", "#C42B1C", "#E9AC42", "#6877CD", "#F0B44B", "#3A3222", "#6A5526"];
    /// <summary>
    /// Keep each value at its Names position.
    /// </summary>
    private static readonly string[] LightPalette =
        ["#F3F4F9", "#FFFFFF", "#E8EAF3", "#EDEEF6", "#DCDFEF", "#25283E", "#71758D", "#E1E3EE",
         "#6265D8", "#E3E4FF", "#16836E", "#C42B1C", "#D8952A", "#6265D8", "#A66A0B", "#FDF3DF", "#F0DCAC"];
}
