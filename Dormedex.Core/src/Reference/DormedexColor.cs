using System.Globalization;

namespace Dormedex.Core.Reference;

/// <summary>
/// A normalized RGB color with strict 0–255 channels.
/// </summary>
public readonly record struct DormedexColor(byte R, byte G, byte B)
{
    /// <summary>The canonical "#RRGGBB" uppercase string.</summary>
    public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>
    /// Parses a stored color value. Two forms are accepted:
    /// <list type="bullet">
    /// <item><description><c>&amp;hRRGGBB</c>/<c>&amp;HRRGGBB</c> — a hexadecimal value after an
    /// "&amp;h" prefix, which may be written in either case.</description></item>
    /// <item><description>bare decimal — an integer value.</description></item>
    /// </list>
    /// The channels are taken from the low 24 bits of the value. The method returns null for
    /// blank or unparseable input.
    /// </summary>
    public static DormedexColor? TryParse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // The length check guards the read of text[1]; a lone "&" falls through to the decimal
        // parse, fails there, and yields null.
        var hasHexPrefix = text.Length > 1 && text[0] == '&' && char.ToUpperInvariant(text[1]) == 'H';

        long argb;
        if (hasHexPrefix)
        {
            // A bare "&h" leaves an empty string, which fails to parse and yields null.
            if (!long.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb))
            {
                return null;
            }
        }
        else if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out argb))
        {
            return null;
        }

        // Bits above the low 24 are dropped, so "&HFF1E90FF" and "&H1E90FF" both give R=30, G=144,
        // B=255; decimal 16711680 gives R=255, G=0, B=0.
        return new DormedexColor(
            (byte)((argb >> 16) & 0xFF),
            (byte)((argb >> 8) & 0xFF),
            (byte)(argb & 0xFF));
    }
}

/// <summary>
/// The one resolver of group colors. An override wins when one is given. Otherwise a stable
/// hash of the group name picks an entry of a fixed palette.
/// </summary>
public static class GroupColorPalette
{
    /// <summary>
    /// The hash picks by position, so reordering, adding or removing entries changes the color of
    /// existing group names.
    /// </summary>
    private static readonly string[] Palette =
    [
        "#6600CC",
        "#E5571D",
        "#353A90",
        "#336600",
        "#CC0000",
        "#00B1AE",
        "#F189AF",
        "#5FBD47",
        "#E2007F",
        "#EE9C00",
        "#7B5EA7",
        "#2E86AB",
        "#B5651D",
        "#4C956C",
        "#9C4A8B",
    ];

    /// <summary>
    /// The selectable swatch values, in palette order.
    /// </summary>
    public static IReadOnlyList<string> Choices => Palette;

    /// <summary>
    /// Resolves a group's canonical "#RRGGBB". The order is: an override passthrough, else a
    /// stable hash of the group name onto the palette. A null or blank name gets a neutral grey.
    /// </summary>
    /// <remarks>
    /// The hash is FNV-1a, so a name always maps to the same palette entry across processes and
    /// runs.
    /// </remarks>
    public static string ColorFor(string? groupName, IReadOnlyDictionary<string, string>? overrides = null)
    {
        if (string.IsNullOrWhiteSpace(groupName))
        {
            return "#B0B8C0";
        }

        // The override value is returned as stored, not parsed or normalized.
        if (overrides is not null && overrides.TryGetValue(groupName, out var overridden))
        {
            return overridden;
        }

        // Taking the remainder on uint keeps the index within 0 to Length-1, never negative.
        var position = (int)(StableHash(groupName) % (uint)Palette.Length);
        return Palette[position];
    }

    // 32-bit FNV-1a over the string's UTF-16 code units: XOR each unit in, then multiply by the
    // prime. Unlike string.GetHashCode, the result does not change between processes.
    private static uint StableHash(string s)
    {
        const uint Basis = 2166136261;
        const uint Prime = 16777619;
        var hash = Basis;
        foreach (var unit in s)
        {
            hash ^= unit;
            hash *= Prime;
        }

        return hash;
    }
}
