using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Dormedex.Core.Reference;

namespace Dormedex.App.Converters;

/// <summary>Two-way "#RRGGBB" string ⇄ <see cref="Color"/>, for colour pickers bound to a hex property.</summary>
public sealed class HexColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string hex && Color.TryParse(hex, out var color) ? color : Colors.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Color c ? new DormedexColor(c.R, c.G, c.B).ToHex() : null;
}
