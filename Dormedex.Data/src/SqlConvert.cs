using System;
using System.Globalization;

namespace Dormedex.Data;

/// <summary>
/// Converting a nullable SQL column value back to a C# value. Columns are loosely
/// typed, so the value may arrive as any numeric type or as text; numerics are
/// converted directly, text is parsed with the invariant culture, and anything
/// else is treated as unreadable.
/// </summary>
public static class SqlConvert
{
    /// <summary>
    /// Converts a nullable column value to a nullable double — the caller holds the
    /// null. null/DBNull and the parseless types (<see cref="DateTime"/>, blobs, ...)
    /// give null; numerics are converted directly; a string goes through
    /// <c>double.TryParse(… InvariantCulture)</c>, and a non-numeric text value
    /// gives null (never throws).
    /// </summary>
    public static double? NullableDouble(object? v) => v switch
    {
        null or DBNull => null,
        double d => d,
        float f => f,
        long l => l,
        int i => i,
        decimal m => (double)m,
        string s => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null,
    };

    /// <summary>
    /// Converts a nullable column value to a double, where a missing/unparseable
    /// value counts as 0.0.
    /// </summary>
    public static double Double(object? v) => NullableDouble(v) ?? 0.0;

    /// <summary>
    /// Converts a nullable column value to a nullable long — the caller holds the
    /// null, never a default: "no year known" must not masquerade as year 0. Same
    /// parse rules as <see cref="NullableDouble"/>: null/DBNull and the parseless
    /// types (<see cref="DateTime"/>, blobs, ...) give null; integer types pass
    /// straight through; floating-point values are truncated; text is parsed as an
    /// integer first and otherwise as a number that is then truncated.
    /// </summary>
    public static long? NullableLong(object? v) => v switch
    {
        null or DBNull => null,
        long l => l,
        int i => i,
        double d => (long)d,
        float f => (long)f,
        decimal m => (long)m,
        string s when long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var l) => l,
        // Non-integral text is parsed as a number and truncated.
        string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture,
            out var d) => (long)d,
        _ => null,
    };

    /// <summary>
    /// Converts a nullable column value to a long, or 0 when missing/unparseable.
    /// </summary>
    public static long Long(object? v) => NullableLong(v) ?? 0;

    /// <summary>
    /// The nullable int sibling of <see cref="NullableLong"/> — null for a null or
    /// unparseable value, so the caller holds the null rather than a default.
    /// </summary>
    public static int? NullableInt(object? v) => NullableLong(v) is { } l ? (int)l : null;

    /// <summary>
    /// Converts a nullable column value to an int, or 0 when missing/unparseable.
    /// </summary>
    public static int Int(object? v) => (int)Long(v);

    /// <summary>
    /// Converts a nullable column value to a decimal through <see cref="Double"/>.
    /// </summary>
    public static decimal Decimal(object? v) => (decimal)Double(v);
}
