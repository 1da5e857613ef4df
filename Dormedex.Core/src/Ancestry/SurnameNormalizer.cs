using System.Text;
using System.Globalization;

namespace Dormedex.Core.Ancestry;

/// <summary>Name → standardized-surname pipeline: FixSurname, then an alias map.</summary>
public static class SurnameNormalizer
{
    /// <summary>letters → lower → title case, with "Unknown"/"Private" removed first
    /// (standardize_surnames.R fix_surname).</summary>
    public static string FixSurname(string name)
    {
        // standardize_name() with letters=TRUE, fix=TRUE: keep letters and spaces (incl. accented
        // letters like "Åström"), lower-case, drop the placeholders, collapse spaces.
        var alpha = ToAlpha(name ?? string.Empty);
        // str_to_lower, then drop the «Unknown»/«Private» placeholders, then tidy spacing.
        alpha = alpha.ToLowerInvariant().Replace("unknown", "").Replace("private", "");
        // The placeholders are removed as substrings, so "anna unknown smith" leaves a double
        // space that this collapses. Lower-casing first matters because ToTitleCase leaves
        // all-upper words unchanged. For example, " o'brien-UNKNOWN " becomes "obrienunknown",
        // then "Obrien".
        alpha = CollapseSpaces(alpha).Trim();
        // str_to_title.
        return alpha.Length == 0 ? "" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(alpha);
    }

    /// <summary>Surname → standardized surname: FixSurname, then the alias map. The map is
    /// keyed by the fixed surname; a surname with no alias maps to itself.</summary>
    public static string ToStdSurname(string surname, IReadOnlyDictionary<string, string>? aliases = null)
    {
        // The lookup key is the title-cased fixed form, and an alias value is returned without
        // being fixed again.
        var fixedSurname = FixSurname(surname);
        return aliases is not null && aliases.TryGetValue(fixedSurname, out var std)
            ? std
            : fixedSurname;
    }

    /// <summary>Keeps letters (incl. accented) and spaces, drops everything else and collapses
    /// spaces (standardize_name with letters=TRUE, fix=FALSE) — used for name fallbacks such as
    /// "Nilsdotter - Ka" → "Nilsdotter Ka".</summary>
    public static string KeepLettersAndSpaces(string s) => ToAlpha(s ?? string.Empty);

    private static string ToAlpha(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // ASCII letters, everything from U+00C0 upward, and spaces.
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c >= '\u00C0' || c == ' ')
                sb.Append(c);
        }
        // Trimming before collapsing leaves no leading or trailing space.
        return CollapseSpaces(sb.ToString().Trim());
    }

    private static string CollapseSpaces(string s)
    {
        var sb = new StringBuilder(s.Length);
        var prevSpace = false;
        foreach (var c in s)
        {
            if (c == ' ')
            {
                if (!prevSpace) sb.Append(c);
                prevSpace = true;
            }
            else
            {
                sb.Append(c);
                prevSpace = false;
            }
        }
        return sb.ToString();
    }
}
