// Stand-in for the Wpf.Ui library (NuGet WPF-UI), which the package registry here does not serve:
// the resource dictionaries of the dark and light themes.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>The brushes of the Dark or Light theme.</summary>
public class ThemesDictionary : ResourceDictionary
{
    private static readonly Dictionary<string, (uint Dark, uint Light)> Brushes = new()
    {
        ["ApplicationBackgroundBrush"] = (0xFF202020, 0xFFF3F3F3),
        ["TextFillColorPrimaryBrush"] = (0xFFFFFFFF, 0xE4000000),
        ["TextFillColorSecondaryBrush"] = (0xC5FFFFFF, 0x9E000000),
        ["TextFillColorTertiaryBrush"] = (0x87FFFFFF, 0x72000000),
        ["TextOnAccentFillColorPrimaryBrush"] = (0xFF000000, 0xFFFFFFFF),
        ["CardBackgroundFillColorDefaultBrush"] = (0x0DFFFFFF, 0xB3FFFFFF),
        ["CardStrokeColorDefaultBrush"] = (0x19000000, 0x0F000000),
        ["ControlFillColorDefaultBrush"] = (0x0FFFFFFF, 0xB3FFFFFF),
        ["SystemFillColorSuccessBrush"] = (0xFF6CCB5F, 0xFF0F7B0F),
        ["SystemFillColorCautionBrush"] = (0xFFFCE100, 0xFF9D5D00),
        ["SystemFillColorCriticalBrush"] = (0xFFFF99A4, 0xFFC42B1C),
        ["AccentFillColorDefaultBrush"] = (0xFF60CDFF, 0xFF005FB8),
        ["AccentTextFillColorPrimaryBrush"] = (0xFF99EBFF, 0xFF003E92),
    };

    private ApplicationTheme _theme;

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            foreach (var (key, argb) in Brushes)
            {
                uint c = value == ApplicationTheme.Light ? argb.Light : argb.Dark;
                this[key] = ApplicationAccentColorManager.Frozen(
                    Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c));
            }
        }
    }
}

/// <summary>Wpf.Ui's control styles; the stand-in's controls take the WPF defaults, so it is empty.</summary>
public class ControlsDictionary : ResourceDictionary
{
}
