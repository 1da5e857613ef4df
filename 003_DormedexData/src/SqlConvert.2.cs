namespace Dormedex.Data;

/// <summary>
/// SQLite is dynamically typed: an Integer column can hold long, int, double,
/// decimal, or string depending on what actually got written. Every read of
/// a database value goes through these helpers instead of a direct cast.
/// </summary>
public static class SqlConvert
{
    /// <summary>
    /// Unparseable strings and unknown types become null rather than throwing, so bad stored data
    /// reads as missing.
    /// </summary>
    public static double? NullableDouble(object? v) => v switch
    {
        null or DBNull => null,
        double d => d,
        float f => f,
        long l => l,
        int i => i,
        decimal m => (double)m,
        string s => double.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
        _ => null,
    };

    public static double Double(object? v) => NullableDouble(v) ?? 0;

    public static long? NullableLong(object? v) => v switch
    {
        null or DBNull => null,
        long l => l,
        int i => i,
        double d => (long)d,
        float f => (long)f,
        decimal m => (long)m,
        string s => long.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var l)
            ? l
            : double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : null,
        _ => null,
    };

    public static long Long(object? v) => NullableLong(v) ?? 0;

    /// <summary>
    /// An unchecked narrowing cast: values outside int range wrap instead of throwing, so
    /// 4294967297 becomes 1.
    /// </summary>
    public static int? NullableInt(object? v) => (int?)NullableLong(v);

    public static int Int(object? v) => (int)Long(v);

    /// <summary>
    /// Goes through double, so an exact stored decimal can lose precision, and values outside the
    /// decimal range throw OverflowException.
    /// </summary>
    public static decimal Decimal(object? v) => (decimal)Double(v);
}
