/*
 * Maps true to Collapsed and everything else, including null or non-bool values, to Visible;
 * ConvertBack returns true for any value except Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvvoBex.Yonetim.Views;

/// <summary>false → görünür, true → gizli (BoolToVis'in tersi; paneller için).</summary>
public sealed class InverseBoolToVisibility : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is Visibility v && v == Visibility.Visible);
}
