/*
 * Maps a popup's placement mode to one border side's visibility, showing only the side opposite
 * the placement; for example, Right with parameter Left gives Visible, and Right with Top gives
 * Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DalveTra.WpfCore.Guide;

namespace DalveTra.WpfCore.ValueConverter;

internal class PlacementToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both casts are unchecked, so a null or non-enum value or parameter throws instead of
        // collapsing.
        var mode = (PlacementMode)value!;
        var side = (BorderSide)parameter!;
        // Any other mode, such as Center or Mouse, collapses every side.
        return mode switch
        {
            PlacementMode.Right => side == BorderSide.Left ? Visibility.Visible : Visibility.Collapsed,
            PlacementMode.Left => side == BorderSide.Right ? Visibility.Visible : Visibility.Collapsed,
            PlacementMode.Bottom => side == BorderSide.Top ? Visibility.Visible : Visibility.Collapsed,
            PlacementMode.Top => side == BorderSide.Bottom ? Visibility.Visible : Visibility.Collapsed,
            _ => Visibility.Collapsed
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
