/*
 * Turns a dynamic relation row into a PersonRelation, reduces sex values to a single letter, pulls
 * a year out of free-form date text, and declares a typed row for resolved person keys.
 */
using System.Text.RegularExpressions;
using Dapper;

namespace Dormedex.Data.Repositories;

public sealed partial class PeopleRepository
{
    /// <summary>
    /// Missing id and type columns become empty strings for the constructor. DnaConfirmed is true
    /// only when the column is non-null and nonzero.
    /// </summary>
    private static PersonRelation MapRelation(string id, dynamic r) => new(id, (string?)r.PersonGuid ?? "", (string?)r.RelatedGuid ?? "", (string?)r.Type ?? "")
    {
        Confidence = SqlConvert.Int(r.Confidence),
        ConfidenceLabel = r.ConfidenceLabel as string,
        Sources = r.Sources as string,
        DnaConfirmed = (r.DnaConfirmed != null && SqlConvert.Long(r.DnaConfirmed) != 0),
        Notes = r.Notes as string
    };

    // ---------------- dates / cleanup ----------

    /// <summary>Reduce a sex value to "M", "F" or "" by its first letter.</summary>
    internal static string NormalizeSex(string? value) => (value ?? "").Trim().ToUpperInvariant() switch { var s when s.StartsWith('M') => "M", var s when s.StartsWith('F') => "F", _ => "" };

    /// <summary>First standalone 4-digit year in a date string, or null.</summary>
    internal static int? Year(string? date)
    {
        if (string.IsNullOrWhiteSpace(date)) return null;
        // The lookarounds reject digits touching the match, so "12 Mar 1850" yields 1850 while
        // "18500" yields null.
        var match = FourDigits().Match(date);
        return match.Success ? int.Parse(match.Value) : null;
    }

    /// <summary>
    /// A four-digit number with no digit immediately before or after it.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)\d{4}(?!\d)")]
    private static partial Regex FourDigits();

    /// <summary>A resolved person key plus its metadata.</summary>
    private sealed class KeyRow
    {
        public long KeyId { get; set; }
        public long PersonId { get; set; }
        public string? PersonGuid { get; set; }
        public long Source { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
        public long OwnsProfile { get; set; }
        public string? PersonName { get; set; }
    }
}
