/*
 * Maps a 0–1 fill ratio to a level name for bindings through the shared Instance.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EvvoBex.Yonetim.Views;

/// <summary>Doluluk oranını "ok" / "warn" / "bad" düzeyine çevirir.</summary>
public sealed class RatioLevel : IValueConverter
{
    public static readonly RatioLevel Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any non-double value falls back to "ok".
        if (value is not double ratio)
        {
            return "ok";
        }
        // The bounds are inclusive, e.g. 0.8 gives "warn", 0.92 gives "bad" and 0.79 gives "ok".
        return ratio >= 0.92 ? "bad" : ratio >= 0.8 ? "warn" : "ok";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
